/*
 * A borderless, topmost WinForms window centred on the screen that shows a single caption label.
 * The constructor builds the controls and then replaces the designer text with the caller's
 * caption. The Load handler then centres the label horizontally.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace CoreLibrary.LicenseModules
{
    public class WaitForm : Form
    {
        private Label lblText;
        private IContainer components = null;

        public WaitForm(string caption = "Please wait...")
        {
            InitializeComponent();
            this.lblText.Text = caption;
        }

        /// <summary>
        /// Runs on Load, after the constructor has set the caption, so the auto-sized label width
        /// already fits the new text. For example, a form width of 282 and a label width of 91 give
        /// x = (282 - 91) / 2 = 95, using integer division.
        /// </summary>
        private void WaitFormLoad(object sender, System.EventArgs e)
        {
            var x = (this.Width - this.lblText.Size.Width) / 2;
            this.lblText.Location = new System.Drawing.Point(x, this.lblText.Location.Y);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.components != null)
                {
                    this.components.Dispose();
                }
            }
            
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lblText = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lblText
            // 
            this.lblText.AutoSize = true;
            this.lblText.Location = new System.Drawing.Point(82, 22);
            this.lblText.Name = "lblText";
            this.lblText.Size = new System.Drawing.Size(91, 17);
            this.lblText.TabIndex = 0;
            this.lblText.Text = "Please wait...";
            // 
            // WaitForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(282, 64);
            this.ControlBox = false;
            this.Controls.Add(this.lblText);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "WaitForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "LicWaitForm";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.WaitFormLoad);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
