/*
 * Shows a modal dialog listing file paths with a size or a file count, in one of three modes
 * chosen at construction. Locked-files mode shows a red heading and a count. Preview mode shows an
 * Ok button. Otherwise the dialog is a confirmation step whose Next button records acceptance in
 * RestoreDate. The caller fills the dialog through SetData and reads RestoreDate after the window
 * closes.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using MahApps.Metro.Controls;
namespace BackupProject
{
    public partial class FileList
    {
        private readonly bool _preview;
        private readonly bool _lockedFilesShow;
        /// <summary>
        /// Stays false unless Next is pressed in non-preview mode; closing the window any other way
        /// leaves it false.
        /// </summary>
        public bool RestoreDate;

        public FileList(bool backup, bool preview, bool lockedFiles)
        {
            InitializeComponent();
            _lockedFilesShow = lockedFiles;
            _preview = preview;
            RestoreDate = false;
            // In locked-files mode the backup flag is unused, and SetData puts a file count in the
            // size label instead of a size.
            if (!_lockedFilesShow)
            {
                OperationBlock.Foreground = new SolidColorBrush(Colors.Black);
                if (!preview)
                {
                    OkButton.Margin = new Thickness(10, 0, 10, 0);
                    OkButton.Content = "Next";
                    ShowCancel.Width = new GridLength(1, GridUnitType.Star);
                }
                else
                {
                    OkButton.Content = "Ok";
                }
                KindOfWorkLabel.Content = backup ? "Backup"
                                                               : "Restore";
                KindOfWorkLabel.Content = KindOfWorkLabel.Content + " size:";
            }
            else
            {
                KindOfWorkLabel.Content = "Number Of Files: ";
                OperationBlock.Foreground = new SolidColorBrush(Colors.Red);
                OperationBlock.Text = "Locked Files";
            }
        }

        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_preview)
            {
                RestoreDate = true;
                Close();
            }
            else
            {
                Close();
            }
        }

        public void SetData(long dataLength, List<string> namesToBackup)
        {
            string dimension;
            double length;
            // Picks the largest unit whose whole-number quotient is above zero, then rounds to two
            // decimals. For example, 5,368,709,120 bytes gives 5 Gb and 1,536 bytes gives 1.5 kb.
            if (dataLength / (1024L * 1024L * 1024L) > 0)
            {
                length = System.Math.Round(dataLength / (1024.0 * 1024.0 * 1024.0), 2);
                dimension = " Gb";
            }
            else if (dataLength / (1024L * 1024L) > 0)
            {
                length = System.Math.Round(dataLength / (1024.0 * 1024.0), 2);
                dimension = " Mb";
            }
            else if (dataLength / 1024L > 0)
            {
                length = System.Math.Round(dataLength / 1024.0, 2);
                dimension = " kb";
            }
            else
            {
                length = System.Math.Round((double)dataLength, 2);
                dimension = " b";
            }

            // Invariant culture keeps '.' as the decimal separator whatever the user's locale.
            if (!_lockedFilesShow)
                SizeLabel.Content = length.ToString(CultureInfo.InvariantCulture) + dimension;
            else
                SizeLabel.Content = namesToBackup.Count.ToString();
            // Clearing first makes repeated SetData calls replace the list instead of appending to
            // it.
            FilesBox.Document.Blocks.Clear();
            var paragraph = new Paragraph();
            double maxPath = 0;
            int pathTooLongCount = 0;
            foreach (var path in namesToBackup)
            {
                if(maxPath < path.Length)
                    maxPath = path.Length;

                paragraph.Inlines.Add(new Run(path));
                paragraph.Inlines.Add("\r\n");

                pathTooLongCount++;
                // At most 1000 paths are listed. With 1,500 names, the first 1000 appear, followed
                // by '...' and 'And more 500 files'. The Count check keeps a list of exactly 1000
                // names from getting that trailer.
                if (pathTooLongCount == 1000 && namesToBackup.Count > 1000)
                {
                    paragraph.Inlines.Add(new Run("..."));
                    paragraph.Inlines.Add("\r\n");
                    paragraph.Inlines.Add(new Run("And more " + (namesToBackup.Count - 1000) + " files"));
                    break;
                }
                    
            }
            FilesBox.Document.Blocks.Add(paragraph);
            // The page widens only past 29 characters, at 8.7 units per character of the longest
            // listed path, so a 40-character path gives 348.
            if (maxPath > 29)
                FilesBox.Document.PageWidth = maxPath * 8.7;
        }
    }
}
