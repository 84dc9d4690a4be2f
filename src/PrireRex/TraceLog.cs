/*
 * Collects log messages in a queue that a background thread started by the static constructor
 * drains one at a time through LogNow. LogNow writes each message as one tab-separated line to
 * System.Diagnostics.Trace, keeps it in an in-memory history and raises OnAppStop for ErrorAppStop
 * entries. GetDat, Clear and the trimming step read or change that history under a lock on the
 * queue object. WriteLineNow skips the queue and logs on the caller's thread, so its entry can
 * land ahead of messages still waiting in the queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace PrireRex
{
    /// <summary>
    /// Receives the message text and the first data entry of an ErrorAppStop message.
    /// </summary>
    public delegate void LogAppStopHandler(string message, string stackTrace);

    public enum LogMessageType
    {
        Error = 0,
        ErrorPlugIn =1,
        ErrorAppStop = 2,
        SipTrace = 3,
        CallAmsip = 4,
        /// <summary>
        /// Implicit values continue from 4, so Info is 5, Debug 6 and Warning 7.
        /// </summary>
        Info,
        Debug,
        Warning
    }

    public enum ResultLogType
    {
        All=0,
        Info,
        Error,
        ErrorPlugIn,
        SipTrace
    }

    public struct MessageObj
    {
        /// <summary>
        /// Each entry gets a fresh identifier and a local-time stamp when it is constructed, not
        /// when the thread logs it.
        /// </summary>
        public Guid Id;
        public DateTime LogDate;
        public string Module;
        public string MethodeName;
        public string Message;
        public LogMessageType LogType;
        public Exception ExceptionObject;
        public string[] Datas;

        public MessageObj(LogMessageType logType, Exception exception, string message, string module, string methodeName,
            string[] datas)
        {
            Id = Guid.NewGuid();
            LogDate = DateTime.Now;
            LogType = logType;
            Module = module;
            MethodeName = methodeName;
            ExceptionObject = exception;
            Message = message;
            Datas = datas;
        }
    }
    public static class TraceLog
    {
        /// <summary>
        /// Once the history passes BUFFER_SIZE entries, the oldest BUFFER_CLEAN_SIZE entries are
        /// dropped in one step.
        /// </summary>
        const int BUFFER_SIZE = 1000;
        const int BUFFER_CLEAN_SIZE = 100;

        const string DBG_PREFIX = "ISPCOMM";

        private static Thread _logRunningThread;
        private static bool _endThread = false;

        private static List<MessageObj> _msgList = new List<MessageObj>();
        private static ConcurrentQueue<MessageObj> _traceQueue = new ConcurrentQueue<MessageObj>();
        public static event LogAppStopHandler OnAppStop;

        public static int DebugMode { get; set; }

        /// <summary>
        /// Starts the background drain thread as soon as the class is first used; as a background
        /// thread it does not keep the process alive.
        /// </summary>
        static TraceLog()
        {
            DebugMode = 6;
            _logRunningThread = new Thread(traceRun);
            _logRunningThread.Name = "Log_Polling";
            _logRunningThread.IsBackground = true;
            _logRunningThread.Start();
        }

        public static void Dispose()
        {
            // The drain loop checks this flag only after an iteration, so it can stop up to one
            // 500 ms sleep later.
            _endThread = true;
            lock (_traceQueue)
                _msgList.Clear();
        }
        public static void Clear()
        {
            lock (_traceQueue)
                _msgList.Clear();
        }
        /// <summary>
        /// Returns a new list holding only entries stamped strictly after startDate;
        /// ResultLogType.All has no case of its own and falls to the default, which does no type
        /// filtering.
        /// </summary>
        public static List<MessageObj> GetDat(DateTime startDate, ResultLogType resultLogType)
        {
            // Read under the writers' lock, so the history does not change while it is filtered.
            lock (_traceQueue)
            {
                switch (resultLogType)
                {
                    case ResultLogType.Info:
                        return _msgList.FindAll(mo => mo.LogDate.Ticks > startDate.Ticks && mo.LogType== LogMessageType.Info);
                    case ResultLogType.Error:
                        return _msgList.FindAll(mo => mo.LogDate.Ticks > startDate.Ticks && mo.LogType == LogMessageType.Error);
                    case ResultLogType.ErrorPlugIn:
                        return _msgList.FindAll(mo => mo.LogDate.Ticks > startDate.Ticks && mo.LogType == LogMessageType.ErrorPlugIn);
                    case ResultLogType.SipTrace:
                        return _msgList.FindAll(mo => mo.LogDate.Ticks > startDate.Ticks && mo.LogType == LogMessageType.SipTrace);
                    default:
                        return _msgList.FindAll(mo => mo.LogDate.Ticks > startDate.Ticks);
                }
            }
        }

        public static void WriteLineInfo(string message, params string[] paramList)
        {
            _traceQueue.Enqueue(new MessageObj(LogMessageType.Info, null, message, DBG_PREFIX, String.Empty,
                paramList));
        }

        public static void WriteLine(LogMessageType infoType, string message, string methodeName, params string[] obj)
        {
            _traceQueue.Enqueue(new MessageObj(infoType, null, message, DBG_PREFIX, methodeName,
                obj));
        }

        /// <summary>
        /// The stack trace becomes the single data entry, and LogNow shows the exception's message
        /// in place of the empty Message.
        /// </summary>
        public static void WriteLine(LogMessageType infoType, string methodeName, string stackTrace, Exception ex)
        {
            _traceQueue.Enqueue(new MessageObj(infoType, ex, String.Empty,
                DBG_PREFIX, methodeName, new[] { stackTrace }));
        }

        /// <summary>
        /// Logs synchronously on the calling thread; it waits for the same lock the drain thread
        /// holds while logging.
        /// </summary>
        public static void WriteLineNow(LogMessageType infoType, string methodeName, string stackTrace, Exception ex)
        {
            LogNow(new MessageObj(infoType, ex, String.Empty,
                DBG_PREFIX, methodeName, new[] { stackTrace }));
        }

        private static void traceRun()
        {
            do
            {
                // While messages are waiting, the loop dequeues them back to back with no pause;
                // trimming and sleeping happen only once the queue is empty.
                if (_traceQueue.Count > 0)
                {
                    MessageObj mo;
                    if (_traceQueue.TryDequeue(out mo))
                    {
                        LogNow(mo);
                    }
                }
                else
                {
                    cleanBuffer();
                    Thread.Sleep(500);
                }
            } while (!_endThread);
        }

        private static void LogNow(MessageObj messageObj)
        {
            lock (_traceQueue)
            {
                // With DebugMode at 0 only Error, ErrorAppStop and ErrorPlugIn pass; any other
                // DebugMode value lets every type through.
                if (DebugMode == 0 && messageObj.LogType != LogMessageType.Error &&
                    messageObj.LogType != LogMessageType.ErrorAppStop && messageObj.LogType != LogMessageType.ErrorPlugIn)
                    return;
                var msg = messageObj.Message;
                if (messageObj.ExceptionObject != null)
                    msg = messageObj.ExceptionObject.Message;

                List<string> msgList = new List<string>();
                if (messageObj.Datas != null)
                {
                    foreach (string data in messageObj.Datas)
                    {
                        // Line breaks are flattened so each message stays on one trace line; a
                        // null entry in Datas throws here.
                        msgList.Add(data.Replace("\r\n", " "));
                    }
                }

                // Produces, for example, "ISPCOMM\tInfo\tMethod\ttext\ta | b", with the enum
                // printed by name.
                Trace.WriteLine(DBG_PREFIX + '\t' +
                                messageObj.LogType + '\t' + messageObj.MethodeName + '\t' +
                                msg + '\t' +
                                String.Join(" | ", msgList.ToArray()));

                _msgList.Add(messageObj);
                
                // The handler runs inside the lock, so it must not block on another thread that is
                // logging.
                if (messageObj.LogType == LogMessageType.ErrorAppStop && OnAppStop != null)
                    OnAppStop(msg, msgList.Count > 0 ? msgList[0] : String.Empty);
            }
        }

        private static void cleanBuffer()
        {
            lock (_traceQueue)
            {
                // For example, 1050 entries become 950; while messages keep arriving, this step
                // does not run and the history can grow past 1000.
                if (_msgList.Count > BUFFER_SIZE)
                {
                    _msgList.RemoveRange(0, BUFFER_CLEAN_SIZE);
                }
            }

        }

        private static void debugMonitor_OnOutputDebugString(int pid, string text)
        {
            appendText(pid, text);
        }
        private static void appendText(int pid, string text)
        {
            // Only one trailing newline is removed before the prefix tests.
            if (text.EndsWith(Environment.NewLine))
                text = text.Substring(0, text.Length - Environment.NewLine.Length);
            if (text.StartsWith("| INFO") || text.StartsWith("| WARNING"))
            {
                // For "| INFO | text", the leading '|' makes cols[0] empty, so cols[2] is " text"
                // with its surrounding spaces kept.
                string[] cols = text.Split('|');
                if (cols.Length >= 3)
                    text = cols[2];
                // These entries go straight into the history, bypassing the queue, the DebugMode
                // filter and the Trace output.
                lock (_traceQueue)
                    _msgList.Add(new MessageObj(LogMessageType.Info, null, text, "amsip", "",new string[] { }));
            }
            else if (text.StartsWith("| ERROR"))
            {
                string[] cols = text.Split('|');
                if (cols.Length >= 3)
                    text = cols[2];
                lock (_traceQueue)
                    _msgList.Add(new MessageObj(LogMessageType.Error, new Exception(text), string.Empty, "amsip","",new string[] { }));
            }

        }

    }
}
