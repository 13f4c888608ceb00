/*
 * WinForms logger that writes coloured lines into a RichTextBox on InvokeForm's UI thread and can
 * also append them to the Logger file. Both static properties must be set before any text shows.
 * While InvokeForm is null, has no handle yet or is disposed, messages go only to the file.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CoreLibrary.Log
{
    public static class VisualLogger
    {
        public static Form InvokeForm { get; set; }
        public static RichTextBox RichBox { get; set; }

        public static void LogInfo(string msg, bool fileLog = true)
        {
            LogMsg(msg, LogLevel.Info, fileLog);
        }

        public static void LogError(string msg, bool fileLog = true)
        {
            LogMsg(msg, LogLevel.Error, fileLog);
        }

        public static void LogException(Exception ex, string source = "", bool fileLog = true)
        {
            var exceptMessage = Logger.TransformException(ex, source);
            LogMsg(exceptMessage, LogLevel.Error, fileLog);
        }

        /// <summary>
        /// Colours are Blue for Info, DarkGoldenrod for Warning and Red for Error; Normal stays
        /// Black. The box is updated before the file write.
        /// </summary>
        public static void LogMsg(string msg, LogLevel level, bool fileLog = true)
        {
            Color color = Color.Black;
            if (level == LogLevel.Info)
            {
                color = Color.Blue;
            }
            else if (level == LogLevel.Warning)
            {
                color = Color.DarkGoldenrod;
            }
            else if (level == LogLevel.Error)
            {
                color = Color.Red;
            }

            if (InvokeForm != null && InvokeForm.IsHandleCreated && !InvokeForm.IsDisposed)
            {
                // Invoke is synchronous, so a call from a worker thread waits until the UI thread
                // has appended the line.
                InvokeForm.Invoke((MethodInvoker)delegate
                                                     {
                    // Once the box holds 5000 or more lines it is emptied before the new line is
                    // added, which keeps its size bounded.
                    if (RichBox.Lines.Length >= 5000)
                    {
                        RichBox.Clear();
                    }

                    AppendText(RichBox, msg + Environment.NewLine, color);
                    RichBox.SelectionStart = RichBox.Text.Length;
                    RichBox.ScrollToCaret();
                    InvokeForm.Refresh();
                });
            }

            if (fileLog)
            {
                Logger.LogMsg(msg);
            }
        }

        /// <summary>
        /// Moves the caret to the end with an empty selection so the colour applies only to the
        /// appended text. It then restores ForeColor so later typing or appends are not tinted.
        /// </summary>
        public static void AppendText(RichTextBox box, string text, Color color)
        {
            box.SelectionStart = box.TextLength;
            box.SelectionLength = 0;

            box.SelectionColor = color;
            box.AppendText(text);
            box.SelectionColor = box.ForeColor;
        }
    }
}
