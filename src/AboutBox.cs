/*
 * Builds a fixed-size dialog whose two labels show the product name and version of the executing
 * assembly; the constructor has to create the controls before it fills in their text.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace zConfig
{
    /// <summary>
    /// "О программе": product name and version of the running assembly.
    /// </summary>
    public class AboutBox : Form
    {
        private Label lblProduct;
        private Label lblVersion;
        private Button btnOk;

        public AboutBox()
        {
            InitializeComponent();
            Assembly asm = Assembly.GetExecutingAssembly();
            var prod = (AssemblyProductAttribute)Attribute.GetCustomAttribute(asm, typeof(AssemblyProductAttribute));
            // Without an AssemblyProduct attribute, the assembly's simple name is shown instead.
            lblProduct.Text = prod != null ? prod.Product : asm.GetName().Name;
            lblVersion.Text = "Версия " + asm.GetName().Version;
        }

        private void InitializeComponent()
        {
            this.lblProduct = new Label();
            this.lblVersion = new Label();
            this.btnOk = new Button();
            this.SuspendLayout();
            this.lblProduct.AutoSize = true;
            this.lblProduct.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Bold);
            this.lblProduct.Location = new Point(16, 16);
            this.lblProduct.Name = "lblProduct";
            this.lblVersion.AutoSize = true;
            this.lblVersion.Location = new Point(16, 44);
            this.lblVersion.Name = "lblVersion";
            this.btnOk.DialogResult = DialogResult.OK;
            this.btnOk.Location = new Point(192, 76);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(80, 23);
            this.btnOk.Text = "OK";
            this.AcceptButton = this.btnOk;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.btnOk;
            this.ClientSize = new Size(288, 112);
            this.Controls.Add(this.lblProduct);
            this.Controls.Add(this.lblVersion);
            this.Controls.Add(this.btnOk);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AboutBox";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "О программе";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
