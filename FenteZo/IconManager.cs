/*
 * Wraps a single tray NotifyIcon for the program. The constructor creates it, and Show sets the
 * image, tooltip and a one-item Exit context menu. SetIcon swaps the image, and ShowBalloon queues
 * tooltip and balloon updates through a Dispatcher, then pumps pending Windows messages. Choosing
 * Exit ends Application.Run in the caller, and Dispose releases the icon.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Threading;
using FenteZo.Properties;
using Application = System.Windows.Forms.Application;

namespace FenteZo
{
    class IconManager : IDisposable
    {
        private const string DorlebexInstallationSystemNotifications = "DIS Notifications";
        NotifyIcon _notifyIcon;

        public IconManager()
        {
            _notifyIcon = new NotifyIcon();
            
        }


        public void Show()
        {
            SetIcon(Resources.dorlebex);
            _notifyIcon.Text = DorlebexInstallationSystemNotifications;
            // The icon is made visible before its context menu is attached.
            _notifyIcon.Visible = true;
            var menu = new ContextMenuStrip();
            var item = new ToolStripMenuItem() { Text = Resources.IconManager_Show__Exit};
            item.Click += Item_Click;
            menu.Items.Add(item);
            _notifyIcon.ContextMenuStrip = menu;
            
        }

        public void SetIcon(Icon icon)
        {
            _notifyIcon.Icon = icon;
        }

        /// <summary>
        /// Application.Exit closes the message loop that Main is blocked in, so Main's using block
        /// then disposes this instance.
        /// </summary>
        private void Item_Click(object sender, EventArgs e)
        {
            Application.Exit();
            
        }

        public void Dispose()
        {
            _notifyIcon?.Dispose();
        }

        public void ShowBalloon(string title, string text,ToolTipIcon icon,int timeout)
        {
            // some times it is nessecry to perform in context of UI Thread - for this you can use the Dispatcher

            
            Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
            {
                // The tooltip is rebuilt from each balloon's text, so after the first balloon it
                // no longer shows the plain text set by Show.
                _notifyIcon.Text = $"DIS Notifications: {text}";
                _notifyIcon.BalloonTipIcon = icon;
                _notifyIcon.BalloonTipText = text;
                _notifyIcon.BalloonTipTitle = title;
                _notifyIcon.ShowBalloonTip(10000);
            }));
            
            // DoEvents processes queued window messages on the calling thread before ShowBalloon
            // returns.
            Application.DoEvents();

        }
    }
}
