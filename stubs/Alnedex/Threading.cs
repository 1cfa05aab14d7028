// Stand-in for the maker's framework: runs work on a background thread.
using System;
using System.Threading;

namespace Alnedex.Threading
{
    public static class Threads
    {
        /// <summary>Runs start on a new background thread; an exception goes to onException.</summary>
        public static Thread ExecAsync(ThreadStart start, ThreadExceptionEventHandler onException)
        {
            return run(delegate { start(); }, onException);
        }

        public static Thread ExecAsync(ParameterizedThreadStart start, object parameter)
        {
            return run(delegate { start(parameter); }, null);
        }

        private static Thread run(ThreadStart work, ThreadExceptionEventHandler onException)
        {
            Thread thread = new Thread(delegate ()
            {
                try { work(); }
                catch (Exception ex) { if (onException != null) onException(work.Target, new ThreadExceptionEventArgs(ex)); }
            });
            thread.IsBackground = true;
            thread.Start();
            return thread;
        }
    }
}
