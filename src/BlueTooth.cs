/*
 * Drives a Bluetooth LE adapter that appears as a USB serial port, by sending fixed command frames
 * and parsing the frames it sends back. InitPort must run before OpenDev, because OpenDev reads
 * comList and InitPort fills it. InitPort finds the adapter's port, opens it and sends the
 * device-init command. The receive handler buffers incoming bytes and cuts them into frames, which
 * BlueToothBaseObjcs parses. It then raises events and updates the state that the public calls
 * share: isConnect, isDiscovery, userdis, connectAddress, notificationflag and writeHandle.
 * Discovery, ConnectDev and the send methods reach the port only through SendBytes, which skips
 * the write while the port is closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using Microsoft.Win32;
using System.ComponentModel;
using System.Threading;

namespace ZenneZa
{
    public class BlueTooth:IDisposable
    {
        /// <summary>
        /// 800收到的数据
        /// </summary>
        public delegate void BLEChangedEventHandler(object sender,byte[] data,UInt16 handle);
        /// <summary>
        /// 搜索到的设备
        /// </summary>
        public delegate void BLEDiscoveryEventHandler(object sender, string devname,string address);
        /// <summary>
        /// 返回的事件
        /// </summary>
        public delegate void BLEEventHandler(object sender,BlueCmdCode bleEvent,byte status); 

        /// <summary>
        /// DataChanged is raised for HandleValueNotification frames, with the payload and its
        /// attribute handle. DiscoveryChanged is raised for DeviceInformation frames. EventChanged
        /// is raised after every complete frame, whatever its event.
        /// </summary>
        public event BLEChangedEventHandler DataChanged;
        public event BLEDiscoveryEventHandler DiscoveryChanged;
        public event BLEEventHandler EventChanged;
        private List<string> comList;
        private SerialPort port;
        /// <summary>
        /// Default IDs. InitPort formats them as four uppercase hex digits to match device keys, so
        /// a new Pid or Vid takes effect only on the next InitPort call.
        /// </summary>
        private ushort pid = 0x16AA;
        private ushort vid = 0x0451;
        
        /// <summary>
        /// Attribute handle used by SendBleByte(byte[]). A successful FindInfoRsp replaces it, and
        /// while it is 0 every notification sends a WriteHandle request.
        /// </summary>
        private ushort writeHandle = 0x12;
        private ushort notificationHandle = 0x15;
        /// <summary>
        /// Set by LinkParamUpdate and cleared by the next WriteRsp, which then sends one
        /// WriteHandle request, so each parameter update leads to one handle lookup.
        /// </summary>
        private bool notificationflag = false;

        public BlueTooth()
        {
            // The port is created and configured here but not opened; that happens in OpenDev.
            initSerial();
            System.Diagnostics.Trace.WriteLine("BlueTooth：37 lines,Bluetooth library instantiation\tStatus:true");
        }
        public UInt16 Pid
        {
            get { return pid; }
            set { pid = value; }
        }
        public UInt16 Vid
        {
            get { return vid; }
            set { vid = value; }
        }
        public SerialPort Port
        { get { return port; } }

        /// <summary>
        /// Only closes the port; the DataReceived subscription stays attached.
        /// </summary>
        public void Dispose()
        {
            if (port != null && port.IsOpen)
                port.Close();
        }

        public void InitPort()
        {
            // Ports registered for the VID/PID device. They may include ports that are not present
            // now, so the loop below keeps only names also found in the live port list.
            comList = Tools.ComPortNames(vid.ToString("X4"), pid.ToString("X4"));
            for(int i=0;i<comList.Count;i++)
            {
                System.Diagnostics.Trace.WriteLine("BlueTooth：69 lines,comList:" + comList[i] + "\tStatus:true");
            }

            //获出所有参数信息
            string[] coms = Comstatic.GetSerialPortNames();
            for (int i = 0; i < coms.Length; i++)
            {
                System.Diagnostics.Trace.WriteLine("BlueTooth：76 lines,comlist:" + coms[i] + "\tStatus:true");
            }
            // The registry list is the main source, and SerialPort.GetPortNames is used only when
            // that list is empty.
            if (coms == null || coms.Length < 1)
                coms = SerialPort.GetPortNames();
            for (int i = 0; i < coms.Length; i++)
            {
                System.Diagnostics.Trace.WriteLine("BlueTooth：84 lines,comlist:" + coms[i] + "\tStatus:true");
            }
            bool havecom = false;
            List<string> tempcomlist = new List<string>();//存储有蓝牙串口号
            if (coms != null && coms.Length > 0)
            {
                foreach (var com in coms)
                {
                    // A port is kept only when it is both present now and registered for the
                    // device. For example, a live list of COM3 and COM7 with a device list of COM7
                    // gives COM7.
                    if (comList.Contains(com))
                    {
                        tempcomlist.Add(com);
                        havecom = true;
                        System.Diagnostics.Trace.WriteLine("BlueTooth：98 lines,havecom:" + "\tStatus:" + havecom);
                    }
                }
            }
            comList.Clear();
            comList = tempcomlist;
            System.Diagnostics.Trace.WriteLine("BlueTooth：108 lines,comList.Count:" + comList.Count + "\tStatus:true");
            if (!havecom)
                comList.Clear();
            // Opens the first matching port, if any, and sends the init command.
            OpenDev();
        }
        public List<string> ComList
        {
            get { return comList; }
        }
        /// <summary>
        /// Only the baud rate is set; other settings keep SerialPort defaults. The handler is
        /// attached once here, so it runs on the port's event thread and not the caller's.
        /// </summary>
        private void initSerial()
        {
            try
            {
                port = new SerialPort();
                port.BaudRate = 115200;
                port.DataReceived += port_DataReceived;
                
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("BlueTooth：129 lines,initSerial Error:" + ex.Message + "\tstatus:true");
                throw;
            }
        }
        /// <summary>
        /// Bytes received and not yet parsed: the start of a frame that the next read completes.
        /// </summary>
        private List<byte> received = new List<byte>();
        /// <summary>
        /// A serial read can hold part of a frame or several frames. Each complete frame is cut by
        /// its length byte (byte 2, plus 3 for the first three bytes) and parsed on its own.
        /// </summary>
        void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Takes only the bytes available now; the rest of a frame arrives in a later event and
            // joins the buffer.
            int count = port.BytesToRead;
            byte[] bytes = new byte[count];
            port.Read(bytes, 0, count);
            received.AddRange(bytes);
            // Byte 2 is the frame's length after its three-byte header. For example, with 10 bytes
            // buffered and received[2] = 5, an 8-byte frame is cut and 2 bytes wait. Fewer than 3
            // bytes, or an incomplete frame, leaves the loop.
            while (received.Count >= 3 && received.Count >= received[2] + 3)
            {
                bytes = received.GetRange(0, received[2] + 3).ToArray();
                received.RemoveRange(0, bytes.Length);
                BlueToothBaseObjcs bleobjc = new BlueToothBaseObjcs(bytes);
                var data = bleobjc.Data;
                if (isdebug)
                    Console.WriteLine(data.Length + "当前事件：" + bleobjc.Event);
                System.Diagnostics.Trace.WriteLine("BlueTooth：147 lines,Current event: " + bleobjc.Event + "\tstatus:true");
               
                switch (bleobjc.Event)
                {
                    // The reply to the init command sends a disconnect, which also sets userdis,
                    // so the TerminateLink that may follow does not reconnect.
                    case BlueCmdCode.DeviceInitDone:
                        DisConnectDev();
                        break;
                    case BlueCmdCode.DeviceInformation:
                        if (DiscoveryChanged != null)
                        {
                            var args = new object[] { this, bleobjc.DevName, bleobjc.DevAddress };
                            if (!DelegateInvoke(DiscoveryChanged, args))
                                DiscoveryChanged(this, bleobjc.DevName, bleobjc.DevAddress);
                        }
                        break;
                    // A notification also counts as proof of a link, and a zero writeHandle starts
                    // a handle lookup before the data is passed on.
                    case BlueCmdCode.HandleValueNotification:
                        isConnect = true;
                        if (writeHandle == 0)
                        {
                            WriteHandle();
                        }
                        if (DataChanged != null)
                        {
                            var args = new object[] { this, bleobjc.DataValue, bleobjc.Handle };
                            // If marshalling was not needed, the handler is called directly on
                            // this thread, as for DiscoveryChanged and EventChanged.
                            if (!DelegateInvoke(DataChanged, args))
                            {
                                DataChanged(this, bleobjc.DataValue, bleobjc.Handle);
                            }
                            if (isdebug)
                                Console.WriteLine("收到蓝牙数据：" + Tools.ByteToHex(bleobjc.DataValue));
                            System.Diagnostics.Trace.WriteLine("BlueTooth：177 lines,Received Bluetooth data: " + Tools.ByteToHex(bleobjc.DataValue) + "\tstatus:true");
                        }
                        break;
                    case BlueCmdCode.EstablishLink:
                        // Once a link is made, the SendConnet bytes are written to
                        // notificationHandle. LinkParamUpdate sends them again and arms
                        // notificationflag.
                        isConnect = true;
                        SendBleByte(BlueToothCMD.SendConnet(), notificationHandle);
                        break;
                    case BlueCmdCode.LinkParamUpdate:
                        notificationflag = true;
                        SendBleByte(BlueToothCMD.SendConnet(), notificationHandle);
                        break;
                    // Reconnects only after a drop the user did not request: ConnectDev stored an
                    // address and DisConnectDev has not run since.
                    case BlueCmdCode.TerminateLink:
                        isConnect = false;
                        if (connectAddress != null && connectAddress!="" && !userdis)
                        {
                            if (isdebug)
                                Console.WriteLine("设备重连");
                            ConnectDev(connectAddress);
                        }
                        break;
                    case BlueCmdCode.FindInfoRsp:
                        // Keeps the old handle unless the response succeeded and the parser found
                        // a matching entry.
                        if (bleobjc.Status == 0x00 && bleobjc.writeHandle != 0)
                        {
                            writeHandle = bleobjc.writeHandle;
                        }
                        break;
                    case BlueCmdCode.WriteRsp:
                        if (notificationflag)
                        {
                            notificationflag = false;
                            WriteHandle();
                        }
                        break;
                    case BlueCmdCode.DeviceDiscoveryDone:
                        isDiscovery = false;
                        break;
                }
                // Raised after the switch, so state changes for this frame are already done when
                // handlers run.
                if (EventChanged != null)
                {
                    var args = new object[] { this, bleobjc.Event, bleobjc.Status };
                    if (!DelegateInvoke(EventChanged, args))
                        EventChanged(this, bleobjc.Event, bleobjc.Status);
                }
            }
        }//port_DataReceived
        public bool SerialPortIsOpen
        {
            get { return port.IsOpen; }
        }
        public bool IsConnect
        {
            get { return isConnect; }
        }
        /// <summary>
        /// If the delegate's target object is an ISynchronizeInvoke that needs marshalling, the
        /// call is queued with BeginInvoke and true is returned. Otherwise the caller gets false
        /// and invokes the delegate directly on the receive thread.
        /// </summary>
        private bool DelegateInvoke(Delegate deg, object[] args)
        {
                if (deg.Target is ISynchronizeInvoke)
                {
                    ISynchronizeInvoke obj = deg.Target as ISynchronizeInvoke;
                    if (obj.InvokeRequired)//不出现跨线程错误
                    {
                        obj.BeginInvoke(deg, args);
                        return true;
                    }
                }//ISynchronizeInvoke
            return false;
        }
        /// <summary>
        /// Clears userdis and stores the address for automatic reconnects. If a scan is running, it
        /// is stopped first, with a 100 ms pause before the connect frame. An empty address makes
        /// Connect return null, which SendBytes ignores.
        /// </summary>
        public void ConnectDev(string address)
        {
            userdis = false;
            connectAddress = address;
            if (isDiscovery)
            {
                DisDiscovery();
                Thread.Sleep(100);
            }
            SendBytes(BlueToothCMD.Connect(address));
        }
        /// <summary>
        /// Marks the disconnect as user-requested so the TerminateLink handler does not reconnect.
        /// </summary>
        public void DisConnectDev()
        {
            userdis = true;
            SendBytes(BlueToothCMD.DisConnect());
        }
        /// <summary>
        /// Uses only comList[0]. If opening fails, comList is cleared, so later calls do nothing
        /// until InitPort fills it again. A successful open sends the init command at once.
        /// </summary>
        public bool OpenDev()
        {
            if (comList.Count > 0)
            {
                if (port.IsOpen == false)
                {
                    try
                    {
                        port.PortName = comList[0];
                        System.Diagnostics.Trace.WriteLine("BlueTooth：293 lines,port.PortName:" + port.PortName+"\tStatus:true");
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine("BlueTooth：297 lines,port.PortName Error:" + ex.Message + "\tStatus:true");
                    }
                    try
                    {
                        port.Open();
                        System.Diagnostics.Trace.WriteLine("BlueTooth：303 lines,port.Open:" + port.PortName + "\tStatus:true");
                        initDev();
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine("BlueTooth：310 lines,Open port error:" + ex.Message + "\tStatus:true");
                        Console.WriteLine("打开端口错误：" + ex.Message);
                        comList.Clear();
                    }
                }
            }
            System.Diagnostics.Trace.WriteLine("BlueTooth:318 lines,port.IsOpen:" + "\tStatus:"+port.IsOpen);
            return port.IsOpen;
        }
        /// <summary>
        /// Opens the port first if needed. The scan flag is cleared here, or when a
        /// DeviceDiscoveryDone frame arrives.
        /// </summary>
        public  void DisDiscovery()
        {
            if (port.IsOpen == false)
                OpenDev();
            isDiscovery = false;
            SendBytes(BlueToothCMD.DisDeviceDiscovery());
        }
        public  void Discovery()
        {
            // Set before the port is opened, so ConnectDev sees a scan in progress even if the
            // open fails.
            isDiscovery = true;
            if (port.IsOpen == false)
                OpenDev();
            SendBytes(BlueToothCMD.DeviceDiscovery());
            System.Diagnostics.Trace.WriteLine("BlueTooth:334 lines,Send Discovery Command:\tStatus:true");
        }
        private bool isDiscovery;
        public bool isDiscoveryDev { get { return isDiscovery; } }
        private bool isConnect;
        private string connectAddress;
        private bool userdis;
        private bool isdebug;
        public void WriteHandle()
        {
            if (isdebug)
                Console.WriteLine("发送获取写入句柄");
            
            SendBytes(BlueToothCMD.WriteHandle());
        }
        public  void SendBleByte(byte[] bytes)
        {
            SendBleByte(bytes, writeHandle);
        }
        public void SendBleByte(byte[] bytes,int  writeHandle)
        {
            if (isdebug)
                Console.WriteLine("发送Ble数据" + Tools.ByteToHex(bytes));

            // The int handle is narrowed to ushort, keeping its low 16 bits, then written low byte
            // first into the frame.
            SendBytes(BlueToothCMD.SendBytes(bytes, (ushort)writeHandle));
        }

        public bool isDebug
        {
            get { return isdebug; }
            set { isdebug = value; }
        }


        /// <summary>
        /// Returns the port state after closing, so false means closed.
        /// </summary>
        public bool ColseDev()
        {
            if (port.IsOpen)
            {
                port.Close();
            }
            return port.IsOpen;
        }
        #region
        private void initDev()
        {
            if (port.IsOpen)
            {
                SendBytes(BlueToothCMD.GAP_DeviceInit());
            }
        }
        #endregion
        /// <summary>
        /// Silently does nothing for null bytes or a closed port; write exceptions are logged and
        /// not rethrown.
        /// </summary>
        private void SendBytes(byte[] bytes)
        {
            if (bytes != null && port.IsOpen)
            {
                try
                {
                    port.Write(bytes, 0, bytes.Length);
                    if (isdebug)
                        Console.WriteLine("Ble发送数据：" + Tools.ByteToHex(bytes));
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine("BlueTooth:391 lines,SendBytes Error:" + e.Message + "\tstatus:ture");
                }
            }
        }
    }
}
