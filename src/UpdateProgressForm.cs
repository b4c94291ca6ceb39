using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using ISP;
using System.IO;

namespace FwUpdate
{
    public class UpdateProgressForm : System.Windows.Forms.Form
    {
        #region 自動產生的程式碼
        private System.ComponentModel.IContainer components;
        private MainMenu mainMenu1;
        private Label label1;
        private ProgressBar progressBar1;
        private Timer timer1;
        /// <summary>
        /// InitializeComponent wires timer2 to timer7_Tick, timer3 to timer4_Tick and timer4 to
        /// timer5_Tick, so a timer's name does not match the handler it runs.
        /// </summary>
        private Timer timer2;
        private Timer timer3;
        private Timer timer4;


        /// <summary>
        /// 清除任何使用中的資源。
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// 此為知設計工具支援所必須的方法 - 請勿使用程式碼編輯器修改
        /// 這個方法的內容。
        /// </summary>
        private void InitializeComponent()
        {
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.label1 = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.timer1 = new System.Windows.Forms.Timer();
            this.timer2 = new System.Windows.Forms.Timer();
            this.timer3 = new System.Windows.Forms.Timer();
            this.timer4 = new System.Windows.Forms.Timer();
            this.button1 = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Dock = System.Windows.Forms.DockStyle.Top;
            this.label1.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular);
            this.label1.Location = new System.Drawing.Point(0, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(306, 110);
            this.label1.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.label1.ParentChanged += new System.EventHandler(this.label1_ParentChanged);
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(20, 52);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(266, 18);
            // 
            // timer1
            // 
            this.timer1.Interval = 1000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // timer2
            // 
            this.timer2.Interval = 1000;
            this.timer2.Tick += new System.EventHandler(this.timer7_Tick);
            // 
            // timer3
            // 
            this.timer3.Interval = 1000;
            this.timer3.Tick += new System.EventHandler(this.timer4_Tick);
            // 
            // timer4
            // 
            this.timer4.Interval = 1000;
            this.timer4.Tick += new System.EventHandler(this.timer5_Tick);
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(102, 73);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(99, 26);
            this.button1.TabIndex = 2;
            this.button1.Text = "Close";
            this.button1.Visible = false;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // UpdateProgressForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(306, 110);
            this.ControlBox = false;
            this.Controls.Add(this.button1);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.Menu = this.mainMenu1;
            this.MinimizeBox = false;
            this.Name = "UpdateProgressForm";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.UpdateProgressForm_Load);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.UpdateProgressForm_Closing);
            this.ResumeLayout(false);
        }

        #endregion
        private ISP.ISPHost _host;
        private ISP.HexFile _hexFile;
        private bool _success;
        private Button button1;

        /// <summary>
        /// Only the host and hex file are stored here; nothing touches the device until Load
        /// enables a timer.
        /// </summary>
        public UpdateProgressForm(ISP.ISPHost host, ISP.HexFile hexFile)
        {
            _host = host;
            _hexFile = hexFile;

            InitializeComponent();

        }

        /// <summary>
        /// Runs on the UI thread through _host_OnProgress. Each command is first sent as a numeric
        /// code to the "Update" window, then shown as label text and a bar value.
        /// </summary>
        void ISP_OnProgress(Object sender, OnProgressEventArgs args)
        {
            // The enum's numeric value is the payload, so changing ISP_Message values changes the
            // codes the receiving window gets.
            Program.SendMessage2AP((UInt32)args.Command);

            switch (args.Command)
            {
                case ISP_Message.NONE:
                    label1.Text = "Erase Chip...";
                    progressBar1.Value = 0;
                    break;
                                
                case ISP_Message.MSG_BUSY:
                    label1.Text = ("Erase Chip...");
                    // ProgressValue must lie between the bar's Minimum and Maximum, or setting
                    // Value throws.
                    progressBar1.Value = args.ProgressValue;
                    break;

                case ISP_Message.MSG_IDLE:
                    label1.Text = ("Erase Chip... Success");
                    progressBar1.Value = args.ProgressValue;
                    break;
                
                case ISP_Message.MSG_ERROR:
                    label1.Text = args.MessageText;
                    progressBar1.Value = 0;
                    break;

                case ISP_Message.PROGRAM_NONE:
                    label1.Text = ("Write Program...");
                    progressBar1.Value = 0;
                    break;

                case ISP_Message.PROGRAM_BUSY:
                    label1.Text = ("Write Program...");
                    progressBar1.Value = args.ProgressValue;
                    break;

                case ISP_Message.PROGRAM_IDLE:
                    label1.Text = ("Write Program... Success");
                    progressBar1.Value = args.ProgressValue;
                    break;

                case ISP_Message.PROGRAM_ERROR:
                    label1.Text = args.MessageText;
                    progressBar1.Value = 0;
                    break;

                // Both completion messages start timer1's wind-down with _success set, so the
                // Close button stays hidden.
                case ISP_Message.MSG_ISP_SUCCESS:
                    _success = true;
                    timer1.Enabled = true;
                    break;
                case ISP_Message.MSG_ISP_COMPLETE:
                    _success = true;
                    timer1.Enabled = true;
                    break;
                case ISP_Message.MSG_UPDATE_SUCCESS:
                    label1.Text = "Update Success and Remove USB ...";
                    progressBar1.Value = 0;
                    // The bar gets a 0 to 3 range, and timer4 runs timer5_Tick one second later.
                    progressBar1.Maximum = 3;
                    timer4.Enabled = true;
                    _success = true;
                    Console.WriteLine("@@@@@ISP_OnProgress() - UpdateSuccess - 2");
                    break;
                default:
                    break;

            }
        }

        private void _host_OnProgress(Object sender, OnProgressEventArgs args)
        {
            // Events may arrive off the UI thread. Invoke runs the handler there and waits for it,
            // so updates keep their order.
            this.Invoke(new OnProgressEventHandler(ISP_OnProgress), sender, args);
        }

        private void UpdateProgressForm_Closing(object sender, CancelEventArgs e)
        {
            // A new delegate to the same method and instance equals the one added, so this
            // detaches it. If it was never added, nothing happens.
            _host.OnProgress -= new OnProgressEventHandler(_host_OnProgress);
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            // The Close button appears only when no success message arrived, such as after a
            // failed version check.
            if (!_success)
            {
                button1.Visible = true;
            }

            // The bar also counts the ticks, and timer1 stops once it reaches 3. If the bar
            // already holds 3 or more, the first tick ends it.
            progressBar1.Value = Math.Min(progressBar1.Value + 1, progressBar1.Maximum);
            if (progressBar1.Value >= 3)
            {
                // The handler is detached before disconnecting, so no further events reach this
                // form.
                _host.OnProgress -= new OnProgressEventHandler(_host_OnProgress);
                _host.DisconnectDevice();
                timer1.Enabled = false;
            }
            Console.WriteLine("@@@@@timer1_Tick() - 3");
        }

        private void timer2_Tick(object sender, EventArgs e)
        {
            Console.WriteLine("@@@@@timer2_Tick() - 1");
            label1.Text = "Start...";
            timer2.Enabled = false;
            _host.OnProgress += new OnProgressEventHandler(_host_OnProgress);
            if (!_host.ConnectDevice("COM2"))
                Close();

            _host.Update(_hexFile);
        }

        private void timer3_Tick(object sender, EventArgs e)
        {
            Console.WriteLine("@@@@@timer3_Tick() - 1");
            label1.Text = "Start...";
            timer2.Enabled = false;
            _host.OnProgress += new OnProgressEventHandler(_host_OnProgress);
            if (!_host.ConnectDevice4TP("COM1"))
                Close();

            _host.Update(_hexFile);
        }

        /// <summary>
        /// Runs from timer3. It reconnects on COM2, waits for the USB stick to be removed, deletes
        /// the configured update files and resets the controller.
        /// </summary>
        private void timer4_Tick(object sender, EventArgs e)
        {
            Console.WriteLine("@@@@@timer4_Tick() - 1");
            timer2.Enabled = false;
            // Do restart MCU
            _host.DisconnectDevice();
            if (!_host.ConnectDevice("COM2"))
                Close();

            
            // 檢查 USB 上是否有 Update.exe ; 
            // 若有此檔案則代表 USB 尚未退出
            // 因此要等待 USB 退出後才做重開機
            string FileName;
            FileName = @"\USB Disk\Update.exe";

            // This blocks the UI thread and polls every three seconds, so the form does not
            // repaint until \USB Disk\Update.exe is gone.
            while (File.Exists(FileName))
            {
                // Wait for 3 sec.
                System.Threading.Thread.Sleep(3000);
            }

            // USB 退出後刪掉 使用的update 檔
            Setting stt = Setting.GetInstance();
            
            string str = "";
            List<string> deleteFiles = stt.GetSetting(Setting.strSettingKeyDeleteFile);
            // Each path listed under strSettingKeyDeleteFile is deleted if present. Missing paths
            // are skipped, and an empty list deletes nothing.
            for (int i = 0; i < deleteFiles.Count; i++)
            {
                str = deleteFiles[i];
                if (File.Exists(str))
                {
                    File.Delete(str);
                }
            }

            // The reset comes only after the stick is gone and the files are deleted.
            _host.McuReset();
            _host.DisconnectDevice();
        }

        /// <summary>
        /// Runs from timer4, which MSG_UPDATE_SUCCESS starts. It reconnects over COM5, waits for
        /// the stick to go, then resets the HUD controller.
        /// </summary>
        private void timer5_Tick(object sender, EventArgs e)
        {
            // 更新HUD FW
            Console.WriteLine("@@@@@timer5_Tick() - 1");
            // Runs once: timer4 stops on its first tick.
            timer4.Enabled = false;
            // Do restart MCU
            _host.DisconnectDevice();
            if (!_host.ConnectDevice4HUD("COM5"))
            {
                Close();
                return;
            }
            // 檢查 USB 上是否有 Update.exe ; 
            string FileName;
            FileName = @"\USB Disk\Update.exe";

            // Same blocking wait as timer4_Tick, with the UI frozen until Update.exe is gone.
            while (File.Exists(FileName))
            {
                // Wait for 3 sec.
                System.Threading.Thread.Sleep(3000);
            }
            _host.HudMcuReset();
            _host.DisconnectDevice();
        }

        private void timer6_Tick(object sender, EventArgs e)
        {
            Console.WriteLine("@@@@@timer6_Tick() - 1");
            label1.Text = "Start...";
            timer2.Enabled = false;
            _host.OnProgress += new OnProgressEventHandler(_host_OnProgress);
            if (!_host.ConnectDevice("COM5"))
                Close();

            _host.Update(_hexFile);
        }

        /// <summary>
        /// Runs from timer2, which Load enables only when the version check passes.
        /// </summary>
        private void timer7_Tick(object sender, EventArgs e)
        {
            label1.Text = "Start...";
            // timer2 fires once: it is disabled on its first tick, so flashing starts only once.
            timer2.Enabled = false;
            // The handler is subscribed before connecting, so events raised during connect and
            // Update are received.
            _host.OnProgress += new OnProgressEventHandler(_host_OnProgress);
            if (!_host.ConnectDevice4TP("COM5"))
            {
                Close();
                return;
            }

            _host.Update(_hexFile);
        }

        /// <summary>
        /// Before any flashing, the installed application's version is compared with each allowed
        /// pattern from settings.
        /// </summary>
        private void UpdateProgressForm_Load(object sender, EventArgs e)
        {
            Console.WriteLine("@@@@@UpdateProgressForm_Load() - 1");

            //firmware version check
            string brivovoInfo = WinCE32API.GetVersionInfo(@"\ResidentFlash\EL828\EL828.exe");
            Setting stt = Setting.GetInstance();
            List<string> versionPatterns = stt.GetSetting(Setting.strSettingKeyCheckVersion);
            string[] ApVerInfo = brivovoInfo.Split('.');
            bool bRes = true;
            for (int i = 0; i < versionPatterns.Count; i++)
            {
                string[] TmpVerInfo = versionPatterns[i].Split('.');
                // Patterns with a different number of parts are skipped. Every same-length pattern
                // must match, one mismatch fails the check, and an empty list passes.
                if (TmpVerInfo.Length == ApVerInfo.Length)
                {
                    for (int j = 0; j < TmpVerInfo.Length; j++)
                    {
                        if ((TmpVerInfo[j].CompareTo("*") != 0) && (TmpVerInfo[j].CompareTo(ApVerInfo[j]) != 0))
                        {
                            bRes = false;
                            break;
                        }
                    }
                    if (bRes == false)
                    {
                        break;
                    }
                }
            }
            if (bRes)
            {
                //firmware version check done
                Console.WriteLine("@@@@@UpdateProgressForm_Load() - 2");
                // timer7_Tick runs a second later, after Load returns, so the form is shown before
                // flashing starts.
                timer2.Enabled = true;
                label1.Text = "Initialization...";
                Console.WriteLine("@@@@@UpdateProgressForm_Load() - 3");
            }
            else
            {
                // No success message follows, so timer1 shows the Close button and disconnects the
                // host after three ticks.
                timer1.Enabled = true;
                label1.Text = "更新失敗（版本錯誤）,請退出SD卡...";
                Console.WriteLine("@@@@@UpdateProgressForm_Load() - 5");
            }
            



        }

        /// <summary>
        /// Closing also detaches the progress handler through UpdateProgressForm_Closing.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void label1_ParentChanged(object sender, EventArgs e)
        {

        }

    }
}
