/*
 * Parses one complete adapter frame into its header fields: type, event code, length, a 16-bit
 * event and status. Event-specific parts are parsed only for three events: the name and address of
 * a discovered device, the handle and payload of a notification, and a write handle from a
 * find-info response. Fields that a frame does not fill keep their defaults, such as null strings
 * or 0.
 */
using System;
using System.Linq;
using System.Text;

namespace ZenneZa
{
    public class BlueToothBaseObjcs
    {
        public Byte Type;
        public byte EventCode;
        public byte DataLength;
        public BlueCmdCode Event;
        public byte Status;
        //数据
        public byte[] Data;

        public string DevAddress;
        public string DevName;
        public UInt16 Handle;
        public byte[] DataValue;
        public UInt16 writeHandle;
        public BlueToothBaseObjcs(byte[] bytes)
        {
            Data = new byte[0];
            if (bytes == null || bytes.Length < 6)
                return;
            Type = bytes[0];
            EventCode = bytes[1];
            DataLength = bytes[2];
            // The payload after the status byte is cut to the length field and to the bytes
            // present. For example, DataLength 5 with 8 bytes gives Data of 2 bytes from offset 6.
            Data = new byte[Math.Max(0, Math.Min(DataLength - 3, bytes.Length - 6))];
            //得到事件
            Event = (BlueCmdCode)BitConverter.ToUInt16(bytes, 3);
            Status = bytes[5];
            Array.Copy(bytes, 6, Data, 0, Data.Length);
            //得到设备地址信息和名称
            if (Event == BlueCmdCode.DeviceInformation)
            {
                if (bytes.Length < 14)
                    return;
                byte[] dev = new byte[6];
                // The 6 address bytes start at offset 8. They are reversed and joined with colons,
                // and the trailing colon left by ByteToHex is dropped.
                Array.Copy(bytes, 8, dev, 0, dev.Length);

                int nameLengthOffset = 0;
                if (bytes[6] == 0x04)
                { nameLengthOffset = dev.Length + 8 + 2; }
                else
                {
                    if (bytes.Length > 23)
                    {
                        nameLengthOffset = 23;
                    }
                }
                if (nameLengthOffset > 0 && nameLengthOffset < bytes.Length)
                {
                    int devnamelong = bytes[nameLengthOffset];
                    if (devnamelong > 0 && bytes.Length >= nameLengthOffset + 1 + devnamelong)
                    {
                        byte[] devname = new byte[devnamelong - 1];
                        Array.Copy(bytes, nameLengthOffset + 2, devname, 0, devname.Length);
                        DevName = Encoding.ASCII.GetString(devname);
                        Array.Reverse(dev);
                        DevAddress = Tools.ByteToHex(dev, ":");
                        DevAddress = DevAddress.Substring(0, DevAddress.Length - 1);
                    }
                }
            }
            else if (Event == BlueCmdCode.HandleValueNotification)//获取数据句柄的数据
            {
                if (bytes.Length < 11)
                {
                    DataValue = new byte[0];
                    return;
                }
                // Handle is at bytes 9 and 10, and everything from byte 11 to the end of the frame
                // is the payload.
                Handle = BitConverter.ToUInt16(bytes, 9);
                DataValue = new byte[bytes.Length - 11];
                Array.Copy(bytes, 11, DataValue, 0, DataValue.Length);
            }
            else if (Event == BlueCmdCode.FindInfoRsp)
            {
                if (Status == 0x00)
                {
                    if (Data != null && Data.Length > 8)
                    {
                        // Entries of 4 bytes, handle then type, start at Data offset 4. With 12
                        // bytes of Data, entries at 4 and 8 are read, and the last entry of type
                        // 0xFFF1 wins.
                        for (int i = 4; i + 3 < Data.Length; i += 4)
                        {
                            UInt16 handleid = BitConverter.ToUInt16(Data, i);
                            UInt16 type = BitConverter.ToUInt16(Data, i + 2);
                            if (type == 0xFFF1)
                            {
                                writeHandle = handleid;
                            }
                        }
                    }
                }
            }
        }
    }
}
