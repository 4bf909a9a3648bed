/*
 * Writes timestamped lines to one UTF-8 log file shared by the whole process, and times named
 * actions between a start call and a result call. StartLogger must run first: until it opens the
 * writer, and again after StopLogger, every write is silently dropped. Public entry points take
 * syncLock so that concurrent callers do not interleave lines. The list of in-progress actions
 * lets StopLogger report anything never finished, and buffered output is only sure to reach disk
 * once StopLogger flushes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace SqlScripter.BusinessLogic
{
    public static class FileLogger
    {
        #region Members

        /// <summary>
        /// Column width that action messages are padded to, so the results line up after the colon.
        /// </summary>
        private const int len = 60;
        private static object syncLock = new object();
        /// <summary>
        /// Holds actions that have started but have no result yet; an entry leaves only through a
        /// LogActionResult overload.
        /// </summary>
        private static List<LoggerActivityState> activeTasks = new List<LoggerActivityState>();
        private static StreamWriter sw;

        public class LoggerActivityState
        {
            public string Message;
            public Stopwatch Stopwatch = new Stopwatch();

            public LoggerActivityState(string message)
            {
                Message = message;
            }
        }

        #endregion Members

        #region Methods

        public static void StartLogger(string path)
        {
            var di = new DirectoryInfo(path);
            if (!di.Exists)
            {
                di.Create();
            }

            // The file name joins the entry assembly name with the start time, so a start at 14:05
            // ends in "-1405.log". Append is false, so a second start within the same minute
            // overwrites that file.
            sw = new StreamWriter(Path.Combine(path, Assembly.GetEntryAssembly().GetName().Name + "-" + DateTime.Now.ToString("yyMMdd-HHmm", CultureInfo.InvariantCulture) + ".log"), false, Encoding.UTF8);
            // With AutoFlush off, lines reach the file only when the buffer fills or StopLogger
            // flushes.
            sw.AutoFlush = false;
        }

        public static void StopLogger()
        {
            // Each action still running gets a final line with its elapsed time and the result
            // "Unfinished".
            foreach (var ls in activeTasks)
            {
                LogLine(ls, "Unfinished");
            }

            sw.Flush();
            sw.Close();
            sw = null;
        }

        public static LoggerActivityState LogActionInProgress(string action)
        {
            lock (syncLock)
            {
                var state = new LoggerActivityState(action);
                activeTasks.Add(state);
                // The start line is written before the stopwatch starts, so the reported time
                // covers the work that follows this call.
                LogLine(action);
                state.Stopwatch.Start();
                return state;
            }
        }

        public static LoggerActivityState LogActionInProgress(string dbName, string action)
        {
            lock (syncLock)
            {
                var state = new LoggerActivityState(action);
                activeTasks.Add(state);
                LogLine(dbName + ": " + action);
                state.Stopwatch.Start();
                return state;
            }
        }

        public static void LogActionResult(LoggerActivityState state, string message)
        {
            lock (syncLock)
            {
                LogLine(state, message);
                activeTasks.Remove(state);
            }
        }

        public static void LogActionResult(LoggerActivityState state, bool result)
        {
            lock (syncLock)
            {
                LogLine(state, result);
                activeTasks.Remove(state);
            }
        }

        public static void LogActionResult(LoggerActivityState state, Exception ex)
        {
            lock (syncLock)
            {
                // The lock is re-entrant on the same thread, so the nested lock in LogException
                // does not deadlock. The action is reported as ERROR before the exception details.
                LogLine(state, false);
                LogException(state.Message, ex);
                activeTasks.Remove(state);
            }
        }

        public static void LogActionResult(LoggerActivityState state, int count)
        {
            lock (syncLock)
            {
                // The count gets group separators under the current culture and is padded to six
                // characters, e.g. 1234 becomes " 1,234" under en-US.
                LogLine(state, count.ToString("n0").PadLeft(6));
                activeTasks.Remove(state);
            }
        }
        public static void LogInfo(string text)
        {
            lock (syncLock)
            {
                LogLine(text);
            }
        }

        public static void LogFormatedInfo(string text, params object[] arg0)
        {
            lock (syncLock)
            {
                LogLine(string.Format(text, arg0));
            }
        }

        public static void LogException(string context, Exception ex)
        {
            lock (syncLock)
            {
                LogLine("Exception on: " + context);
                LogLine(ex.GetType().Name);
                LogLine(ex.ToString());
            }
        }

        private static void LogLine(LoggerActivityState state, bool result)
        {
            LogLine(state, result ? "OK" : "ERROR");
        }

        private static void LogLine(LoggerActivityState state, string result)
        {
            if (sw == null)
            {
                return;
            }

            // States from LogActionInProgress always have a running stopwatch and take this
            // branch. A state whose stopwatch was never started is logged as "Starting", with no
            // time.
            if (state.Stopwatch.IsRunning)
            {
                sw.WriteLine(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) +
                             " " + state.Message.PadRight(len) + ": " +
                             result + " (" + state.Stopwatch.ElapsedMilliseconds.ToString("n0") + " ms)");
            }
            else
            {
                sw.WriteLine(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) +
                             " " + state.Message.PadRight(len) + ": Starting");
            }
        }

        private static void LogLine(string action)
        {
            if (sw == null)
            {
                return;
            }

            sw.WriteLine(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) +
                         " " + action);
        }

        #endregion Methods
    }
}
