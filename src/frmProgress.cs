/*
 * Lays out a top-most, fixed-size window centred on the screen. Callers set lblStatus and prgMain
 * directly, and OpenWindow's single message pass gives the window its first paint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace zConfig
{
    /// <summary>
    /// Small modeless window with a caption and a progress bar for long device exchanges.
    /// </summary>
    public class frmProgress : Form
    {
        public Label lblStatus;
        public ProgressBar prgMain;

        public frmProgress()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.lblStatus = new Label();
            this.prgMain = new ProgressBar();
            this.SuspendLayout();
            this.lblStatus.AutoSize = true;
            this.lblStatus.Location = new Point(12, 12);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Text = "Подождите...";
            this.prgMain.Location = new Point(12, 36);
            this.prgMain.Name = "prgMain";
            this.prgMain.Size = new Size(296, 20);
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(320, 70);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.prgMain);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmProgress";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Выполняется";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>Shows the window without blocking the caller and lets it paint.</summary>
        public void OpenWindow()
        {
            Show();
            // Without this pass the window can stay unpainted while the UI thread is busy.
            Application.DoEvents();
        }
    }
}
