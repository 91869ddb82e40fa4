/*
 * Runs the helper as a single instance, using a named event both to detect an earlier instance and
 * to ask that instance to show its dashboard. The first instance loads the config and shows
 * SetupForm when the config is missing or incomplete; cancelling setup ends the program. It then
 * hands the event to TrayApplicationContext for the life of the message loop.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using VeltaNex.Forms;

namespace VeltaNex.Core
{
    internal static class Program
    {
        /// <summary>
        /// The running instance polls this event and shows its dashboard when a second start sets it.
        /// </summary>
        private const string ShowEventName = "teltaVik VPN Helper.ShowDashboard";

        [STAThread]
        static void Main(string[] args)
        {
            bool createdNew;
            // createdNew is false when another process already created an event with this name.
            // AutoReset means each Set releases one wait.
            using (EventWaitHandle showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName, out createdNew))
            {
                if (!createdNew)
                {
                    // Signals the running instance and exits without showing any window.
                    showEvent.Set();
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                AppConfig config = ConfigStore.Load();
                if (config == null || !config.IsComplete())
                {
                    // A null config is passed straight to SetupForm when no file could be read.
                    using (SetupForm setup = new SetupForm(config, firstRun: true))
                    {
                        if (setup.ShowDialog() != DialogResult.OK)
                        {
                            return;
                        }
                    }
                }

                // The Start-with-Windows entry starts the helper in the tray only.
                bool showMainWindowOnStart = !args.Contains(StartupManager.StartupArgument, StringComparer.OrdinalIgnoreCase);
                Application.Run(new TrayApplicationContext(showMainWindowOnStart, showEvent));
            }
        }
    }
}
