/*
 * Provides console and file logging through static state shared by the whole program. Console
 * messages may embed color tags such as <red> or <green>. Write switches the console color at each
 * tag, and RemoveFormat strips the tags for files. Most file writes are queued as delegates on two
 * concurrent queues. Two background tasks launched by Start run those delegates in order. Start
 * must run after the log file names are set. Stop drains both queues, ends the workers, and only
 * then closes every writer. The HTML error report and WriteLineAsync's non-verbose output files
 * are written on the caller's thread, not through a queue.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LogConsole;
using System.Collections.Concurrent;

namespace SqlScripter.BusinessLogic
{
    public static class Logger
    {
        static Logger()
        {
            // These are the tag names Write and RemoveFormat recognise. The <blue> tag shows as
            // dark gray, and <normal> returns to the default gray.
            colors = new Dictionary<string, ConsoleColor>()
                {
                    {"red", ConsoleColor.Red},
                    {"blue", ConsoleColor.DarkGray},
                    {"green", ConsoleColor.Green},
                    {"yellow", ConsoleColor.Yellow},
                    {"normal", ConsoleColor.Gray},
                };
        }

        static TextWriter VerboseFileLog { get; set; }

        static TextWriter FileLog { get; set; }

        static TextWriter ErrorLog { get; set; }

        static StreamWriter LogFileStreamWriter { get; set; }

        public static string VerboseFileLogFileName { get; set; }

        public static string FileLogFileName { get; set; }

        public static string ErrorLogFileName { get; set; }

        #region Init
        static readonly Dictionary<string, ConsoleColor> colors;

        static string logFilename;

        /// <summary>
        /// Holds the timestamped writes to the main and verbose logs. Each item is awaited to
        /// completion before the next one starts.
        /// </summary>
        static readonly ConcurrentQueue<Func<Task>> LogAsyncQueue = new ConcurrentQueue<Func<Task>>();

        /// <summary>
        /// Holds the per-script SQL log writes. It has one consumer, so logFilename and
        /// LogFileStreamWriter are used only from that task.
        /// </summary>
        static readonly ConcurrentQueue<Action> LogSingleFileQueue = new ConcurrentQueue<Action>();

        static Task LogAsyncQueueConsumer;

        /// <summary>
        /// The worker polls this flag. Once it is false, the worker exits the next time it finds
        /// the queue empty.
        /// </summary>
        static bool LogAsyncQueueConsumerRunning = false;

        static Task LogSingleFileQueueConsumer;

        static bool LogSingleFileQueueConsumerRunning = false;
        #endregion

        #region Console logging
        /// <summary>
        /// With no args the message is used as is, so braces in it are not parsed. With args, a bad
        /// format string throws FormatException.
        /// </summary>
        public static void InformationAsync(string message = "", params object[] args)
        {
            string realMessage;
            if (args.Length == 0)
            {
                realMessage = message;
            }
            else
            {
                realMessage = string.Format(message, args);
            }
            WriteLine(ConsoleColor.Gray, realMessage);
            // The console gets the text with its color tags. The main file log gets a queued,
            // tag-free copy.
            InternalVerboseInformation(realMessage);
        }

        public static void ResultAsync(string message)
        {
            ResultAsync(ConsoleColor.Gray, message);
        }

        static void ResultAsync(ConsoleColor color, string message)
        {
            // The leading space indents results under the line that announced them.
            var msg = " " + message;
            WriteLine(color, msg);
            InternalVerboseInformation(msg);
        }

        public static void PartialInformationAsync(string message = "", params object[] args)
        {
            string realMessage;
            if (args.Length == 0)
            {
                realMessage = message;
            }
            else
            {
                realMessage = string.Format(message, args);
            }
            // No newline is written, so the next console output continues this line. The file log
            // still records it as a line of its own.
            Write(ConsoleColor.Gray, realMessage, false);
            InternalVerboseInformation(realMessage);
        }

        public static void WarningAsync(string message, params object[] args)
        {
            string realMessage;
            if (args.Length == 0)
            {
                realMessage = message;
            }
            else
            {
                realMessage = string.Format(message, args);
            }
            // Warnings and errors go only to the console and the main file log, never to the
            // verbose log.
            ResultAsync(ConsoleColor.DarkYellow, realMessage);
        }

        public static void ErrorAsync(string message, params object[] args)
        {
            string realMessage;
            if (args.Length == 0)
            {
                realMessage = message;
            }
            else
            {
                realMessage = string.Format(message, args);
            }
            ResultAsync(ConsoleColor.Red, realMessage);
        }

        public static void HtmlErrorDetailAsync(string dbname, string objectName, string objectType, string errorMessage, string sql)
        {
            if (ErrorLog == null)
            {
                // The report is created on the first error only, overwriting any earlier file. The
                // synchronized wrapper serializes writes made from several threads.
                // ErrorLogFileName must be set by then.
                ErrorLog = TextWriter.Synchronized(new StreamWriter(ErrorLogFileName, false, Encoding.UTF8, 65536));

                ErrorLog.WriteLine("<html><head><title>" + UiStrings.Errors + "</title></head><body>");
                ErrorLog.WriteLine("<table border=1><tr><th>" + UiStrings.Database + "</th><th>" + UiStrings.ObjectType + "</th><th>" + UiStrings.ObjectName + "</th><th>" + UiStrings.Error + "</th></tr>");
            }

            objectType = System.Web.HttpUtility.HtmlEncode(objectType);
            // An empty cell gets a non-breaking space so the table still draws its border.
            if (objectType.Length == 0) { objectType = "&nbsp;"; }
            var htmlDb = System.Web.HttpUtility.HtmlEncode(dbname);
            var htmlObjectType = objectType;
            // Line breaks in the object name become <br/> so they show in the HTML cell.
            var htmlObjectName = System.Web.HttpUtility.HtmlEncode(objectName).Replace("\n", "<br/>");
            var htmlErrorMessage = System.Web.HttpUtility.HtmlEncode(errorMessage);
            var line = "<tr><td>" + htmlDb + "</td><td>" + htmlObjectType + "</td><td>" + htmlObjectName + "</td><td>" + htmlErrorMessage + "</td></tr>";
            ErrorLog.WriteLine(line);
        }

        public static void ExtraInfoAsync(string message, params object[] args)
        {
            string realMessage;
            if (args.Length == 0)
            {
                realMessage = message;
            }
            else
            {
                realMessage = string.Format(message, args);
            }
            WriteLine(ConsoleColor.Red, realMessage);
            InternalVerboseInformation(realMessage);
        }

        static void WriteLine(ConsoleColor color, string message)
        {
            Write(color, message, true);
        }


        /// <summary>
        /// Worked example: "a&lt;red&gt;b" in gray writes "a", switches to red, and sets lastPos to
        /// 1+3+2=6, where 2 counts the angle brackets. It then writes "b" and resets to gray
        /// because the last color was red.
        /// </summary>
        static void Write(ConsoleColor color, string message, bool newLine)
        {
            int lastPos = 0;
            // Gray is the console default, so it is not set here. The color variable tracks the
            // last tag, which decides whether gray must be restored at the end.
            if (color != ConsoleColor.Gray)
            {
                FastConsole.ForegroundColor = color;
            }
            while (true)
            {
                int pos = MinIndexOf(message, lastPos, colors, out var colorString);
                if (pos == -1)
                {
                    break;
                }
                if (pos - lastPos > 0)
                {
                    Write(message.Substring(lastPos, pos - lastPos));
                }
                color = colors[colorString];
                FastConsole.ForegroundColor = color;
                lastPos = pos + colorString.Length + 2;
            }
            if (message.Length > lastPos)
            {
                FastConsole.Write(message.Substring(lastPos));
            }
            if (color != ConsoleColor.Gray)
            {
                FastConsole.ForegroundColor = ConsoleColor.Gray;
            }
            if (newLine)
            {
                FastConsole.WriteLine("");
            }
        }

        static void Write(string message)
        {
            FastConsole.Write(message);
        }

        static int MinIndexOf(string message, int pos, Dictionary<string, ConsoleColor> colors, out string color)
        {
            color = null;
            // A pos equal to the length is allowed, because IndexOf accepts a start at the end of
            // the string.
            if (message.Length < pos)
            {
                return -1;
            }
            // int.MaxValue marks "nothing found". The tag found earliest among all names wins.
            int resultPos = int.MaxValue;
            foreach (string c in colors.Keys)
            {
                int curPos = message.IndexOf("<" + c + ">", pos);
                if (curPos != -1 && curPos < resultPos)
                {
                    color = c;
                    resultPos = curPos;
                }
            }
            if (resultPos == int.MaxValue)
            {
                return -1;
            }
            else
            {
                return resultPos;
            }
        }

        /// <summary>
        /// This scans like Write but keeps only the text. For example,
        /// "x&lt;green&gt;ok&lt;normal&gt;" becomes "xok". Unknown tags such as &lt;b&gt; and
        /// closing forms such as &lt;/red&gt; are left as they are.
        /// </summary>
        public static string RemoveFormat(string message)
        {
            var res = new StringBuilder();
            int pos = 0;
            while (true)
            {
                int foundPos = MinIndexOf(message, pos, colors, out var color);
                if (foundPos == -1)
                {
                    break;
                }
                res.Append(message.Substring(pos, foundPos - pos));
                pos = foundPos + color.Length + 2;
            }
            if (message.Length > pos)
            {
                res.Append(message.Substring(pos));
            }
            return res.ToString();
        }
        #endregion

        #region FileLogging
        public static void VerboseInformationAsync(string msg)
        {
            InternalVerboseInformation(msg, true);
        }

        static void InternalVerboseInformation(string msg, bool isVerbose = false)
        {
            LogAsyncQueue.Enqueue(async () =>
            {
                // The writer is read when the delegate runs, not when it is queued. A write that
                // runs while that writer is null is dropped.
                var f = isVerbose ? VerboseFileLog : FileLog;
                if (f == null) { return; }
                // A message that is exactly "." is never written to a file.
                if (msg == ".") { return; }
                var msg2 = RemoveFormat(msg);
                // The timestamp is taken when the write runs, which can lag the call.
                var now = DateTime.Now;
                await f.WriteLineAsync(string.Format("{0:00}:{1:00}:{2:00} - {3}", now.Hour, now.Minute, now.Second, msg2));
            });
        }

        static string currentOutputFile = null;
        static StreamWriter currentOutputFileStreamWriter = null;

        public static void LogFileAsync(string filename, string sectionName, string sql)
        {
            LogSingleFileQueue.Enqueue(() =>
            {
                // This line goes through the other queue, so its order relative to the SQL entry
                // is not fixed.
                InternalVerboseInformation(filename + " --> " + sectionName, true);
                // The path is relative to the current directory, and the Logs\<Config.Name> folder
                // must already exist. Otherwise the StreamWriter throws, and the worker reports
                // the error and goes on.
                string fullFilename = "Logs\\" + ConfigReader.Config.Name + "\\";
                // Slashes in the name become underscores, so the file always sits directly in that
                // folder.
                fullFilename += filename.Replace("\\", "_").Replace("/", "_");

                // The writer is reopened only when the target file changes, in append mode.
                // Consecutive entries for one file share it.
                if (logFilename == null || fullFilename != logFilename)
                {
                    if (LogFileStreamWriter != null)
                    {
                        LogFileStreamWriter.Close();
                        LogFileStreamWriter.Dispose();
                        LogFileStreamWriter = null;
                    }
                    LogFileStreamWriter = new StreamWriter(fullFilename, true, Encoding.UTF8);
                    logFilename = fullFilename;
                }
                LogFileStreamWriter.WriteLine("--" + RemoveFormat(sectionName) + Environment.NewLine);
                LogFileStreamWriter.WriteLine(sql);
                LogFileStreamWriter.WriteLine(Environment.NewLine + "GO");
            });
        }

        public static void WriteLineAsync(string outputFile, string msg)
        {
            // Verbose output goes through the queue, and VerboseFileLog must be open when that
            // write runs. Any other file is written at once on the caller's thread.
            if (outputFile == VerboseFileLogFileName)
            {
                LogAsyncQueue.Enqueue(async () =>
                {
                    await VerboseFileLog.WriteLineAsync(msg);
                });
            }
            else
            {
                // One cached writer serves the most recent file. Switching to another file closes
                // the previous one first.
                if (currentOutputFile != outputFile)
                {
                    EndWriteLineAsync();

                    currentOutputFile = outputFile;
                    currentOutputFileStreamWriter = new StreamWriter(outputFile, true, Encoding.UTF8);
                }

                currentOutputFileStreamWriter.WriteLine(msg);
            }
        }

        /// <summary>
        /// Closing flushes the buffered lines of the last output file. Stop does the same if this
        /// was not called.
        /// </summary>
        public static void EndWriteLineAsync()
        {
            if (currentOutputFileStreamWriter != null)
            {
                currentOutputFileStreamWriter.Close();
                currentOutputFileStreamWriter.Dispose();
                currentOutputFileStreamWriter = null;
                currentOutputFile = null;
            }
        }

        public static void Start()
        {
            // Both logs open in append mode with a 4 KB buffer. The file names must be set before
            // Start is called.
            FileLog = new StreamWriter(FileLogFileName, true, Encoding.UTF8, 4096);
            VerboseFileLog = new StreamWriter(VerboseFileLogFileName, true, Encoding.UTF8, 4096);
            LogAsyncQueueConsumerRunning = true;
            LogAsyncQueueConsumer = Task.Factory.StartNew(LogAsyncQueueWorkerAsync);
            LogSingleFileQueueConsumerRunning = true;
            LogSingleFileQueueConsumer = Task.Factory.StartNew(LogSingleFileQueueWorkerAsync);
        }

        static void LogAsyncQueueWorkerAsync()
        {
            while (true)
            {
                if (LogAsyncQueue.TryDequeue(out var actionFunc))
                {
                    // Wait blocks the worker, so writes never overlap and keep the queue's order.
                    actionFunc().Wait();
                }
                else
                {
                    if (!LogAsyncQueueConsumerRunning)
                    {
                        break;
                    }
                    else
                    {
                        // An empty queue is polled every 100 ms until the running flag is cleared.
                        Thread.Sleep(100);
                    }
                }
            }
        }

        static void LogSingleFileQueueWorkerAsync()
        {
            while (true)
            {
                if (LogSingleFileQueue.TryDequeue(out var actionFunc))
                {
                    // A script log that cannot be written is reported, and the queue goes on.
                    try
                    {
                        actionFunc();
                    }
                    catch (Exception ex)
                    {
                        ErrorAsync(ex.Message);
                    }
                }
                else
                {
                    if (!LogSingleFileQueueConsumerRunning)
                    {
                        break;
                    }
                    else
                    {
                        Thread.Sleep(100);
                    }
                }
            }
        }

        public static void Stop()
        {
            // While items remain, this waits in 5-second slices and prints the pending count. The
            // workers cannot finish while their flags are true, so each WaitAll simply times out.
            int pending = LogAsyncQueue.Count + LogSingleFileQueue.Count;
            var t = new[] { LogAsyncQueueConsumer , LogSingleFileQueueConsumer };
            while (pending > 0)
            {
                Task.WaitAll(t, 5000);
                pending = LogAsyncQueue.Count + LogSingleFileQueue.Count;
                if (pending == 0)
                {
                    break;
                }
                FastConsole.WriteLine("Writing files: " + pending.ToString("n0") + " pending operations");
            }
            // A worker exits only on an empty queue, so items enqueued around this point are still
            // written.
            LogAsyncQueueConsumerRunning = false;
            LogSingleFileQueueConsumerRunning = false;
            Task.WaitAll(t);

            // Writers are closed only after the consumers end, so a write still in hand does not
            // hit a closed writer.
            if (ErrorLog != null)
            {
                // This closes the table and page opened when the report was created.
                ErrorLog.WriteLine("</table></body></html>");
                ErrorLog.Close();
                ErrorLog.Dispose();
                ErrorLog = null;
            }
            if (VerboseFileLog != null)
            {
                VerboseFileLog.Close();
                VerboseFileLog.Dispose();
                VerboseFileLog = null;
            }
            if (FileLog != null)
            {
                FileLog.Close();
                FileLog.Dispose();
                FileLog = null;
            }
            if (LogFileStreamWriter != null)
            {
                LogFileStreamWriter.Close();
                LogFileStreamWriter.Dispose();
                LogFileStreamWriter = null;
            }
            if (currentOutputFileStreamWriter != null)
            {
                currentOutputFileStreamWriter.Close();
                currentOutputFileStreamWriter.Dispose();
                currentOutputFileStreamWriter = null;
            }
        }
        #endregion
    }
}
