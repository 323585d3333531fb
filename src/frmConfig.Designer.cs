using System.Security.Permissions;
using System.Security.Cryptography;

namespace zConfig
{
    public partial class frmConfig 
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        private System.Windows.Forms.BindingSource bindingSourceLog;
        private System.Windows.Forms.BindingSource bindingSourceMon;

        private NetWake Net;

        private System.Windows.Forms.ToolStripStatusLabel ts_status;
        private System.Windows.Forms.DataGridView dataGridViewMon;
        private System.Windows.Forms.DataGridView dataGridViewLog;
        private System.Windows.Forms.AGauge aGauge2;
        private System.Windows.Forms.TrackBar trackBar1;

        public TGSetup GSetup;
        private uint pozmon;
        private evnt_t eventData;
        #endregion
    }
}
