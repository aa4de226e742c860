/*
 * Registry and byte helpers. ComPortNames walks HKLM\SYSTEM\CurrentControlSet\Enum for device
 * instances whose key matches the given VID and PID and collects their PortName values.
 * BytesToStruct copies bytes into unmanaged memory and marshals them into a structure. ByteToHex
 * renders bytes as hex text for logs and command frames.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ZenneZa
{
    public class Tools
    {

        /// <summary>
        /// pattern
        /// </summary>
        /// <param name="VID"></param>
        /// <param name="PID"></param>
        /// <returns></returns>
        public static List<string> ComPortNames(string VID, string PID)
        {
            // Get a list of serial port names.
            string pattern = string.Format(@"^VID_{0}.PID_{1}", VID, PID);
            System.Diagnostics.Trace.WriteLine("Tools:18 lines, Get VID_PID:" + pattern + "\tStatus:true");
            Regex _rx = new Regex(pattern, RegexOptions.IgnoreCase);
            List<string> comports = new List<string>();
            try
            {
                RegistryKey rk1 = Registry.LocalMachine;
                System.Diagnostics.Trace.WriteLine("Tools:24 lines,RegistryKey_rk1:" + rk1.Name + "\tStatus:true");
                using RegistryKey rk2 = rk1.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum");
                System.Diagnostics.Trace.WriteLine("Tools:26 lines,RegistryKey_rk2:" + rk2.Name + "\tStatus:true");
                // Every enumerator key is searched; "USB" is only logged, not filtered on.
                foreach (string s3 in rk2.GetSubKeyNames())
                {
                    using RegistryKey rk3 = rk2.OpenSubKey(s3);
                    if (s3 == "USB")
                        System.Diagnostics.Trace.WriteLine("Tools:31 lines, Find USB:" + s3 + "\tStatus:true");
                    foreach (string s in rk3.GetSubKeyNames())
                    {
                        if (_rx.Match(s).Success)
                        {
                            System.Diagnostics.Trace.WriteLine("Tools:36 lines,_rx.Match:" + s + "\tStatus:true");
                            using RegistryKey rk4 = rk3.OpenSubKey(s);
                            foreach (string s2 in rk4.GetSubKeyNames())
                            {
                                using RegistryKey rk5 = rk4.OpenSubKey(s2);
                                // An instance without a "Device Parameters" key is skipped.
                                using RegistryKey rk6 = rk5.OpenSubKey("Device Parameters");
                                if (rk6 == null)
                                    continue;
                                System.Diagnostics.Trace.WriteLine("Tools:42 lines,Device Parameters:" + rk6.Name + "\tStatus:true");
                                // One entry is added per device instance, so the list can hold
                                // names of devices not plugged in now.
                                comports.Add((string)rk6.GetValue("PortName"));
                                System.Diagnostics.Trace.WriteLine("Tools:44 lines,PortName:" + rk6.GetValue("PortName") + "\tStatus:true");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("Tools:52 lines,ComPortNames Error:" + e.Message + "\tStatus:true");
                // Errors are logged and then rethrown to the caller.
                throw;
            }
            return comports;
        }
        /// <summary>
        /// 讲字节数组转换为结构体
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="strcutType"></param>
        /// <param name="startnum"></param>
        /// <returns></returns>
        public static object BytesToStruct(byte[] bytes, Type strcutType, int startnum)
        {
            // Copies Marshal.SizeOf bytes starting at startnum, so bytes must hold at least that
            // many after startnum or Marshal.Copy throws. The unmanaged buffer is freed in finally
            // even then.
            int size = System.Runtime.InteropServices.Marshal.SizeOf(strcutType);
            IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
            try
            {
                System.Runtime.InteropServices.Marshal.Copy(bytes, startnum, buffer, size);
                return System.Runtime.InteropServices.Marshal.PtrToStructure(buffer, strcutType);
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
            }
        }
        public static string ByteToHex(byte[] bytes, string str)
        {
            string txt = "";
            foreach (byte b in bytes)
            {
                // Each byte is two uppercase hex digits followed by the separator, so the result
                // ends with it: {0x0A, 0xFF} with ":" gives "0A:FF:". An empty array gives "".
                txt += b.ToString("X2") + str;
            }
            return txt;
        }
        public static string ByteToHex(byte[] bytes)
        {
            return ByteToHex(bytes, " ");
        }
    }
}
