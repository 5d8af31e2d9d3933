/*
 * Shows the install choices seeded from the shared Options and, on Run, copies them back into that
 * same object before handing the work to Installer on a thread-pool task. The work reports back
 * through Status, Percent and Ask, which run their UI part on the UI thread. _cancel is non-null
 * only while a run is in progress, and that one field blocks a second Run, turns Cancel into a
 * cancellation request and keeps the window open on close. _done latches after a success: the
 * choices and the main button stay off and Cancel becomes Close. An all-users run without
 * elevation passes the choices as switches to Program.Elevate instead of installing in this
 * process.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PdfCentral.Setup
{
    /// <summary>
    /// The setup window. The work runs off the UI thread and reports back through
    /// <see cref="IProgressSink"/>; <see cref="ExitCode"/> is what the process returns.
    /// </summary>
    internal sealed class SetupForm : Form, IProgressSink
    {
        private readonly Options _options;
        private readonly TextBox _folder = new TextBox { Location = new Point(16, 62), Width = 428 };
        private readonly RadioButton _currentUser = new RadioButton { Text = "Only for me", Location = new Point(16, 94), AutoSize = true };
        private readonly RadioButton _allUsers = new RadioButton { Text = "For everyone (needs administrator rights)", Location = new Point(140, 94), AutoSize = true };
        private readonly CheckBox _desktopShortcut = new CheckBox { Text = "Create a desktop shortcut", Location = new Point(16, 128), AutoSize = true };
        private readonly CheckBox _registerFileTypes = new CheckBox { Text = "Open .pdf files with PDF Central", Location = new Point(16, 152), AutoSize = true };
        private readonly CheckBox _makeDefault = new CheckBox { Text = "Make PDF Central the default PDF reader", Location = new Point(16, 176), AutoSize = true };
        private readonly CheckBox _launchWhenDone = new CheckBox { Text = "Start PDF Central when done", Location = new Point(16, 200), AutoSize = true };
        private readonly Label _status = new Label { Location = new Point(16, 232), Size = new Size(428, 34) };
        private readonly ProgressBar _progress = new ProgressBar { Location = new Point(16, 270), Width = 428 };
        private readonly Button _mainButton = new Button { Location = new Point(256, 308), Width = 90 };
        private readonly Button _cancelButton = new Button { Text = "Cancel", Location = new Point(354, 308), Width = 90 };
        /// <summary>
        /// Created at the start of Run and disposed and nulled in its finally, so the other
        /// handlers read non-null as "work in progress".
        /// </summary>
        private CancellationTokenSource? _cancel;
        /// <summary>
        /// Set only after a successful run and never cleared, so a finished window cannot run a
        /// second time.
        /// </summary>
        private bool _done;

        /// <summary>0 after success, 1 when closed without success or after an error, or a <see cref="SetupException"/>'s code.</summary>
        public int ExitCode { get; private set; } = 1;

        /// <summary>
        /// Lays out a fixed-size dialog and seeds every control from options. Nothing is installed
        /// until Run.
        /// </summary>
        public SetupForm(Options options)
        {
            _options = options;
            Text = "PDF Central Setup";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(460, 346);

            var title = new Label
            {
                Text = "PDF Central " + Installer.Version,
                Font = new Font(Font.FontFamily, 12f, FontStyle.Bold),
                Location = new Point(16, 12),
                AutoSize = true,
            };
            var folderLabel = new Label { Text = "Install folder:", Location = new Point(16, 42), AutoSize = true };

            // Uninstall is tested first, so it wins when both Uninstall and Repair are set.
            _mainButton.Text = options.Uninstall ? "Uninstall" : options.Repair ? "Repair" : "Install";
            _folder.Text = options.InstallDir;
            _currentUser.Checked = options.Scope == InstallScope.CurrentUser;
            _allUsers.Checked = options.Scope == InstallScope.AllUsers;
            _desktopShortcut.Checked = options.DesktopShortcut;
            _registerFileTypes.Checked = options.RegisterFileTypes;
            _makeDefault.Checked = options.MakeDefault;
            _launchWhenDone.Checked = options.LaunchWhenDone;
            _status.Text = options.Uninstall ? "Ready to uninstall PDF Central from " + options.InstallDir : "Ready";

            // Only _allUsers is hooked. Moving the selection raises CheckedChanged on both radio
            // buttons, so hooking one runs ScopeChanged once per switch.
            _allUsers.CheckedChanged += (s, e) => ScopeChanged();
            _mainButton.Click += (s, e) => Run();
            _cancelButton.Click += (s, e) => CancelOrClose();
            // Enter presses the main button and Escape presses the Cancel/Close button, which is
            // how WindowTests drives the window.
            AcceptButton = _mainButton;
            CancelButton = _cancelButton;

            Controls.AddRange(new Control[]
            {
                title, folderLabel, _folder, _currentUser, _allUsers, _desktopShortcut, _registerFileTypes,
                _makeDefault, _launchWhenDone, _status, _progress, _mainButton, _cancelButton,
            });
            // Even with true, SetChoicesEnabled keeps the choices off for an uninstall.
            SetChoicesEnabled(true);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Auto switches start the run only once the window is visible. Run closes the window
            // itself on success.
            if (_options.AutoInstall || _options.AutoUninstall)
                Run();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The window stays until the work has stopped; closing it asks an install to cancel.
            if (_cancel != null)
            {
                // The close is refused while work runs. Run's finally then clears _cancel, so a
                // later close goes through. Installer.Uninstall is not given the token, so this
                // request has no effect on an uninstall.
                e.Cancel = true;
                _cancel.Cancel();
            }
            base.OnFormClosing(e);
        }

        /// <summary>The folder of the scope chosen, as a switch to that scope would resolve it.</summary>
        private void ScopeChanged()
        {
            // ResolveTarget is called with a scope asked for and no /DIR. As ResolveTargetTests
            // shows, it then takes an existing install only if it has that scope, and otherwise
            // uses the scope's default folder.
            var scope = _allUsers.Checked ? InstallScope.AllUsers : InstallScope.CurrentUser;
            _folder.Text = Installer.ResolveTarget(scope, true, null,
                Installer.RunningInstall(), Installer.ExistingInstall(), Installer.LegacyInnoInstall()).Dir;
        }

        /// <summary>
        /// Before any run this closes with ExitCode still 1, which is what
        /// CancelBeforeInstallingExits1 expects.
        /// </summary>
        private void CancelOrClose()
        {
            if (_cancel != null)
                _cancel.Cancel();
            else
                Close();
        }

        /// <summary>
        /// async void because it is an event handler. Exceptions are caught inside, so none escape
        /// to the message loop.
        /// </summary>
        private async void Run()
        {
            // Stops a second Enter, click or auto start while a run is in progress or after it
            // succeeded.
            if (_cancel != null || _done)
                return;
            var o = _options;
            // The window's choices overwrite the shared Options, so ElevatedSwitches and Installer
            // see what the user chose, not the command line.
            o.InstallDir = _folder.Text.Trim();
            o.Scope = _allUsers.Checked ? InstallScope.AllUsers : InstallScope.CurrentUser;
            o.DesktopShortcut = _desktopShortcut.Checked;
            o.RegisterFileTypes = _registerFileTypes.Checked;
            o.MakeDefault = _makeDefault.Checked;
            o.LaunchWhenDone = _launchWhenDone.Checked;

            _cancel = new CancellationTokenSource();
            SetChoicesEnabled(false);
            _mainButton.Enabled = false;
            // Cancel is disabled for an uninstall because Installer.Uninstall below is not handed
            // the token.
            _cancelButton.Enabled = !o.Uninstall;
            _progress.Value = 0;
            try
            {
                // A window that was itself started elevated does not relaunch again.
                if (o.Scope == InstallScope.AllUsers && !Installer.IsElevated && !o.AutoInstall && !o.AutoUninstall)
                {
                    // The elevated copy gets /AUTOINSTALL or /AUTOUNINSTALL, so it takes the else
                    // branch and does the work itself even without rights. That keeps one relaunch
                    // from leading to another.
                    Status("Waiting for the setup with administrator rights");
                    // Elevate runs on a pool thread so the window keeps painting while it waits. A
                    // false result becomes exit code 4.
                    if (!await Task.Run(() => Program.Elevate(ElevatedSwitches(o))))
                        throw new SetupException(4, "PDF Central setup did not get administrator rights, or failed with them.");
                    Status("Done");
                }
                else
                {
                    // The token is read here on the UI thread so the task never touches the
                    // _cancel field.
                    var token = _cancel.Token;
                    await Task.Run(() =>
                    {
                        // A reinstall with nothing installed is just an install, as in a silent run.
                        if (o.Uninstall || (o.Reinstall && Installer.ExistingInstall() != null))
                            Installer.Uninstall(o, this);
                        // The uninstall runs first, so a reinstall starts from an empty folder.
                        // SilentTests checks that a stray file is gone after /REINSTALL.
                        if (!o.Uninstall)
                            Installer.Install(o, this, token);
                    });
                }
                // Reached only when no exception was thrown, including after a successful elevated
                // copy.
                ExitCode = 0;
                _done = true;
                _progress.Value = 100;
            }
            catch (OperationCanceledException)
            {
                // _done stays false, so the finally re-enables the choices and the user can run
                // again.
                ExitCode = 1;
                Status("Cancelled; nothing more was changed");
            }
            catch (Exception ex)
            {
                // A SetupException carries its own code (for example 4 when elevation fails). Any
                // other exception gives 1. The "FAILED (n)" log line is what WindowTests polls
                // for.
                ExitCode = ex is SetupException setup ? setup.ExitCode : 1;
                Log.Write(string.Format("FAILED ({0})", ExitCode), ex);
                _status.Text = ex.Message;
                // The red stays until the next Status call resets the colour.
                _status.ForeColor = Color.Firebrick;
            }
            finally
            {
                // Clearing _cancel is what lets OnFormClosing and CancelOrClose close the window
                // again.
                _cancel.Dispose();
                _cancel = null;
                _cancelButton.Enabled = true;
                _cancelButton.Text = _done ? "Close" : "Cancel";
                _mainButton.Enabled = !_done;
                SetChoicesEnabled(!_done);
                ActiveControl = _done ? _cancelButton : _mainButton;
            }
            // Auto runs close only on success. After a failure the error stays shown until the
            // user closes the window.
            if (_done && (o.AutoInstall || o.AutoUninstall))
                Close();
        }

        /// <summary>The choices made in this window as switches for the elevated copy.</summary>
        private static string[] ElevatedSwitches(Options o)
        {
            // The switches always include /ALLUSERS and the folder. For example, an uninstall with
            // every box ticked gives just "/ALLUSERS", "/DIR=…", "/AUTOUNINSTALL". Each unticked
            // box adds its /NO… switch.
            var args = new List<string> { "/ALLUSERS", "/DIR=" + o.InstallDir, o.Uninstall ? "/AUTOUNINSTALL" : "/AUTOINSTALL" };
            if (o.Repair) args.Add("/REPAIR");
            if (o.Reinstall) args.Add("/REINSTALL");
            if (!o.DesktopShortcut) args.Add("/NODESKTOP");
            if (!o.RegisterFileTypes) args.Add("/NOASSOC");
            if (!o.MakeDefault) args.Add("/NODEFAULT");
            if (!o.LaunchWhenDone) args.Add("/NOLAUNCH");
            return args.ToArray();
        }

        private void SetChoicesEnabled(bool enabled)
        {
            // Uninstall removes the install that was found; there is nothing to choose.
            enabled &= !_options.Uninstall;
            // The buttons are left out because Run sets their state itself.
            foreach (Control c in new Control[] { _folder, _currentUser, _allUsers, _desktopShortcut, _registerFileTypes, _makeDefault, _launchWhenDone })
                c.Enabled = enabled;
        }

        /// <summary>
        /// Logs on the calling thread, then updates the label on the UI thread. It also resets the
        /// error colour Run may have set.
        /// </summary>
        public void Status(string text)
        {
            Log.Write(text);
            OnUiThread(() =>
            {
                _status.ForeColor = SystemColors.ControlText;
                _status.Text = text;
            });
        }

        /// <summary>
        /// Value goes straight to ProgressBar.Value, so it must be in the bar's default 0–100
        /// range.
        /// </summary>
        public void Percent(int value) => OnUiThread(() => _progress.Value = value);

        /// <summary>
        /// Invoke blocks the worker thread until the message box is answered, so yes is set before
        /// it is logged and returned. The window always shows the question.
        /// </summary>
        public bool Ask(string question, bool silentAnswer)
        {
            bool yes = false;
            OnUiThread(() => yes = MessageBox.Show(this, question, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes);
            Log.Write("Question (answered " + (yes ? "yes" : "no") + "): " + question.Replace("\n", " "));
            return yes;
        }

        private void OnUiThread(Action action)
        {
            // Invoke is synchronous, so callers on the worker thread wait for the UI update to
            // finish.
            if (InvokeRequired)
                Invoke(action);
            else
                action();
        }
    }
}
