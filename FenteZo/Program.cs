/*
 * Runs a tray-only WinForms app. Main creates the IconManager, starts the queue listener on a
 * thread-pool task, shows the icon and runs a form-less message loop until Application.Exit.
 * Listener events become balloons. A disconnect greys the icon, waits, and starts a new listener
 * task, so connection attempts repeat while the process runs. The static _iconManager is shared
 * with the handlers, which check it for null. _alreadySentDisconnect limits repeated failures to
 * one "down" balloon until a connect clears it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using FenteZo.Properties;

namespace FenteZo
{
    internal static class Program
    {
        private const int TimeoutForFinishMessage = 5000;
        private const int TimeoutForInProgressMessage = 10000;
        private static IconManager _iconManager;
        /// <summary>
        /// Set after each disconnect and cleared by each successful connect.
        /// </summary>
        private static bool _alreadySentDisconnect;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The using block disposes the tray icon once Application.Run returns, and the field
            // is nulled afterwards so late handler calls skip the icon.
            using (_iconManager = new IconManager())
            {
                // The listener is started before Show, so its handlers may call into the
                // IconManager while the icon is not yet visible.
                RunActiveMqListner();
                _iconManager.Show();
                Application.Run();
            }
            _iconManager = null;
        }

        private static void RunActiveMqListner()
        {
            Task.Run(() =>
            {

                // The handler is disposed only after StartListner returns, which happens after any
                // OnDisconnect handler, including its reconnect call, has finished.
                using (var messageHandler = new MessageQueueNotificationHandler())
                {
                    messageHandler.OnDisconnect += MessageHandler_OnDisconnect;
                    messageHandler.OnFinishInstallation += MessageHandlerOnFinishInstallation;
                    messageHandler.OnInstallation += MessageHandler_OnInstallation;
                    messageHandler.OnActivateStarted += MessageHandler_OnActivateStarted;
                    messageHandler.OnActivateFinished += MessageHandler_OnActivateFinished;
                    messageHandler.OnConnect += MessageHandler_OnConnect;
                    messageHandler.StartListner();
                }

            });
        }

        private static void MessageHandler_OnConnect(object sender, EventArgs e)
        {
            if (_iconManager != null)
            {
                _iconManager.ShowBalloon("DIS Agent", "DIS agent is up", ToolTipIcon.Info, 1000);
                _iconManager.SetIcon(Resources.dorlebex);
            }
            // Re-arms the down balloon for the next failure.
            _alreadySentDisconnect = false;
        }

        private static void MessageHandler_OnActivateFinished(object sender, EventArgs e)
        {
            if (_iconManager != null)
                _iconManager.ShowBalloon("DIS Agent", "Version activation is Finished",
                    ToolTipIcon.Info, TimeoutForFinishMessage);
        }

        private static void MessageHandler_OnActivateStarted(object sender, EventArgs e)
        {
            if (_iconManager != null)
                _iconManager.ShowBalloon("DIS Agent", "Version activation in Progress",
                    ToolTipIcon.Warning, TimeoutForInProgressMessage);
        }

        private static void MessageHandler_OnInstallation(object sender, EventArgs e)
        {
            if (_iconManager != null)
                _iconManager.ShowBalloon("DIS Agent", "Installation in Progress",
                    ToolTipIcon.Warning, TimeoutForInProgressMessage);
        }

        private static void MessageHandlerOnFinishInstallation(object sender, EventArgs e)
        {
            if (_iconManager != null)
                _iconManager.ShowBalloon("DIS Agent", "Installation is Finished",
                    ToolTipIcon.Info, TimeoutForFinishMessage);
        }

        /// <summary>
        /// Trace: on the first failure the flag is false, so the balloon shows, and the flag
        /// becomes true after the restart. On later failures the balloon is skipped, but the icon
        /// still greys and the sleep still runs.
        /// </summary>
        private static void MessageHandler_OnDisconnect(object sender, EventArgs e)
        {
            if (_iconManager != null)
            {
                if (_alreadySentDisconnect == false)
                    _iconManager.ShowBalloon("DIS Agent", "DIS agent is down", ToolTipIcon.Error, 1000);
                _iconManager.SetIcon(Resources.dorlebex_gray);
                // The two-second sleep runs on the listener's task thread and spaces out reconnect
                // attempts.
                Thread.Sleep(2000);
            }

            // Starts a new listener task with its own handler instance. The current one is
            // disposed once this handler and StartListner return.
            RunActiveMqListner();
            _alreadySentDisconnect = true;
        }
    }
}
