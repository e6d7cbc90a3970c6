using System;
using System.Windows.Forms;

namespace KeyBoxManager
{
    /// <summary>
    /// 程序入口
    /// </summary>
    static class Program
    {
        /// <summary>
        /// 打开固件升级对话框：参数为 KeyBox 的串口名，不给则不指定设备
        /// </summary>
        /// <param name="args"></param>
        [STAThread]
        static void Main(string[] args)
        {
            // Only the first argument is taken as the port; any others are ignored.
            Application.Run(args.Length > 0 ? new UpgradeFirmwareDialog(new KeyBoxDevice(args[0])) : new UpgradeFirmwareDialog());
        }
    }
}
