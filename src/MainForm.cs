using System;
using System.IO;
using System.Windows.Forms;
using ISP;

namespace FwUpdate
{
    public class MainForm : System.Windows.Forms.Form
    {
        #region 自動產生的程式碼
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(306, 110);
            this.Name = "MainForm";
            this.Text = "MainForm";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.ResumeLayout(false);
        }

        #endregion

        public MainForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Opens the CAPTP port and shows the update window for the first .hex image in the
        /// Firmware folder; when that window closes, this form closes and Main returns.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            CAPTP.Init();
            string hexFile = Directory.GetFiles(SystemConfig.SearchPath, "*.hex")[0];
            UpdateProgressForm form = new UpdateProgressForm(new ISPHost(), new HexFile(hexFile));
            form.ShowDialog();
            Close();
        }
    }
}
