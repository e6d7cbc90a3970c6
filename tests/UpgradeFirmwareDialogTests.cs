using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace KeyBoxManager
{
    /// <summary>
    /// 固件升级对话框的测试：对话框如 Program.Main 那样打开，KeyBox 和 kt.exe 由 stubs/ 代替
    /// </summary>
    public class UpgradeFirmwareDialogTests : IDisposable
    {
        /// <summary>
        /// Intel hex 格式的固件：地址 0 起的 16 个字节 00..0F
        /// </summary>
        const string hexFirmware = ":10000000000102030405060708090A0B0C0D0E0F78\n:00000001FF\n";
        /// <summary>
        /// Resolves four levels up from the test output folder.
        /// </summary>
        static readonly string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        /// <summary>
        /// xUnit builds a new instance per test, so every test gets its own random folder.
        /// </summary>
        readonly string work = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Process keyBox;

        public UpgradeFirmwareDialogTests()
        {
            Directory.CreateDirectory(Path.Combine(work, "fw"));
            // Tests put fw/ and kt.exe into work and expect the dialog to see them from the
            // current directory.
            Directory.SetCurrentDirectory(work);
        }

        public void Dispose()
        {
            if (keyBox != null)
            {
                Process.Start("kill", keyBox.Id.ToString()).WaitForExit();
                keyBox.WaitForExit();
            }
            // Steps out of work first, since the current directory is deleted next.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(work, true);
        }

        /// <summary>
        /// 启动 KeyBox 替身，等它的串口出现
        /// </summary>
        void StartKeyBox(string options)
        {
            // Blocks until the serial device path exists, with no upper bound.
            keyBox = Process.Start("python3", $"{stubs}/keybox.py {work}/flash.bin {options}");
            while (!File.Exists("/dev/ttyACM0")) Thread.Sleep(50);
        }

        /// <summary>
        /// 打开对话框，按下升级按钮并回答升级确认，返回 upgrade_msg 的文字
        /// </summary>
        string Upgrade(DialogResult answer)
        {
            var dialog = new UpgradeFirmwareDialog(new KeyBoxDevice("/dev/ttyACM0"));
            dialog.Show();
            var button = (Button)dialog.Controls["upgradeButton"];
            // A WinForms timer ticks on the UI thread, so it still fires while the modal
            // confirmation box runs its own message loop.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != dialog);
                if (box == null) return;
                timer.Stop();
                // Setting DialogResult closes the modal box with that answer and returns control
                // to the click handler.
                box.DialogResult = answer;
            };
            timer.Start();
            button.PerformClick();
            // The button stays disabled while the upgrade runs; pumping events lets it finish.
            while (!button.Enabled)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            var msg = dialog.Controls["upgrade_msg"].Text;
            dialog.Close();
            return msg;
        }

        [Fact]
        public void ListsKbinFilesAndSelectsTheFirst()
        {
            foreach (var name in new[] { "1.0.kbin", "1.1.kbin", "notes.txt" })
                File.WriteAllText(Path.Combine(work, "fw", name), hexFirmware);
            using (var dialog = new UpgradeFirmwareDialog())
            {
                var combo = (ComboBox)dialog.Controls["firmwareCombo"];
                // Only .kbin files appear, as "v" plus the name without extension; sorted because
                // listing order is not fixed.
                Assert.Equal(new[] { "v1.0", "v1.1" }, combo.Items.Cast<string>().OrderBy(n => n));
                Assert.Equal(0, combo.SelectedIndex);
            }
        }

        [Fact]
        public void UpgradeWritesTheFirmwareToTheKeyBox()
        {
            File.WriteAllText(Path.Combine(work, "fw", "1.0.kbin"), hexFirmware);
            File.Copy(Path.Combine(stubs, "kt.exe"), Path.Combine(work, "kt.exe"));
            StartKeyBox("");
            Assert.Equal("KeyBox 升级成功", Upgrade(DialogResult.Yes));
            // Only the first 16 bytes are checked, matching the single data record.
            Assert.Equal(Enumerable.Range(0, 16).Select(b => (byte)b), File.ReadAllBytes(Path.Combine(work, "flash.bin")).Take(16));
        }

        [Theory]
        [InlineData(DialogResult.No, true, "你取消了升级")]
        [InlineData(DialogResult.Yes, false, "没有找到固件文件")]
        [InlineData(DialogResult.Yes, true, "没有找到 KeyBox 设备")]
        public void UpgradeStopsBeforeTheKeyBoxResets(DialogResult answer, bool firmware, string expected)
        {
            if (firmware) File.WriteAllText(Path.Combine(work, "fw", "1.0.kbin"), hexFirmware);
            else Directory.Delete(Path.Combine(work, "fw"));
            Assert.Equal(expected, Upgrade(answer));
        }

        /// <summary>
        /// Cases in order: invalid hex gives 101, missing kt.exe gives 102, a box that never resets
        /// times out.
        /// </summary>
        [Theory]
        [InlineData("", true, "not Intel hex", "KeyBox 升级失败[101]，请重新升级")]
        [InlineData("", false, hexFirmware, "KeyBox 升级失败[102]，请重新升级")]
        [InlineData("--no-reset", true, hexFirmware, "升级超时...")]
        public void UpgradeFailsAfterTheTouch(string keyBoxOptions, bool kt, string firmware, string expected)
        {
            File.WriteAllText(Path.Combine(work, "fw", "1.0.kbin"), firmware);
            if (kt) File.Copy(Path.Combine(stubs, "kt.exe"), Path.Combine(work, "kt.exe"));
            StartKeyBox(keyBoxOptions);
            Assert.Equal(expected, Upgrade(DialogResult.Yes));
        }
    }
}
