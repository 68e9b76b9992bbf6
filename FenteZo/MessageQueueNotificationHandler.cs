/*
 * Listens to one ActiveMQ topic through Apache.NMS and turns each text message into one of six
 * parameterless events by substring matching. StartListner drives everything. It connects, raises
 * OnConnect, then blocks its caller in a Receive loop until Receive returns null or throws. A
 * failed connect and any exception while listening both raise OnDisconnect instead. Handlers run
 * on the listening thread, with this instance as sender and null EventArgs. Dispose closes the
 * broker resources that Connect stored in the two fields.
 */
using System;
using Apache.NMS;
using Apache.NMS.ActiveMQ;

namespace FenteZo
{
    class MessageQueueNotificationHandler:IDisposable
    {
        private IConnection _connection;
        private ISession _session;
        /// <summary>
        /// Marker substrings searched for in message text; any of them may appear anywhere in the
        /// text to match.
        /// </summary>
        private readonly string InstallMFMessage = "InstallMFMessage";
        private readonly string Operationprogressmessage = "OperationProgressMessage";
        private readonly string VersionInstallationStarted = "VERSION INSTALLATION STARTED";
        private readonly string VersionInstallationCompleted = "VERSION INSTALLATION COMPLETED";
        private readonly string VersionActivationStarted = "VERSION ACTIVATION STARTED";
        private readonly string VersionActivationCompleted = "VERSION ACTIVATION COMPLETED";
        private readonly string MFInstallationStarted = "MANUAL FIX INSTALLATION STARTING IN 60 SEC";
        private readonly string MFInstallationDone = "MANUAL FIX INSTALLATION DONE";

        public event EventHandler OnInstallation;
        public event EventHandler OnDisconnect;
        public event EventHandler OnConnect;
        public event EventHandler OnFinishInstallation;
        public event EventHandler OnActivateStarted;
        public event EventHandler OnActivateFinished;


        private readonly string TopicName = "VirtualTopic/desktop";

        /// <summary>
        /// Creates the factory, opens and starts the connection, then creates the session stored
        /// for StartListner and Dispose. If any step throws, it raises OnDisconnect and returns
        /// false, and fields set before the failure stay set.
        /// </summary>
        private bool Connect()
        {
            try
            {
                IConnectionFactory cf = new ConnectionFactory("tcp://localhost:8406");
                _connection = cf.CreateConnection("admin", "admin");
                _connection.Start();
                _session = _connection.CreateSession();
                return true;
            }
            catch
            {
                CallHandler(OnDisconnect);
                return false;

            }
        }

        /// <summary>
        /// The null-conditional invoke skips events with no subscribers.
        /// </summary>
        private void CallHandler(EventHandler delegatEventHandler)
        {
            delegatEventHandler?.Invoke(this, null);
        }


        public void StartListner()
        {
            // On a failed connect OnDisconnect has already been raised, so the method just returns
            // without raising OnConnect.
            if (!Connect())
            {
                return;
            }
            CallHandler(OnConnect);
            try
            {
                IDestination topic = _session.GetTopic(TopicName);
                using (IMessageConsumer consumer = _session.CreateConsumer(topic))
                {
                    IMessage msg;
                    // Receive with no timeout blocks until a message arrives. A null result ends
                    // the loop, and the method then returns without raising any event.
                    while ((msg = consumer.Receive()) != null)
                    {
                        // Non-text messages give null and are ignored.
                        var msgText = (msg as ITextMessage)?.Text;
                        if (msgText!=null)
                        {
                            // Checks run in order and stop at the first match. For example, text
                            // holding both "VERSION INSTALLATION STARTED" and "VERSION
                            // INSTALLATION COMPLETED" raises only OnInstallation, and text
                            // matching no marker raises nothing.
                            if (msgText.Contains(Operationprogressmessage) || msgText.Contains(VersionInstallationStarted) || msgText.Contains(InstallMFMessage) || msgText.Contains(MFInstallationStarted))
                                 CallHandler(OnInstallation);

                            else if (msgText.Contains(VersionInstallationCompleted) || msgText.Contains(MFInstallationDone))
                                CallHandler(OnFinishInstallation);
                            else if (msgText.Contains(VersionActivationStarted))
                               CallHandler(OnActivateStarted);
                            else if (msgText.Contains(VersionActivationCompleted))
                                CallHandler(OnActivateFinished);
                        }
                        
                    }
                }

            }
            catch
            {
                // Any failure during subscribe or receive is reported as a disconnect, and the
                // method then returns normally.
                CallHandler(OnDisconnect);

            }
          

        }

        /// <summary>
        /// Only two of the six events are cleared before closing. Exceptions thrown by Close are
        /// swallowed, so Dispose does not throw from them.
        /// </summary>
        public void Dispose()
        {
            try
            {
                OnDisconnect = null;
                OnInstallation = null;

                 _connection?.Close();
                _session?.Close();
            }
            catch 
            {
                // all good
            }
           
           
        }
    }
}
