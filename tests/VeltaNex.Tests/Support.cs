/*
 * Shared test scaffolding. TestBase gives each test an empty data folder. It puts first on PATH an
 * xdg-open script that appends each argument to a file, and Opened reads that file back. It also
 * reads account values from stubs/account.env, stores a complete setup, and reads and writes
 * private fields by reflection. Ui owns one background STA thread with a
 * WindowsFormsSynchronizationContext; that thread runs queued actions one at a time, and Run
 * blocks its caller until the action ends. Dialogs polls open forms with a WinForms timer, so it
 * acts on the forms of the thread that creates it, normally inside a Ui.Run body.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using VeltaNex.Core;
using VeltaNex.Security;
using VeltaNex.Vpn;

namespace VeltaNex.Tests
{
    /// <summary>
    /// Each test starts with an empty data folder (HOME is the test run's own) and with the desktop
    /// opener replaced by one that records what it was handed.
    /// </summary>
    public abstract class TestBase
    {
        /// <summary>
        /// Found once per run by walking up from the test binaries folder until a folder containing
        /// stubs appears.
        /// </summary>
        public static readonly string RepoRoot = FindRepoRoot();
        /// <summary>
        /// One fixed folder under the system temp path holds all scratch files and is shared across
        /// runs.
        /// </summary>
        public static readonly string Scratch = Path.Combine(Path.GetTempPath(), "veltanex-tests");
        public static readonly string OpenedFile = Path.Combine(Scratch, "opened.txt");

        static TestBase()
        {
            string bin = Path.Combine(Scratch, "bin");
            Directory.CreateDirectory(bin);
            string opener = Path.Combine(bin, "xdg-open");
            // The script appends its first argument to OpenedFile with >>, one line per call. The
            // path is wrapped in single quotes for the shell.
            File.WriteAllText(opener, "#!/bin/sh\necho \"$1\" >> '" + OpenedFile + "'\n");
            // The script is made executable in a child process, and the code waits for it to
            // finish before any test can call the opener.
            Process.Start("chmod", "+x \"" + opener + "\"").WaitForExit();
            // Putting bin first on PATH makes this script win over any other xdg-open for the rest
            // of the process.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        protected TestBase()
        {
            // xUnit creates a new instance for each test, so this runs before every test and
            // removes whatever an earlier test left in the data folder.
            if (Directory.Exists(AppPaths.DataDirectory)) Directory.Delete(AppPaths.DataDirectory, true);
            // File.Delete does nothing when the file is missing, so the first test needs no
            // existence check.
            File.Delete(OpenedFile);
        }

        private static string FindRepoRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        public static Dictionary<string, string> Account()
        {
            // Lines without '=' are skipped. The key is the text before the first '=' and the
            // value everything after it, so "A=b=c" gives key A and value "b=c". A repeated key
            // makes ToDictionary throw.
            return File.ReadAllLines(Path.Combine(RepoRoot, "stubs", "account.env"))
                .Where(l => l.Contains("=")).ToDictionary(l => l.Split('=')[0], l => l.Substring(l.IndexOf('=') + 1));
        }

        /// <summary>
        /// Saves what SetupForm's Save leaves: the imported stand-in profile, the PIN, the
        /// authenticator secret and the config.
        /// </summary>
        internal static AppConfig SaveCompleteSetup(string profile = null, string secret = null, TwoFactorMode mode = TwoFactorMode.Automatic)
        {
            Dictionary<string, string> account = Account();
            CredentialStore.SavePin(account["VPN_PIN"]);
            // A given secret replaces the account's one; null falls back to VPN_TOTP_SECRET.
            TotpSecretStore.SaveSecret(secret ?? account["VPN_TOTP_SECRET"]);
            AppConfig config = new AppConfig
            {
                Version = 2,
                Username = account["VPN_USERNAME"],
                ProfilePath = ProfileImporter.Import(profile ?? Path.Combine(RepoRoot, "stubs", "run", "client", "client.ovpn")).ImportedProfilePath,
                OpenVpnExePath = OpenVpnLocator.Find("/usr/sbin/openvpn"),
                TwoFactorMode = mode,
                TotpDigits = 6,
                TotpPeriod = 30,
                TotpAlgorithm = "SHA1",
                ShowTotpInTray = true,
                ShowTotpInMainWindow = true
            };
            // The config is saved last, after the PIN, secret and imported profile it refers to
            // are in place.
            ConfigStore.Save(config);
            return config;
        }

        public static T Field<T>(object owner, string name)
        {
            // If no non-public instance field of that name is found, GetField returns null and
            // this call throws NullReferenceException. A wrong T throws InvalidCastException.
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        public static void SetField(object owner, string name, object value)
        {
            owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(owner, value);
        }

        public static string[] Opened()
        {
            // The record file only appears on the script's first call, so before that this returns
            // an empty array.
            return File.Exists(OpenedFile) ? File.ReadAllLines(OpenedFile) : new string[0];
        }
    }

    /// <summary>
    /// Runs WinForms code on one UI thread shared by all tests (Mono posts every continuation to
    /// the thread that made the first WindowsFormsSynchronizationContext) and answers the dialogs
    /// it opens.
    /// </summary>
    public static class Ui
    {
        /// <summary>
        /// Work queue: any thread may add to it, and the single UI thread takes actions off it in
        /// order.
        /// </summary>
        private static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();

        static Ui()
        {
            Thread thread = new Thread(() =>
            {
                // The context is installed before any action runs, so every form and timer an
                // action creates belongs to this thread.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                // GetConsumingEnumerable blocks while the queue is empty, so this thread never
                // ends by itself. IsBackground lets the process exit anyway.
                foreach (Action action in Work.GetConsumingEnumerable()) action();
            }) { IsBackground = true };
            // The apartment state has to be set before Start. WinForms dialogs need an STA thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static void Run(Action body)
        {
            Exception failure = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                // The exception is caught on the UI thread so it never escapes the worker loop.
                // done is set in finally, so the caller is released whether the body succeeds or
                // fails.
                Work.Add(() => { try { body(); } catch (Exception ex) { failure = ex; } finally { done.Set(); } });
                done.Wait();
            }
            // The failure is rethrown on the caller's thread as a new Exception with the same
            // message and the original as InnerException, so the test fails there.
            if (failure != null) throw new Exception(failure.Message, failure);
        }

        /// <summary>
        /// DoEvents processes the calling thread's messages, so this belongs inside a Ui.Run body.
        /// It checks every 20 ms and throws after timeoutMs, 20 seconds by default.
        /// </summary>
        public static void PumpUntil(Func<bool> condition, int timeoutMs = 20000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("The condition was not met in time.");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public static void Pump(int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Pumps for a fixed time whatever happens; Pump(100) runs about five rounds of 20 ms.
            while (watch.ElapsedMilliseconds < milliseconds) { Application.DoEvents(); Thread.Sleep(20); }
        }
    }

    /// <summary>
    /// While it lives, records and answers every message box of this thread (Yes or OK) and hands
    /// every other dialog to the handler once.
    /// </summary>
    public sealed class Dialogs : IDisposable
    {
        /// <summary>
        /// A WinForms timer ticks on the thread that created it, and only while that thread pumps
        /// messages, for example inside ShowDialog or PumpUntil.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 100 };
        /// <summary>
        /// The timer sees an open modal form on every tick. Add returns false after the first tick,
        /// so the handler gets each form once.
        /// </summary>
        private readonly HashSet<Form> _seen = new HashSet<Form>();
        public readonly List<string> Messages = new List<string>();

        public Dialogs(Action<Form> handler = null)
        {
            _timer.Tick += (s, e) =>
            {
                // Only visible forms owned by this thread are examined. ToList copies OpenForms
                // first because answering a box closes forms and would change the collection
                // mid-loop.
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Visible && !f.InvokeRequired).ToList())
                {
                    // A form with a private msgbox_text field is treated as a message box: its
                    // text is recorded and it is answered.
                    FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (text != null)
                    {
                        Messages.Add((string)text.GetValue(form));
                        MessageBoxButtons buttons = (MessageBoxButtons)form.GetType().GetField("msgbox_buttons", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                        // Setting DialogResult on a modal form closes it. YesNo boxes get Yes and
                        // every other button set gets OK.
                        form.DialogResult = buttons == MessageBoxButtons.YesNo ? DialogResult.Yes : DialogResult.OK;
                    }
                    else if (form.Modal && _seen.Add(form) && handler != null)
                    {
                        // Run from a timer of its own, so that a dialog the handler opens finds
                        // this one free.
                        System.Windows.Forms.Timer once = new System.Windows.Forms.Timer { Interval = 1 };
                        // The one-shot timer disposes itself before calling the handler, so it
                        // cannot fire a second time.
                        once.Tick += (o, a) => { once.Dispose(); handler(form); };
                        once.Start();
                    }
                }
            };
            _timer.Start();
        }

        public void Dispose()
        {
            // Only polling stops; Messages stays readable after Dispose.
            _timer.Stop();
            _timer.Dispose();
        }
    }
}
