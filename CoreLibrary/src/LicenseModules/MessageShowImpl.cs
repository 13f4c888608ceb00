/*
 * Shows the message in a standard message box under the given title.
 */
using System.Windows.Forms;

namespace CoreLibrary.LicenseModules
{
    public class MessageShowImpl : IMessageShow
    {
        public void ShowMessage(string title, string message)
        {
            MessageBox.Show(message, title);
        }
    }
}
