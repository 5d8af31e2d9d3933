using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace PdfCentral.Setup
{
    internal static class Program
    {
        /// <summary>
        /// Entry point. With no silent switch the setup window is shown. The silent
        /// switches run the same install routines without any window. Exit codes are
        /// 0 for success, 1 for a failure, and 4 when administrator rights are needed.
        /// A <see cref="SetupException"/> supplies its own exit code.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // Formatted log text and upper-cased switch matching use the invariant culture. The
            // default covers threads created later, and the current thread needs its own
            // assignment.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture   = System.Globalization.CultureInfo.InvariantCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;

            Options options = Parse(args);
            // Parse runs before the log is open, so anything it writes is dropped.
            Log.Open(options.LogPath);
            Log.Write("PDF Central Setup " + Installer.Version + "   args: " + string.Join(" ", args));
            Log.Write(string.Format("elevated={0}  scope={1}  dir={2}", Installer.IsElevated, options.Scope, options.InstallDir));

            try
            {
                // A silent all-users run without administrator rights: an uninstall reopens
                // itself elevated with the same switches, and an install reports exit code 4.
                if (options.Scope == InstallScope.AllUsers && !Installer.IsElevated && options.Silent)
                {
                    if (options.Uninstall)
                    {
                        Log.Write("Silent all-users uninstall without rights; relaunching elevated");
                        // Any failure of the elevated copy, including a refused prompt, is
                        // reported as 4, not as its own exit code.
                        return Elevate(args) ? 0 : 4;
                    }
                    var legacyInno = Installer.LegacyInnoInstall();
                    // A current all-users copy already exists and this user still owns a
                    // per-user 1.x copy. Unless a scope, a repair or a reinstall was requested,
                    // only the old copy is removed.
                    if (!options.ScopeExplicit && !options.Repair && !options.Reinstall &&
                        Installer.ExistingInstall() is { } elevatedInstall &&
                        elevatedInstall.Scope == InstallScope.AllUsers &&
                        legacyInno is not null && legacyInno.Value.Scope == InstallScope.CurrentUser)
                    {
                        Log.Write("Already installed for everyone; removing this user's out-of-date 1.x copy");
                        Installer.CloseRunningApp(legacyInno.Value.Dir);
                        // The 1.x copy is closed first so its files are not in use when removed.
                        return Installer.RemoveLegacyInnoInstall(new SilentSink(), removeCentralData: true) ? 0 : 1;
                    }
                    Log.Write("Silent all-users install without administrator rights");
                    return 4;
                }
                // Only silent runs turn exceptions into exit codes. An exception from the setup
                // window passes through here after the log is closed.
                return options.Silent ? RunSilent(options) : RunInteractive(options);
            }
            finally
            {
                // The log is closed on every path, including the early returns and exceptions.
                Log.Close();
            }
        }

        /// <summary>
        /// Relaunches this same installer elevated, with the same switches. Returns
        /// <c>true</c> if the elevated copy finished successfully.
        /// </summary>
        internal static bool Elevate(string[] args)
        {
            string exe = Installer.SetupExe;
            // Main receives arguments already unquoted, so any with a space is quoted again. For
            // example, /DIR=C:\My Apps becomes "/DIR=C:\My Apps" and still arrives as one switch.
            // Trailing backslashes are doubled so they do not escape the closing quote.
            string joined = string.Join(" ", args.Select(a => (a.Contains(' ') && !a.StartsWith("\"")) ? "\"" + a + new string('\\', a.Length - a.TrimEnd('\\').Length) + "\"" : a));
            try
            {
                // The "runas" verb only brings up the elevation prompt when UseShellExecute is
                // true.
                var start = new ProcessStartInfo(exe, joined) { UseShellExecute = true, Verb = "runas" };
                using (var child = Process.Start(start))
                {
                    child?.WaitForExit();
                    Log.Write(string.Format("Elevated copy exit code {0}", child?.ExitCode));
                    // A start that yields no process object counts as success.
                    return child == null || child.ExitCode == 0;
                }
            }
            catch (Exception ex) // the user clicking "No" on the UAC prompt
            {
                Log.Write("Elevation refused", ex);
                return false;
            }
        }

        private static int RunInteractive(Options options)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (var form = new SetupForm(options))
            {
                Application.Run(form);
                Log.Write(string.Format("Exit code {0}", form.ExitCode));
                return form.ExitCode;
            }
        }

        private static int RunSilent(Options options)
        {
            var sink = new SilentSink();
            try
            {
                if (options.Uninstall)
                {
                    Installer.Uninstall(options, sink);
                    Log.Write("Exit code 0");
                    return 0;
                }
                if (options.Reinstall)
                {
                    // A reinstall with nothing installed is just an install.
                    if (Installer.ExistingInstall() != null)
                        Installer.Uninstall(options, sink);
                }
                // Silent runs cannot be cancelled.
                Installer.Install(options, sink, System.Threading.CancellationToken.None);
                Log.Write("Exit code 0");
                return 0;
            }
            catch (SetupException ex)
            {
                Log.Write(string.Format("FAILED ({0}): {1}", ex.ExitCode, ex.Message));
                return ex.ExitCode;
            }
            catch (Exception ex)
            {
                Log.Write("FAILED", ex);
                return 1;
            }
        }

        private static Options Parse(string[] args)
        {
            var o = new Options();
            string dir = null;
            foreach (string arg in args)
            {
                string a = arg.Trim();
                // Switches are matched without regard to case, and unknown ones are ignored. When
                // both scope switches appear, the later one wins.
                switch (a.ToUpperInvariant())
                {
                    case "/S": case "/Q": case "-S": case "/SILENT": case "/VERYSILENT": case "/QUIET": case "--SILENT":
                        o.Silent = true;
                        break;
                    case "/UNINSTALL": case "-UNINSTALL": case "--UNINSTALL":
                        o.Uninstall = true;
                        break;
                    case "/REINSTALL":
                        o.Reinstall = true;
                        break;
                    case "/NODESKTOP":
                        o.DesktopShortcut = false;
                        break;
                    case "/NOLAUNCH":
                        o.LaunchWhenDone = false;
                        break;
                    case "/ALLUSERS": case "/ALLUSER":
                        o.Scope = InstallScope.AllUsers;
                        o.ScopeExplicit = true;
                        break;
                    case "/AUTOINSTALL":
                        o.AutoInstall = true;
                        break;
                    case "/AUTOUNINSTALL":
                        o.AutoUninstall = true;
                        o.Uninstall = true;
                        break;
                    case "/REPAIR":
                        o.Repair = true;
                        break;
                    case "/NOASSOC":
                        o.RegisterFileTypes = false;
                        break;
                    case "/NODEFAULT":
                        o.MakeDefault = false;
                        break;
                    case "/CURRENTUSER": case "/USER":
                        o.Scope = InstallScope.CurrentUser;
                        o.ScopeExplicit = true;
                        break;
                    case string s when s.StartsWith("/DIR="):
                        // The prefix is tested on the upper-cased text but cut from the original,
                        // so the path keeps its case. The 5 is the length of "/DIR=".
                        dir = a.Substring(5).Trim('"');
                        break;
                    case string s when s.StartsWith("/LOG="):
                        o.LogPath = a.Substring(5).Trim('"');
                        break;
                }
            }
            (o.Scope, o.InstallDir) = Installer.ResolveTarget(o.Scope, o.ScopeExplicit, dir,
                Installer.RunningInstall(), Installer.ExistingInstall(), Installer.LegacyInnoInstall());
            // Silent runs never launch the application, whatever the order of the switches.
            if (o.Silent) o.LaunchWhenDone = false;
            return o;
        }

        /// <summary>Silent sink: status lines go to the log, and each question gets the
        /// answer the caller supplied for silent runs.</summary>
        private sealed class SilentSink : IProgressSink
        {
            public void Status(string text) => Log.Write(text);
            public void Percent(int value) { }
            public bool Ask(string question, bool silentAnswer)
            {
                // Newlines are flattened so each question stays on one log line.
                Log.Write("Question (answered " + (silentAnswer ? "yes" : "no") + " automatically): " + question.Replace("\n", " "));
                return silentAnswer;
            }
        }
    }
}
