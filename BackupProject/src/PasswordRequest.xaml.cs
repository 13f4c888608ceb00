/*
 * A password prompt: OK or Enter stores the box's content in Password and closes; Cancel closes
 * with Password still empty.
 */
using System.Windows;
using System.Windows.Input;
using MahApps.Metro.Controls;

namespace BackupProject
{
    /// <summary>
    /// Interaction logic for PasswordRequest.xaml
    /// </summary>
    public partial class PasswordRequest
    {
        /// <summary>
        /// Read by the caller after the window closes.
        /// </summary>
        public string Password;

        public PasswordRequest()
        {
            InitializeComponent();

            Password = "";
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Password = PasswordBox.Password;
            Close();
        }
        
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Enter reuses the OK handler, which ignores its arguments, so passing null is enough.
        /// </summary>
        private void TextBox_KeyEnterUpdate(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                OkButton_Click(null, null);
            }
        }
    }
}
