using System;

namespace ZenneZa
{
    public class BlueToothCMD
    {
        public static byte[] GAP_DeviceInit()
        {
            string bytes = "01 00 FE 26 08 05 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 01 00 00 00 ";
            return hexTobyte(bytes);
        }
        /// <summary>
        /// 获取搜索设备
        /// </summary>
        /// <returns></returns>
        public static byte[] DeviceDiscovery()
        {
            string bytes = "01 04 FE 03 03 01 00";
            return hexTobyte(bytes);
        }
        /// <summary>
        /// //01 84 FD 06 00 00 01 00 FF FF 
        /// </summary>
        public static byte[] WriteHandle()
        {
            string bytes = "01 84 FD 06 00 00 01 00 FF FF ";
            return hexTobyte(bytes);
        }
        public static byte[] SendConnet()
        {
            string bytes = "01 00";
            return hexTobyte(bytes);
        }
        public static byte[] DisDeviceDiscovery()
        {
            string bytes = "01 05 FE 00 ";
            return hexTobyte(bytes);
        }

        /// <summary>
        /// 01 92 FD 0F 00 0F 00 [88 06 01 03 01 0A 01 0B]
        /// </summary>
        /// <returns></returns>
        public static byte[] SendBytes(byte[] bytes,UInt16 writeHandle)
        {
            // Length byte equals the data length plus 4, shown in two hex digits. Data longer than
            // 251 bytes makes a three-digit length and breaks the frame. Connection handle 00 00,
            // then the attribute handle low byte first.
            string bytestr = "01 92 FD " + (bytes.Length + 4).ToString("X2") + " 00 00 " + Tools.ByteToHex(new byte[] { (byte)writeHandle, (byte)(writeHandle >> 8) }) + Tools.ByteToHex(bytes);
            return hexTobyte(bytestr);
        }
        /// <summary>
        /// 连接
        /// </summary>
        /// <returns></returns>
        public static byte[] Connect(string address)
        {
            string str = "";
            if (address != null && address != "")
            {
                string[] strArray = address.Split(':');
                // Address parts are concatenated in reverse, undoing the reversal done when
                // parsing, so the dongle gets the bytes low byte first.
                for (int i = strArray.Length - 1; i >= 0; i--)
                {
                    str += strArray[i];
                }
                string str2 = "01 09 FE 09 00 00 00 " + str;
                return hexTobyte(str2);
            }
            return null;
        }
        /// <summary>
        /// 断开
        /// </summary>
        /// <returns></returns>
        public static byte[] DisConnect()
        {
            string bytes = "01 0A FE 03 00 00 13";
            return hexTobyte(bytes);
        }

        /// <summary>
        /// Expects hex digit pairs. Spaces are removed first. An odd count or a bad digit makes
        /// Convert.ToByte throw.
        /// </summary>
        private static byte[] hexTobyte(string msg)
        {
            msg = msg.Replace(" ", "");
            byte[] bytes = new byte[msg.Length / 2];
            for (int i = 0; i < msg.Length; i += 2)
                bytes[i / 2] = Convert.ToByte(msg.Substring(i, 2), 16);
            return bytes;
        }
    }
}
