/*
 * Shows a single update dialog that starts in a "checking" state. It then switches to an offer
 * with Install and Decline buttons when DisplayUpdate is called, or to an up-to-date message when
 * DisplayUpdated is called. The callback for the offer is kept in pending and consumed by the
 * first answer, whether that answer comes from a button or from closing the window. Calls from
 * other threads are queued onto the form's thread with BeginInvoke.
 */
using System.Drawing;
using System.Windows.Forms;

namespace app_biometrics_application.UserInterface
{
    /// <summary>
    /// Update window: shows that the check is running until DisplayUpdate offers a new version or
    /// DisplayUpdated says the version is up to date. Both may be called from any thread.
    /// </summary>
    public class UpdaterInterface : Form
    {
        /// <summary>
        /// True installs the offered version; false declines it.
        /// </summary>
        public delegate void UpdateCallback(bool install);

        private readonly PictureBox icon = new() { Size = new Size(48, 48), SizeMode = PictureBoxSizeMode.Zoom, Location = new Point(16, 16) };
        private readonly Label message = new() { Location = new Point(80, 16), Size = new Size(300, 60) };
        private readonly Button install = new() { Text = "Instalar", Location = new Point(200, 90), Visible = false };
        private readonly Button decline = new() { Text = "Agora não", Location = new Point(290, 90), Visible = false };
        /// <summary>
        /// Callback for the update on offer. DisplayUpdate sets it, and DisplayUpdated and Answer
        /// clear it, so each offer is answered at most once.
        /// </summary>
        private UpdateCallback? pending;

        public UpdaterInterface(UpdateSchedulerState state)
        {
            ClientSize = new Size(400, 130);
            StartPosition = FormStartPosition.CenterScreen;
            Controls.AddRange(new Control[] { icon, message, install, decline });

            install.Click += (sender, e) => Answer(true);
            decline.Click += (sender, e) => Answer(false);
            // Closing the window while an offer is pending counts as declining; if a button has
            // already answered, pending is null and closing does nothing.
            FormClosed += (sender, e) => Answer(false);

            ShowChecking();

            // Opened for a version that a check has already found.
            if (state.version != null && state.callback != null)
            {
                // This runs in the constructor on the creating thread, before the window handle
                // exists. InvokeRequired is false here, so the offer is shown at once.
                DisplayUpdate(state.version, state.callback);
            }
        }

        public void DisplayUpdate(string? version, UpdateCallback? callback)
        {
            OnOwnThread(() =>
            {
                pending = callback;
                icon.Image = Properties.Resources.donwload_icon;
                message.Text = $"Uma nova versão ({version}) está disponível. Deseja instalá-la agora?";
                install.Visible = decline.Visible = true;
            });
        }

        public void DisplayUpdated(string? version)
        {
            OnOwnThread(() =>
            {
                pending = null;
                icon.Image = Properties.Resources.check_icon;
                message.Text = $"A versão {version} está atualizada.";
                install.Visible = decline.Visible = false;
            });
        }

        private void ShowChecking()
        {
            icon.Image = Properties.Resources.Loading_icon;
            message.Text = "Verificando atualizações...";
            install.Visible = decline.Visible = false;
        }

        private void Answer(bool install)
        {
            // Pending is taken and cleared before the callback runs. If the callback closes the
            // form, FormClosed re-enters Answer, finds null, and does not call the callback a
            // second time.
            var callback = pending;
            pending = null;
            if (callback != null)
            {
                // After an answer made by closing, the form may already be disposed, so its
                // controls are reset only while it still exists.
                if (!IsDisposed)
                {
                    ShowChecking();
                }
                callback(install);
            }
        }

        private void OnOwnThread(Action action)
        {
            // A disposed form cannot marshal calls with BeginInvoke, so updates that arrive after
            // disposal are dropped.
            if (IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                // BeginInvoke queues the change and returns at once, so the calling thread does
                // not wait for the UI to update.
                BeginInvoke(action);
            }
            else
            {
                action();
            }
        }
    }
}
