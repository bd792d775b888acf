/*
 * Runs a single instance of the tray app per session, guarded by a named mutex. A second launch
 * with --exit asks the running instance to quit through a named event. The running instance waits
 * on that event on a thread pool thread and marshals the exit onto the WPF dispatcher.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;

namespace SelraRix.FloatTray
{
    static class Program
    {
        static Mutex singleton;
        static EventWaitHandle exitSignal;
        static RegisteredWaitHandle exitWait;

        [STAThread]
        public static void Main(string[] args)
        {
            if (args.Contains("--exit"))
            {
                try
                {
                    using (var signal = EventWaitHandle.OpenExisting(@"Local\SelraRix.FloatTray.Exit"))
                        signal.Set();
                    // The running instance holds this mutex until its finally block releases it,
                    // so waiting up to five seconds lets the exit command return after shutdown. A
                    // missing instance throws, and that is ignored.
                    using (var running = Mutex.OpenExisting(@"Local\SelraRix.FloatTray"))
                        if (running.WaitOne(5000))
                            running.ReleaseMutex();
                }
                catch (WaitHandleCannotBeOpenedException)
                {
                }
                catch (AbandonedMutexException)
                {
                }
                return;
            }

            bool owned;
            singleton = new Mutex(true, @"Local\SelraRix.FloatTray", out owned);
            if (!owned) return;
            try
            {
                var app = new FloatTrayApp();
                // Closing windows does not end Run, so shutdown has to be requested explicitly.
                app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                exitSignal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\SelraRix.FloatTray.Exit");
                exitWait = ThreadPool.RegisterWaitForSingleObject(exitSignal,
                    (s, timedOut) => app.Dispatcher.BeginInvoke((Action)app.ExitApp), null, -1, true);
                app.Run();
            }
            catch (Exception ex)
            {
                AppPaths.Log(ex);
                System.Windows.Forms.MessageBox.Show("FloatTray could not start. Details were saved to the local error log.\n\n" + ex.Message,
                    "FloatTray", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            finally
            {
                if (exitWait != null) exitWait.Unregister(null);
                if (exitSignal != null) exitSignal.Dispose();
                // A mutex must be released on the thread that owns it, and this one took ownership
                // at creation on this thread.
                if (singleton != null) { singleton.ReleaseMutex(); singleton.Dispose(); }
            }
        }
    }
}
