using System;
using System.Threading;

namespace Interfaces
{
    /// <summary>
    /// Starts the long-running loops of the phone modules on their own threads.
    /// </summary>
    public static class ThreadUtils
    {
        /// <summary>
        /// Starts work on a new thread. setup may name or tune the thread before it starts;
        /// isBackground false keeps the process alive while the thread runs.
        /// </summary>
        public static Thread StartBackgroundThread(ThreadStart work, Action<Thread> setup = null, bool isBackground = true)
        {
            Thread thread = new Thread(work);
            thread.IsBackground = isBackground;
            if (setup != null)
                setup(thread);
            thread.Start();
            return thread;
        }
    }
}
