// Stand-in for MahApps.Metro (not served by NuGet here): a plain Window under the MahApps names,
// and its message dialog as a plain message box. Only the members BackupProject uses.
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }
}

namespace MahApps.Metro.Controls.Dialogs
{
    public static class DialogManager
    {
        public static Task ShowMessageAsync(this MetroWindow window, string title, string message)
        {
            MessageBox.Show(window, message, title);
            return Task.FromResult(0);
        }
    }
}
