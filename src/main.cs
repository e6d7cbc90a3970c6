/*
 * Shows a dialog that writes a chosen firmware file onto a serial-attached KeyBox. While the form
 * is built, the firmware list is filled from .kbin files in an fw folder under the current working
 * directory. mFwFiles keeps the same order as the list, so the selected index picks the file. On
 * upgrade, a background worker switches the device port's baud rate, waits for a new serial port
 * to appear, and runs an external command-line tool against that port. The outcome becomes a
 * status string in upgrade_msg, and the button stays disabled while the worker runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Management;
using System.IO.Ports;
using System.IO;
using System.Threading;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;

namespace KeyBoxManager
{
    /// <summary>
    /// KeyBox 固件升级对话框
    /// </summary>
    public class UpgradeFirmwareDialog : Form
	{
        /// <summary>
        /// 从实例化外部引入的 KeyBox 设备对象指针
        /// </summary>
        KeyBoxDevice selectedKeyBox = null;
        /// <summary>
        /// 构造器2：用户手工指定设备
        /// </summary>
        /// <param name="box"></param>
        public UpgradeFirmwareDialog(KeyBoxDevice box)
        {
            selectedKeyBox = box;
            InitializeComponent();
        }

        /// <summary>
        /// 构造器1：不指定设备，自动检测
        /// </summary>
        public UpgradeFirmwareDialog()
        {
            // Leaves selectedKeyBox null, and nothing in this class assigns it later, so a dialog
            // built this way always stops at the no-device message in upgradeButton_Click.
            InitializeComponent();
        }
        
        /// <summary>
        /// 固件文件列表
        /// </summary>
        FileInfo[] mFwFiles;
        
        /// <summary>
        /// 升级固件的回调
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void upgradeButton_Click(object sender, EventArgs e)
        {
            if (selectedKeyBox == null)
            {
                MessageBox.Show("没有找到 KeyBox 设备");
                return;
            }
            else
            {
                // Only No cancels; the box offers just Yes and No, so Yes goes on to the checks
                // below.
                var ret = MessageBox.Show("确定要升级 KeyBox 吗？", "升级确认", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk);
                switch (ret)
                {
                    case DialogResult.No:
                        upgrade_msg.Text = "你取消了升级";
                        return;
                }
            }
            // SelectedIndex stays -1 when the fw folder held no .kbin files, because
            // InitializeComponent only preselects an entry when at least one exists.
            if (firmwareCombo.SelectedIndex < 0)
            {
                upgrade_msg.Text = "没有找到固件文件";
                return;
            }
            // Disabling the button keeps a second upgrade from starting; RunWorkerCompleted turns
            // it back on whatever the outcome.
            upgradeButton.Enabled = false;
            upgrade_msg.Text = "正在升级固件...请勿拔出 KeyBox";
            // 创建一个非阻塞式工作线程
            using (BackgroundWorker worker = new BackgroundWorker())
            {
                worker.DoWork += new DoWorkEventHandler(
                    (s, args) => {
                        // 升级之前的串口列表
                        string[] serialListBefore = SerialPort.GetPortNames();
                        serialListBefore = serialListBefore.Distinct().ToArray();
                        // 通过切换波特率向 KeyBox 发出升级指令
                        SerialPort sp = new SerialPort(selectedKeyBox.comPort, 9600);
                        try
                        {
                            // Opening at 9600, waiting, switching to 1200 and closing is the
                            // upgrade command. Only IOException becomes a message here; other
                            // exceptions from Open reach RunWorkerCompleted as args.Error.
                            sp.Open();
                            Thread.Sleep(500);
                            sp.BaudRate = 1200;
                            Thread.Sleep(500);
                            sp.Close();
                        }
                        catch (System.IO.IOException ) {
                            args.Result = "没有找到 KeyBox 设备";
                            return ;
                        }

                        // 定时 timer 等待固件升级，其新发配后的串口发生变化，对该变化进行自动侦测
                        uint timer = 0;
                        string[] serialListAfter = null;
                        do
                        {
                            // Polls every 50 ms until a port name not in the earlier list shows up
                            // or timer passes 30000, about 600 polls. Example: before {COM3},
                            // after {COM3, COM7} ends the loop with COM7 new.
                            Thread.Sleep(50);
                            serialListAfter = SerialPort.GetPortNames();
                            serialListAfter = serialListAfter.Distinct().ToArray();
                            timer += 50;
                        }
                        while (!serialListAfter.Except(serialListBefore).Any() && timer <= 30000);
                        // 超时
                        if (timer >= 30000) {
                            // A new port first seen on the poll where timer equals exactly 30000
                            // is also reported as a timeout.
                            args.Result = "升级超时...";
                            return;
                        }
                        
                        // Linq 取差集
                        var diff = serialListAfter.Except(serialListBefore);
                        // 取出差值作为固件更新后的端口名
                        if (diff.Count() != 1) {
                            // At this point at least one port is new, so this branch means two or
                            // more appeared in the same poll and the upgrade target would be
                            // ambiguous.
                            args.Result = "USB 端口异常，请重试...";
                            return;
                        }
                        // 升级使用的 USB 通道
                        string comPortToUpdate = diff.First();

                        // The index comes from RunWorkerAsync, so the worker never reads the combo
                        // from a background thread. It matches mFwFiles because both lists are
                        // filled in the same order.
                        int fwIndex = (int)args.Argument;
                        // 获取固件
                        string fileToUpdate = this.mFwFiles[fwIndex].FullName;
                        
                        System.Console.WriteLine(String.Format("using {0} to upgrade.", fileToUpdate));

                        // 发出升级指令
                        // 根据固件执行更新操作
                        const string program = "kt.exe";
                        // 命令行参数
                        var arguments = String.Format("-c avr109 -p m32u4 -P {0} -b 57600 -D -U flash:w:\"{1}\":i",
                            comPortToUpdate, fileToUpdate);
                        // 调用 DOS 小工具执行升级命令
                        try
                        {
                            // The tool gets the new port and the quoted full file path. A non-zero
                            // exit code gives [101]; if the program cannot start, the exception
                            // gives [102].
                            bool updated = execCmd(program, arguments);

                            if (updated)
                            {
                                args.Result = "KeyBox 升级成功";
                            }
                            else
                            {
                                args.Result = "KeyBox 升级失败[101]，请重新升级";
                            }
                        }
                        catch (Exception)
                        {
                            args.Result = "KeyBox 升级失败[102]，请重新升级";
                        }
                    }
                );
                // The code to set the button control’s content back after the work is done. 
                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(
                    (s, args) => 
                    {
                        // 在原线程中得到结果
                        this.upgrade_msg.Text = args.Error != null ? args.Error.Message : args.Result.ToString();
                        // RunWorkerCompleted runs back on the thread that started the worker, so
                        // the labels and button can be updated here.
                        this.upgradeButton.Enabled = true;
                        return ;
                    }
                
                );
                worker.RunWorkerAsync(firmwareCombo.SelectedIndex);
            }
        }

        /// <summary>
        /// 调用 DOS 程序执行升级操作
        /// </summary>
        /// <param name="program"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        static bool execCmd(string program, string args)
		{
			// Starts the program without the shell and without a console window, so nothing from
			// it is shown to the user.
			var p = new Process
			{
				StartInfo =
				{
					FileName = program,
					Arguments = args,
					UseShellExecute = false,
                    CreateNoWindow = true,
				}
			};
			// Blocks the calling worker thread until the tool exits, so the exit code can be read.
			p.Start();
			//等待程序执行完退出进程
			p.WaitForExit();
			var r = p.ExitCode;
			p.Close();
			return r == 0;
		}

        #region Windows Form Designer generated code
        
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
		{
            if (disposing)
            {
                // InitializeComponent never assigns components, so this check is what stops a null
                // dereference.
                if ( (this.components != null) ) this.components.Dispose();
            }
			base.Dispose( disposing );
		}
		
		/// <summary>
		/// Also scans the fw folder, once per dialog, so files added later appear only in a new
		/// dialog. mFwFiles holds only .kbin files, so the inner loop keeps every entry; for
		/// example "2.1.kbin" is listed as "v2.1".
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UpgradeFirmwareDialog));
            this.firmwareCombo = new System.Windows.Forms.ComboBox();
            this.upgradeButton = new System.Windows.Forms.Button();
            this.select_fw_label = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.upgrade_msg = new System.Windows.Forms.Label();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            //
            // firmwareCombo
            //
            this.firmwareCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.firmwareCombo.FormattingEnabled = true;
            DirectoryInfo dir = new DirectoryInfo(Path.Combine(Directory.GetCurrentDirectory(), "fw"));
            this.mFwFiles = dir.Exists ? dir.GetFiles().Where(f => f.Name.EndsWith(".kbin")).ToArray() : new FileInfo[0];
            List<string> fwNames = new List<string>();
            for (int i = 0; i < this.mFwFiles.Length; ++i)
            {
                if (this.mFwFiles[i].Name.EndsWith(".kbin"))
                {
                    fwNames.Add("v" + Path.GetFileNameWithoutExtension(this.mFwFiles[i].Name));
                }
            }
            this.firmwareCombo.Items.AddRange(fwNames.ToArray());
            this.firmwareCombo.Location = new System.Drawing.Point(146, 112);
            this.firmwareCombo.Margin = new System.Windows.Forms.Padding(2, 3, 3, 3);
            this.firmwareCombo.Name = "firmwareCombo";
            this.firmwareCombo.Size = new System.Drawing.Size(86, 35);
            this.firmwareCombo.TabIndex = 0;
            if (fwNames.Count > 0) this.firmwareCombo.SelectedIndex = 0;
            //
            // upgradeButton
            //
            this.upgradeButton.Location = new System.Drawing.Point(245, 108);
            this.upgradeButton.Name = "upgradeButton";
            this.upgradeButton.Size = new System.Drawing.Size(88, 35);
            this.upgradeButton.TabIndex = 1;
            this.upgradeButton.Text = "升级";
            this.upgradeButton.UseVisualStyleBackColor = true;
            this.upgradeButton.Click += new System.EventHandler(this.upgradeButton_Click);
            //
            // select_fw_label
            //
            this.select_fw_label.Location = new System.Drawing.Point(28, 115);
            this.select_fw_label.Margin = new System.Windows.Forms.Padding(3, 0, 0, 0);
            this.select_fw_label.Name = "select_fw_label";
            this.select_fw_label.Size = new System.Drawing.Size(114, 28);
            this.select_fw_label.TabIndex = 2;
            this.select_fw_label.Text = "选择固件版本";
            //
            // label2
            //
            this.label2.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.label2.Location = new System.Drawing.Point(6, 17);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(380, 65);
            this.label2.TabIndex = 3;
            this.label2.Text = "★ 升级固件，配合 UiBot Creator 的使用，可以体验到最新功能。";
            //
            // groupBox1
            //
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Location = new System.Drawing.Point(12, -1);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(388, 88);
            this.groupBox1.TabIndex = 4;
            this.groupBox1.TabStop = false;
            // 
            // upgrade_msg
            // 
            this.upgrade_msg.Location = new System.Drawing.Point(33, 203);
            this.upgrade_msg.Name = "upgrade_msg";
            this.upgrade_msg.Size = new System.Drawing.Size(351, 195);
            this.upgrade_msg.TabIndex = 5;
            // 
            // UpgradeFirmwareDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(12F, 27F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(410, 453);
            this.Controls.Add(this.upgrade_msg);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.select_fw_label);
            this.Controls.Add(this.upgradeButton);
            this.Controls.Add(this.firmwareCombo);
            this.Font = new System.Drawing.Font("微软雅黑", 12F);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UpgradeFirmwareDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "升级固件";
            this.groupBox1.ResumeLayout(false);
            this.ResumeLayout(false);
		}
		
		#endregion
		private System.Windows.Forms.ComboBox firmwareCombo;
		private System.Windows.Forms.Button upgradeButton;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Label select_fw_label;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.GroupBox groupBox1;
		private Label upgrade_msg;
	}
}
