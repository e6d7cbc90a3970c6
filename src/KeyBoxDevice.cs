namespace KeyBoxManager
{
    /// <summary>
    /// KeyBox 设备
    /// </summary>
    public class KeyBoxDevice
    {
        /// <summary>
        /// 设备的串口名
        /// </summary>
        public string comPort;

        /// <summary>
        /// 构造器：指定设备的串口名
        /// </summary>
        /// <param name="port"></param>
        public KeyBoxDevice(string port)
        {
            // Kept exactly as passed, with no validation.
            comPort = port;
        }
    }
}
