using System;
using System.Threading;
using System.Windows.Forms;

namespace Dallatro
{
    internal static class Program
    {
        // A fixed name, so a second copy can find the first one.
        private const string InstanceMutex = "Local\\Dallatro.SingleInstance";
        /// <summary>
        /// The Local\ prefix scopes both names to the current logon session, so copies in other
        /// sessions neither block nor wake this one.
        /// </summary>
        private const string ShowSignal = "Local\\Dallatro.ShowWindow";

        // One copy only, and it lives in the tray.
        //
        // `--hidden` starts without showing the window; launching again
        // asks the running copy to show its window.
        [STAThread]
        private static void Main(string[] args)
        {
            // Answer `--diag` before the instance check and before any GUI.
            // Diagnosing a PC that already runs Dallatro has to work.
            if (Diagnostics.Handled(args)) return;

            bool first;
            // The using keeps the mutex referenced until Run returns. If it were collected
            // mid-run, a second copy could start.
            using (new Mutex(true, InstanceMutex, out first))
            {
                if (!first)
                {
                    SignalExisting();
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // An unexpected error is shown to the user and the tray keeps running.
                Application.ThreadException += OnThreadException;
                // This has to come before any window or control is created, which is why it
                // precedes Run and the TrayApp.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

                Run(args);
            }
        }

        private static void Run(string[] args)
        {
            // Unlike the diagnostic commands, --hidden is recognised in any position.
            bool hidden = Array.Exists(args, a =>
                string.Equals(a, "--hidden", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(a, "/hidden", StringComparison.OrdinalIgnoreCase));

            // The event exists only after the mutex is won. A copy launched before this line finds
            // no event and gives up quietly in SignalExisting. AutoReset makes each Set produce
            // one wake-up.
            using (var signal = new EventWaitHandle(false, EventResetMode.AutoReset, ShowSignal))
            using (var app = new TrayApp(hidden))
            {
                // A background thread, so it cannot keep the process alive once the message loop
                // ends.
                var watcher = new Thread(() =>
                {
                    while (true)
                    {
                        try
                        {
                            signal.WaitOne();
                            app.ShowWindowFromAnyThread();
                        }
                        catch (Exception)
                        {
                            // When the using block disposes the event, WaitOne throws, and that
                            // ends the loop.
                            break;
                        }
                    }
                })
                { IsBackground = true, Name = "Dallatro show-window watcher" };
                watcher.Start();

                Application.Run(app);
            }
        }

        // The running copy owns the window; wake it instead of duplicating it.
        private static void SignalExisting()
        {
            try
            {
                using (var signal = EventWaitHandle.OpenExisting(ShowSignal))
                {
                    signal.Set();
                }
            }
            // The other instance is shutting down, or cannot grant us the
            // object - either way there is nothing to wake.
            catch (WaitHandleCannotBeOpenedException) { }
            catch (UnauthorizedAccessException) { }
        }

        private static void OnThreadException(object sender, ThreadExceptionEventArgs e)
        {
            // Only the message is shown, not the stack trace or exception type.
            MessageBox.Show(
                "Dallatro hit an unexpected problem:\r\n\r\n" + e.Exception.Message +
                "\r\n\r\nThe app is still running. If this keeps happening, use the " +
                "machine ID in the window to get in touch.",
                "Dallatro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
