/*
 * Asks for the account code in a small modal dialog. It returns true only when the dialog closes
 * with OK, which Enter also triggers through AcceptButton. Whatever was typed is passed out either
 * way.
 */
using System.Windows.Forms;

namespace CoreLibrary.LicenseModules
{
    public class GetInfoFormImpl : IGetInfoForm
    {
        public bool GetInfo(out string accountCode)
        {
            using (var form = new Form { Text = "Account code", ClientSize = new System.Drawing.Size(280, 70), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen })
            {
                var codeBox = new TextBox { Left = 10, Top = 10, Width = 260 };
                var okButton = new Button { Text = "OK", Left = 195, Top = 38, DialogResult = DialogResult.OK };
                form.Controls.Add(codeBox);
                form.Controls.Add(okButton);
                form.AcceptButton = okButton;
                var isOk = form.ShowDialog() == DialogResult.OK;
                accountCode = codeBox.Text;
                return isOk;
            }
        }
    }
}
