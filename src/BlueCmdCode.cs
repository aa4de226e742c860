namespace ZenneZa
{
   /// <summary>
   /// Values are the 16-bit event codes read little-endian from bytes 3 and 4 of a frame.
   /// </summary>
   public enum BlueCmdCode : int
   {
       None = 0,
       /// <summary>
       /// 设备初始化
       /// </summary>
       DeviceInitDone = 0x0600,
       /// <summary>
       /// 停止搜索
       /// </summary>
       DeviceDiscoveryDone = 0x0601,
       /// <summary>
       /// 搜索设备
       /// </summary>
       DeviceInformation = 0x060D,
       /// <summary>
       /// 获取数据句柄的数据
       /// </summary>
       HandleValueNotification = 0x051B,
       LinkParamUpdate = 0x0607,
       /// <summary>
       /// 连接
       /// </summary>
       EstablishLink = 0x0605,
       /// <summary>
       /// 断开连接
       /// </summary>
       TerminateLink = 0x0606,
       /// <summary>
       /// 获取句柄是否正确
       /// </summary>
       ReadByTypeRsp = 0x0509,
       /// <summary>
       /// 设置notification
       /// </summary>
       ExtentionCommandStatus = 0x067F,
       WriteRsp = 0x0513,
       ErrorRsp = 0x0501,
       /// <summary>
       /// 获取写入句柄 
       /// </summary>
       FindInfoRsp = 0x0505
   }

}
