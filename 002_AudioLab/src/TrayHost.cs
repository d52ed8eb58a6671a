/*
 * The notification-area icon, built with Windows Forms because WPF has no tray icon of its own. It
 * offers a menu to show the window, switch the microphone monitor and exit, opens the window on a
 * double-click and can show a balloon. It only reports requests through the public delegate
 * fields; the owner (MainWindow) acts on them and reports the monitor's real state back through
 * SetMonitorState. The NotifyIcon's hidden window runs on the WPF UI thread, whose dispatcher pumps
 * its messages, so every callback arrives on that thread.
 */
namespace AudioLab
{
    using System;
    using System.Drawing;
    using WF = System.Windows.Forms;

    public sealed class TrayHost : IDisposable
    {
        /// <summary>
        /// Assigned by the owner; each is checked for null before it is invoked, so an unset one
        /// just makes its menu item do nothing.
        /// </summary>
        public Action ShowRequested;
        public Action<bool> MonitorToggled;
        public Action ExitRequested;

        private readonly WF.NotifyIcon _icon;
        private readonly WF.ContextMenuStrip _menu;
        private readonly WF.ToolStripMenuItem _monitorItem;
        private bool _disposed;

        public TrayHost(bool monitorOn)
        {
            _menu = new WF.ContextMenuStrip();

            WF.ToolStripMenuItem show = new WF.ToolStripMenuItem(Loc.T("tray.show"));
            show.Click += delegate { RaiseShow(); };
            _menu.Items.Add(show);

            _monitorItem = new WF.ToolStripMenuItem(Loc.T("tray.monitor"));
            // The item does not check itself on click: it passes the requested state on, and the
            // owner sets the check from the monitor's actual state, which stays off if it fails to
            // start.
            _monitorItem.CheckOnClick = false;
            _monitorItem.Checked = monitorOn;
            _monitorItem.Click += delegate
            {
                Action<bool> h = MonitorToggled;
                if (h != null) h(!_monitorItem.Checked);
            };
            _menu.Items.Add(_monitorItem);

            _menu.Items.Add(new WF.ToolStripSeparator());

            WF.ToolStripMenuItem exit = new WF.ToolStripMenuItem(Loc.T("tray.exit"));
            exit.Click += delegate
            {
                Action h = ExitRequested;
                if (h != null) h();
            };
            _menu.Items.Add(exit);

            // A language switch rebuilds the window but not this menu, so the labels are read
            // again each time it opens.
            _menu.Opening += delegate
            {
                show.Text = Loc.T("tray.show");
                _monitorItem.Text = Loc.T("tray.monitor");
                exit.Text = Loc.T("tray.exit");
            };

            _icon = new WF.NotifyIcon();
            _icon.Text = "AudioLab";
            _icon.Icon = SystemIcons.Application;
            _icon.ContextMenuStrip = _menu;
            _icon.DoubleClick += delegate { RaiseShow(); };
            _icon.Visible = true;
        }

        private void RaiseShow()
        {
            Action h = ShowRequested;
            if (h != null) h();
        }

        public void SetMonitorState(bool on)
        {
            if (_disposed) return;
            _monitorItem.Checked = on;
        }

        public void ShowBalloon(string title, string text)
        {
            if (_disposed) return;
            // Recent Windows versions ignore the timeout and use their own notification timing.
            _icon.ShowBalloonTip(4000, title, text, WF.ToolTipIcon.Info);
        }

        /// <summary>
        /// Hiding first removes the icon from the notification area at once; without it a stale
        /// icon stays there until the pointer passes over it.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _icon.Visible = false;
            _icon.Dispose();
            _menu.Dispose();
        }
    }
}
