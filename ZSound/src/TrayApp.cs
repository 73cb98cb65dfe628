/*
 * The running app: loads the settings, opens the link to the engine and sends it the sound, makes
 * the watch and the window, and owns the tray icon. A second launch sets the ZSound.Show event,
 * which brings the window up.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace ZSound
{
    internal class TrayApp : ApplicationContext
    {
        private readonly AppSettings settings;
        private readonly NoiseWatch watch;
        internal readonly MainForm form;
        private readonly NotifyIcon icon;
        private readonly EventWaitHandle show;
        private readonly RegisteredWaitHandle waiting;

        public TrayApp(bool hidden)
        {
            settings = AppSettings.Load();
            if (!settings.StartupAsked)
            {
                StartWithWindows.Set(MessageBox.Show("Start ZSound when you sign in to Windows?", "ZSound",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes);
                settings.StartupAsked = true;
                settings.Save();
            }
            EngineLink.Open();
            EngineLink.Write(settings.Sound);
            watch = new NoiseWatch(EngineLink.ReadStatus);
            form = new MainForm(settings, watch);

            var menu = new ContextMenuStrip();
            menu.Items.Add("Open", null, delegate { ShowWindow(); });
            menu.Items.Add("Exit", null, delegate { Exit(); });
            // The window already holds the exe's own icon.
            icon = new NotifyIcon { Text = "ZSound", ContextMenuStrip = menu, Icon = form.Icon, Visible = true };
            icon.DoubleClick += delegate { ShowWindow(); };

            // A second launch sets this; the window comes up on the UI thread.
            SynchronizationContext ui = SynchronizationContext.Current;
            show = new EventWaitHandle(false, EventResetMode.AutoReset, "ZSound.Show");
            waiting = ThreadPool.RegisterWaitForSingleObject(show,
                delegate { ui.Post(delegate { ShowWindow(); }, null); }, null, -1, false);

            if (!hidden) ShowWindow();
        }

        private void ShowWindow()
        {
            form.Show();
            form.WindowState = FormWindowState.Normal;
            form.Activate();
        }

        internal void Exit()
        {
            form.Exiting = true;
            form.Close();
            watch.Dispose();
            EngineLink.Close();
            icon.Visible = false;
            icon.Dispose();
            waiting.Unregister(null);
            show.Dispose();
            ExitThread();
        }
    }
}
