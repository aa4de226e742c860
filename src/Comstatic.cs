/*
 * Lists COM port names from the values of the Windows registry key Hardware\DEVICEMAP\SERIALCOMM,
 * read through direct ANSI advapi32 calls. Each value's data is matched for a COMn name, and the
 * names collected become the result. An empty array, never null, is returned when nothing is found
 * or the key cannot be opened.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
namespace ZenneZa
{
    internal class Comstatic
    {

        /// <summary>
        /// 关闭服务注册表程序
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern int RegCloseKey(IntPtr hKey);
        [DllImport("advapi32.dll", EntryPoint = "RegOpenKeyA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern int RegOpenKey(IntPtr hKey, string lpSubKey, ref IntPtr phkResult);
        [DllImport("advapi32.dll", EntryPoint = "RegEnumValueA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern int RegEnumValue(IntPtr hKey, int dwIndex, [MarshalAs(UnmanagedType.VBByRefStr)]ref String lpValueName
        , ref int lpcbValueName, IntPtr lpReserved, IntPtr lpType, [MarshalAs(UnmanagedType.VBByRefStr)]ref String lpData, ref int lpcbData);
        public static string[] GetSerialPortNames()
        {
            string[] serialPortNames = null;
            List<string> comarray = new List<string>();
            // Predefined handle for the local machine root key, as its name says.
            IntPtr hKeyLocalMachine = new IntPtr(unchecked((int)0x80000002));

            IntPtr lphKey = IntPtr.Zero;
            int openResult = RegOpenKey(hKeyLocalMachine, @"Hardware\DEVICEMAP\SERIALCOMM", ref lphKey);
            System.Diagnostics.Trace.WriteLine("Comstatic:30 lines,RegOpenKey:" + openResult + "\tstatus:true");
            try
            {
                if (openResult == 0)
                {
                    int index = 0;
                    int bufferSize = 0xff;
                    // Enumeration stops only when RegEnumValue returns this code, the
                    // no-more-items result.
                    int errorNoMoreItems = 0x103;
                    // VBByRefStr strings act as writable buffers, so they are pre-filled to
                    // bufferSize. The size counts are reset after each call because the API
                    // overwrites them with the actual lengths.
                    string lpValueName = "".PadRight(bufferSize, ' ');
                    int lpcbValueName = bufferSize;
                    int lpcbData = bufferSize;
                    string lpData = "".PadRight(bufferSize, ' ');
                    while (RegEnumValue(lphKey, index, ref lpValueName, ref lpcbValueName, IntPtr.Zero, IntPtr.Zero, ref lpData, ref lpcbData) != errorNoMoreItems)
                    {
                        if (lpcbData > 0)
                        {
                            // Drops a trailing NUL so the substring holds only the text.
                            if (lpData[lpcbData - 1] == '\0')
                                lpcbData--;
                            string temcom = lpData.Substring(0, lpcbData);
                            // Accepts COM followed by 1 to 3 digits with no leading zero,
                            // case-insensitive. For example, "COM12" matches and "COM0" does not.
                            string valuePat = "COM[1-9][0-9]{0,2}";
                            if (Regex.IsMatch(temcom, valuePat, RegexOptions.IgnoreCase))
                            {
                                temcom = Regex.Match(temcom, valuePat, RegexOptions.IgnoreCase).Value;
                                System.Diagnostics.Trace.WriteLine("Comstatic:53 lines,temocom:" + temcom + "\tstatus:true");
                                temcom = temcom.Trim('(', ')');
                                comarray.Add(temcom);
                            }
                        }
                        index++;
                        lpValueName = "".PadRight(bufferSize, ' ');
                        lpcbValueName = bufferSize;
                        lpcbData = bufferSize;
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("Comstatic:69 lines,GetSerialPortNames Error:" + ex.Message + "\tstatus:true");
            }
            finally
            {
                // The key is closed only when it was opened, even if parsing threw.
                if (openResult == 0)
                    RegCloseKey(lphKey);
            }
            if (comarray.Count == 0)
                serialPortNames = new string[0];
            else
                serialPortNames = comarray.ToArray();
            return serialPortNames;
        }




    }
}
