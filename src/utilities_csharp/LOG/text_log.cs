/*
 * Writes time-stamped, coloured log lines into a WPF RichTextBox from any thread. The LOG
 * overloads wrap each message in a log_queue_text_t entry and put it on a ConcurrentQueue. A
 * single low-priority background thread takes entries off in order and has printText format each
 * one on the control's dispatcher. When the queue is empty the thread sleeps, and LOG wakes it
 * with Interrupt when isSleepingLogThread says it is asleep. Copy2Clipboard and Save2File read the
 * control directly, so they belong on the UI thread, while LOG and Clear may be called from
 * anywhere.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows.Threading;
using System.Windows.Media;
using System.Drawing;
using System.Windows.Documents;
using Microsoft.Win32;
using System.IO;
using Color = System.Drawing.Color;

namespace utilities_csharp.LOG
{
    /// <summary>
    /// Construction settings; the constructor copies them once. maxlines can be changed later
    /// through Update_Maxlines.
    /// </summary>
    public class text_log_init_t
    {
        public Color DEFAULT_COLOR = System.Drawing.Color.Black;
        public Color TRANSMITTED_COLOR = System.Drawing.Color.SteelBlue;
        public Color RECEIVED_COLOR = System.Drawing.Color.Olive;
        public int maxlines = 150;

        public text_log_init_t()
        {

        }
    }
    public class text_log_t
    {
        delegate void delprinttext(log_queue_text_t entry);

        private delegate void delvoid();
        private Color DEFAULT_COLOR = System.Drawing.Color.Black;
        private Color TRANSMITTED_COLOR = System.Drawing.Color.SteelBlue;
        private Color RECEIVED_COLOR = System.Drawing.Color.Olive;
        /// <summary>
        /// Many threads enqueue and only LOGThread dequeues, so entries print in the order they
        /// were queued.
        /// </summary>
        private ConcurrentQueue<log_queue_text_t> log_queue_text = new ConcurrentQueue<log_queue_text_t>();
        private Thread LOGThread;
        private System.Windows.Controls.RichTextBox richTextBox;
        private int max_lines;
        /// <summary>
        /// Set by LOGThread just before it sleeps and cleared by whoever interrupts it.
        /// </summary>
        private bool isSleepingLogThread = false;
        /// <summary>
        /// Produces text such as "[14:03:07.125]".
        /// </summary>
        public readonly string FORMAT_TIME = "[HH:mm:ss.fff]";

        /// <summary>
        /// Starts the log thread straight away. printText blocks that thread in Dispatcher.Invoke
        /// until the control's UI thread runs each entry.
        /// </summary>
        public text_log_t(System.Windows.Controls.RichTextBox rtb, text_log_init_t text_log_init)
        {
            richTextBox = rtb;
            max_lines = text_log_init.maxlines;
            DEFAULT_COLOR = text_log_init.DEFAULT_COLOR;
            TRANSMITTED_COLOR = text_log_init.TRANSMITTED_COLOR;
            RECEIVED_COLOR = text_log_init.RECEIVED_COLOR;
            LOGThread = new Thread(new ThreadStart(LOGThreadFunction));
            LOGThread.Priority = ThreadPriority.Lowest;
            LOGThread.IsBackground = true;
            LOGThread.Start();
            //
            Thread.Sleep(100);
        }

        /// <summary>
        /// A non-empty selection is copied instead of the whole log.
        /// </summary>
        public void Copy2Clipboard()
        {
            // A document that was never written to still yields a bare line break, so a log of
            // white space alone counts as empty.
            string fulltext = new TextRange(richTextBox.Document.ContentStart, richTextBox.Document.ContentEnd).Text;
            if (!String.IsNullOrWhiteSpace(fulltext))
            {
                string seltext = richTextBox.Selection.Text;
                if (seltext != String.Empty)
                {
                    fulltext = seltext;
                }
                System.Windows.Clipboard.SetText(fulltext);
            }
        }

        /// <summary>
        /// Uses the same selection rule as Copy2Clipboard. The file is written only when the dialog
        /// returns OK, and File.WriteAllText replaces an existing file.
        /// </summary>
        public void Save2File()
        {
            string fulltext = new TextRange(richTextBox.Document.ContentStart, richTextBox.Document.ContentEnd).Text;
            if (!String.IsNullOrWhiteSpace(fulltext))
            {
                string seltext = richTextBox.Selection.Text;
                if (seltext != String.Empty)
                {
                    fulltext = seltext;
                }
                SaveFileDialog dlg = new SaveFileDialog();
                dlg.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
                dlg.FilterIndex = 1;
                dlg.RestoreDirectory = true;
                if (dlg.ShowDialog() == true)
                {
                    File.WriteAllText(dlg.FileName, fulltext);
                }
            }
        }

        /// <summary>
        /// printText keeps at most max_lines lines, dropping the oldest.
        /// </summary>
        public void Update_Maxlines(int maxlines)
        {
            max_lines = maxlines;
        }

        /// <summary>
        /// One queued line. A timeStamp of DateTime.MinValue means no stamp; printText then writes
        /// blank padding in its place.
        /// </summary>
        private class log_queue_text_t
        {
            public DateTime timeStamp;
            public Sent_t sent_received;
            public string text = string.Empty;
            public Color color = Color.Black;
        }

        ////
        #region Println
        private void LOGThreadFunction()
        {
            while (true)
            {
                try
                {
                    if (log_queue_text.TryDequeue(out log_queue_text_t entry))
                    {
                        printText(entry);
                    }
                    else
                    {
                        // The flag is set before sleeping so that LOG knows an Interrupt is needed
                        // to wake this thread; an entry queued before it was set raised no
                        // Interrupt, so the queue is looked at again first.
                        isSleepingLogThread = true;
                        if (log_queue_text.IsEmpty)
                        {
                            Thread.Sleep(Timeout.Infinite);
                        }
                        isSleepingLogThread = false;
                    }
                }
                catch (ThreadInterruptedException)
                {
                    // An Interrupt only ends the sleep; the loop then checks the queue again.
                    isSleepingLogThread = false;
                }
            }
        }
        ////

        public void LOG(string text)
        {
            // Shorthand for a stamped, plain entry in the default colour.
            LOG(text, true, DEFAULT_COLOR, Sent_t.LOGTEXT);
        }

        public void LOG(string text, Sent_t sent_received)
        {
            LOG(text, true, DEFAULT_COLOR, sent_received);
        }

        public void LOG(string text, Color c)
        {
            LOG(text, true, c, Sent_t.LOGTEXT);
        }

        public void LOG(string text, bool timeStamp)
        {
            LOG(text, timeStamp, DEFAULT_COLOR, Sent_t.LOGTEXT);
        }

        /// <summary>
        /// A timeStamp of false stores DateTime.MinValue, which printText renders as padding.
        /// </summary>
        public void LOG(string text, bool timeStamp, Color c, Sent_t sent_received)
        {
            log_queue_text_t new_queue = new log_queue_text_t();
            new_queue.color = c;
            new_queue.text = text;
            new_queue.sent_received = sent_received;
            if (timeStamp == true)
            {
                new_queue.timeStamp = DateTime.Now;
            }
            else
            {
                new_queue.timeStamp = DateTime.MinValue;
            }
            log_queue_text.Enqueue(new_queue);
            // When the thread is not flagged as sleeping it is still draining the queue and will
            // reach this entry without an Interrupt.
            if (isSleepingLogThread)
            {
                isSleepingLogThread = false;
                LOGThread.Interrupt();
            }
        }

        /// <summary>
        /// Entries queued here print as plain text (Sent_t.LOGTEXT) with the given time stamp.
        /// </summary>
        public void LOG(string text, DateTime timeStamp, Color c)
        {
            log_queue_text_t new_queue = new log_queue_text_t();
            new_queue.color = c;
            new_queue.text = text;
            new_queue.timeStamp = timeStamp;
            new_queue.sent_received = Sent_t.LOGTEXT;
            log_queue_text.Enqueue(new_queue);
            if (isSleepingLogThread)
            {
                isSleepingLogThread = false;
                LOGThread.Interrupt();
            }
        }

        /// <summary>
        /// Appends three runs at the end of the document on the UI thread. The first is the stamp
        /// in DEFAULT_COLOR, the second a direction marker, and the third the message in the
        /// entry's colour. Invoke blocks the log thread until this finishes.
        /// </summary>
        private void printText(log_queue_text_t entry)
        {
            richTextBox.Dispatcher.Invoke(() =>
            {
                string timeText = string.Empty;
                System.Windows.Media.SolidColorBrush brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(DEFAULT_COLOR.A, DEFAULT_COLOR.R, DEFAULT_COLOR.G, DEFAULT_COLOR.B));
                System.Windows.Media.SolidColorBrush newbrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(entry.color.A, entry.color.R, entry.color.G, entry.color.B));

                if (entry.timeStamp != DateTime.MinValue)
                {
                    timeText += entry.timeStamp.ToString(FORMAT_TIME);
                }
                else
                {
                    timeText += "                       ";
                }
                TextRange rangeOfText1 = new TextRange(richTextBox.Document.ContentEnd, richTextBox.Document.ContentEnd) { Text = timeText };
                rangeOfText1.ApplyPropertyValue(TextElement.ForegroundProperty, brush);

                timeText = string.Empty;
                TextRange rangeOfText2 = new TextRange(richTextBox.Document.ContentEnd, richTextBox.Document.ContentEnd);
                // TRANSMITTED gets " => " in TRANSMITTED_COLOR and RECEIVED gets " <= " in
                // RECEIVED_COLOR. Any other value gets six spaces and keeps the document's
                // foreground.
                switch (entry.sent_received)
                {
                    case Sent_t.TRANSMITTED:
                        timeText += " => ";
                        System.Windows.Media.SolidColorBrush newbrush_Tx = new SolidColorBrush(System.Windows.Media.Color.FromArgb(TRANSMITTED_COLOR.A, TRANSMITTED_COLOR.R, TRANSMITTED_COLOR.G, TRANSMITTED_COLOR.B));
                        rangeOfText2.Text = timeText;
                        rangeOfText2.ApplyPropertyValue(TextElement.ForegroundProperty, newbrush_Tx);
                        break;
                    case Sent_t.RECEIVED:
                        timeText += " <= ";
                        System.Windows.Media.SolidColorBrush newbrush_Rx = new SolidColorBrush(System.Windows.Media.Color.FromArgb(RECEIVED_COLOR.A, RECEIVED_COLOR.R, RECEIVED_COLOR.G, RECEIVED_COLOR.B));
                        rangeOfText2.Text = timeText;
                        rangeOfText2.ApplyPropertyValue(TextElement.ForegroundProperty, newbrush_Rx);
                        break;
                    case Sent_t.LOGTEXT:
                    default:
                        timeText += "      ";
                        rangeOfText2.Text = timeText;
                        break;
                }
                // Line breaks are removed so each entry stays on one line; for example, "OK\r\n"
                // prints as "OK".
                string incomingmessage = entry.text.Replace("\r", "").Replace("\n", "");
                TextRange rangeOfText3 = new TextRange(richTextBox.Document.ContentEnd, richTextBox.Document.ContentEnd) { Text = incomingmessage };
                rangeOfText3.ApplyPropertyValue(TextElement.ForegroundProperty, newbrush);

                richTextBox.AppendText(Environment.NewLine);
                // Each entry is one paragraph; the oldest are dropped beyond max_lines.
                while (richTextBox.Document.Blocks.Count > max_lines)
                {
                    // With max_lines 150, adding a 151st paragraph removes the first.
                    richTextBox.Document.Blocks.Remove(richTextBox.Document.Blocks.FirstBlock);
                }
                richTextBox.ScrollToEnd();
            });
        }

        /// <summary>
        /// Runs through Invoke, so any thread may call it. Entries still in the queue print after
        /// the clear.
        /// </summary>
        public void Clear()
        {
            richTextBox.Dispatcher.Invoke(() =>
            {
                TextRange rangeOfText1 = new TextRange(richTextBox.Document.ContentStart, richTextBox.Document.ContentEnd);
                rangeOfText1.Text = "";
            }
            );
        }
        #endregion
    }
}
