using System.Diagnostics;
using System.Runtime.CompilerServices;
using ICQReborn;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace Messenger.Tests
{
    /// <summary>Points the program's data folder at a fresh temp folder, and drives forms.</summary>
    internal static class TestEnv
    {
        [ModuleInitializer]
        internal static void Init()
        {
            AppConfig.DataDir = Path.Combine(Path.GetTempPath(), "messenger-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(AppConfig.DataDir);
            // What's New is modal after sign-in until this version is recorded; only its own test shows it.
            SettingsManager.ChangelogSeenVersion = ChangelogForm.Version;
        }

        /// <summary>Pumps the UI until the condition holds; false when the time runs out. Only the
        /// test's own sleeps count towards it, not time spent inside the pump or a stalled machine,
        /// so a stall can't use up the wait before the program has had its turn.</summary>
        public static bool WaitFor(Func<bool> condition, int timeoutMs = 10000)
        {
            for (int waited = 0; !condition(); waited += 20)
            {
                if (waited > timeoutMs) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (var inner in All(c)) yield return inner;
            }
        }

        public static T Find<T>(Control root, Func<T, bool>? match = null) where T : Control =>
            All(root).OfType<T>().First(c => match == null || match(c));

        /// <summary>Runs show (which opens a modal dialog) and hands the dialog of type T (and
        /// matching match, if given) to inspect, then closes it.</summary>
        public static T? WithModal<T>(Action show, Action<T>? inspect = null, Func<T, bool>? match = null) where T : Form
        {
            T? seen = null;
            using var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (_, _) =>
            {
                var dialog = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (match == null || match(f)));
                if (dialog == null) return;
                timer.Stop();
                seen = dialog;
                inspect?.Invoke(dialog);
                dialog.Close();
            };
            timer.Start();
            show();
            return seen;
        }

        /// <summary>Starts openbox on the tests' display, which has no window manager otherwise, so
        /// that windows are activated as on a user's desktop (an open modal box is Form.ActiveForm).
        /// The caller kills it.</summary>
        public static Process StartWindowManager()
        {
            var wm = Process.Start(new ProcessStartInfo("openbox", "--sm-disable") { UseShellExecute = false })!;
            bool up = WaitFor(() =>
            {
                var check = Process.Start(new ProcessStartInfo("wmctrl", "-m")
                    { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
                check.WaitForExit();
                return check.ExitCode == 0;
            });
            if (!up) wm.Kill();
            Assert.True(up, "openbox did not start");
            return wm;
        }

        /// <summary>Waits, on a thread of its own (not the pool's, which has few threads and which the
        /// program's downloads need), for a visible form of that type name (also Mono's dialog forms) and
        /// runs act on the form's thread.</summary>
        public static Task<string?> OnForm(string typeName, Func<Form, string?> act) => Task.Factory.StartNew(() =>
        {
            for (var until = DateTime.UtcNow.AddSeconds(15); DateTime.UtcNow < until; Thread.Sleep(100))
            {
                Form? f;
                try { f = Application.OpenForms.Cast<Form>().ToList().FirstOrDefault(x => x.GetType().Name == typeName && x.Visible); }
                catch (InvalidOperationException) { continue; }
                if (f != null) return (string?)f.Invoke(new Func<string?>(() => act(f)));
            }
            return null;
        }, TaskCreationOptions.LongRunning);
    }
}
