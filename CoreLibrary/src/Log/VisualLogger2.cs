/*
 * WPF counterpart of VisualLogger: it writes each message to the Logger file first and then
 * appends a coloured paragraph to RichBox through its Dispatcher. The on-screen part runs only
 * when Window is initialized and RichBox is set; the file part depends only on fileLog. Colours
 * are chosen by name and parsed with ColorConverter.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace CoreLibrary.Log
{
    public static class VisualLogger2
    {
        public static RichTextBox RichBox;
        public static Window Window;

        public static void LogInfo(string msg, bool fileLog = true)
        {
            LogMsg(msg, LogLevel.Info, fileLog);
        }

        public static void LogError(string msg, bool fileLog = true)
        {
            LogMsg(msg, LogLevel.Error, fileLog);
        }

        public static void LogWarn(string msg, bool fileLog = true)
        {
            LogMsg(msg, LogLevel.Warning, fileLog);
        }

        public static void LogException(Exception ex, string source = "", LogLevel level = LogLevel.Error, bool fileLog = true)
        {
            var exceptMessage = Logger.TransformException(ex, source);

            LogMsg(exceptMessage, level, fileLog);
        }

        /// <summary>
        /// Unlike LogException, this logs ex.ToString(), which includes the exception type and
        /// stack trace, and always writes to the file.
        /// </summary>
        public static void LogException2(Exception ex)
        {
            var exceptMessage = ex.ToString();
            LogMsg(exceptMessage, LogLevel.Error, true);
        }

        public static void LogMsg(string msg, LogLevel level, bool fileLog = true)
        {
            if (fileLog)
            {
                Logger.LogMsg(msg);
            }

            // Colour names must be ones ColorConverter can parse. Normal keeps Black, as in
            // VisualLogger.
            string color = "Black";
            if (level == LogLevel.Info)
            {
                color = "Blue";
            }
            else if (level == LogLevel.Warning)
            {
                color = "DarkGoldenrod";
            }
            else if (level == LogLevel.Error)
            {
                color = "Red";
            }

            if (Window != null && Window.IsInitialized && RichBox != null)
            {
                // Invoke runs synchronously at Render priority, so callers on other threads block
                // until the text has been inserted.
                RichBox.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, (Action)delegate
                {
                    var textRange = new TextRange(RichBox.Document.ContentStart, RichBox.Document.ContentEnd);
                    string txt = textRange.Text;
                    string more = "";
                    // The limit counts characters of the whole document, not lines. Past 8000 the
                    // blocks are cleared and one extra newline is added after the new message.
                    if (txt.Length > 8000)
                    {
                        RichBox.Document.Blocks.Clear();
                        more = Environment.NewLine;
                    }

                    msg = msg + Environment.NewLine + more;

                    //append text
                    System.Windows.Documents.TextPointer caretPos = RichBox.Document.ContentEnd;
                    // An empty range at ContentEnd receives the text, so ApplyPropertyValue
                    // colours only the new message and leaves earlier lines unchanged.
                    TextRange appended = new TextRange(caretPos, caretPos);
                    appended.Text = msg;

                    SolidColorBrush brush = new SolidColorBrush();
                    brush.Color = (Color) ColorConverter.ConvertFromString(color);
                    appended.ApplyPropertyValue(System.Windows.Documents.TextElement.ForegroundProperty, brush);

                    RichBox.ScrollToEnd();
                });
            }
        }
    }
}
