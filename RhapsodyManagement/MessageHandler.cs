/*
 * Runs queued actions in order on one dedicated thread started by the constructor, so AddMessage
 * returns at once; an exception from an action is logged and the loop carries on. Dispose sets the
 * flag and signals, so the waiting worker wakes, runs whatever is still queued, and exits.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement
{
    internal class MessageHandler : IDisposable
    {
        private volatile bool disposed = false;

        private readonly ConcurrentQueue<Action> actionsQueue = new ConcurrentQueue<Action>();
        private readonly EventWaitHandle ready = new AutoResetEvent(false);
        private readonly IRhapsodyLogger logger;
        public MessageHandler(IRhapsodyLogger logger)
        {
            this.logger = logger;
            // start work thread
            new Thread(Work).Start();
        }

        internal void AddMessage(Action action)
        {
            actionsQueue.Enqueue(action);
            ready.Set();

        }

        private void Work()
        {
            while (!disposed)
            {
                ready.WaitOne();
                // The whole queue is drained here because an auto-reset event merges several Set
                // calls into one wake-up: three quick enqueues may wake the loop only once.
                while (actionsQueue.TryDequeue(out Action action))
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex);
                    }
                }
            }
        }

        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                ready.Set();
            }
        }

    }
}
