using rhapsody2;

namespace IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement
{
    /// <summary>
    /// Attaches the channel to the application's external IDE registry: what the IDE sends goes
    /// through the registry, and the registry's callbacks bring Rhapsody's messages and
    /// notifications to the handlers.
    /// </summary>
    internal partial class MessageChannel
    {
        /// <summary>
        /// The name under which the IDE registers with the application.
        /// </summary>
        private const string CLIENT_ID = "VisualStudio";

        internal MessageChannel(RhapsodyInstanceFactory factory, RhapsodyInstance instance, IRPApplication app, IRhapsodyLogger logger)
        {
            this.factory = factory;
            this.instance = instance;
            this.logger = logger;
            channel = app.getExternalIDERegistry(CLIENT_ID);
            if (channel != null)
            {
                channel.OnIDETextMessage += OnIDETextMessage;
                channel.OnNotifyMessage += OnNotifyMessage;
            }
        }

        /// <summary>
        /// Detaches the callbacks and releases the registry; sending is skipped from then on.
        /// </summary>
        public void Dispose()
        {
            var registry = channel;
            channel = null;
            if (registry != null)
            {
                try
                {
                    registry.OnIDETextMessage -= OnIDETextMessage;
                    registry.OnNotifyMessage -= OnNotifyMessage;
                }
                catch (System.Exception ex)
                {
                    // The application may already be gone.
                    logger.Trace($"Failed to detach from the Rhapsody registry: {ex.Message}");
                }
            }
        }
    }
}
