/*
 * Runs queued tasks one at a time, in order, on a single dedicated thread. AddTask enqueues a task
 * and signals the thread. The thread marks itself busy, drains the queue, clears the flag and
 * raises NotBusy, then waits again.
 */
using IBM.Rhapsody.VisualStudioExtension.Tasks;
using System;

using System.Collections.Concurrent;
using System.Threading;

namespace IBM.Rhapsody.VisualStudioExtension
{
    class TaskRunner : IDisposable
    {
        public event Action NotBusy;

        private volatile bool disposed = false;
        private volatile bool isBusy = false;

        private readonly ConcurrentQueue<TaskBase> tasksQueue = new ConcurrentQueue<TaskBase>();
        private readonly EventWaitHandle ready = new AutoResetEvent(false);
        /// <summary>
        /// Object supplied by the owner. Busy is set under a lock on it, so code that holds the
        /// same lock sees that flag change in step with its own work.
        /// </summary>
        private object syncRoot;


        public TaskRunner(object syncRoot)
        {
            this.syncRoot = syncRoot;
            var thread = new Thread(Work);
            thread.Start();
        }

        internal void AddTask(TaskBase task)
        {
            this.tasksQueue.Enqueue(task);
            this.ready.Set();
        }

        private void Work()
        {
            while (!this.disposed)
            {
                // wait for new task
                ready.WaitOne();

                // set thread is busy
                lock (syncRoot)
                {
                    isBusy = true;
                }

                // dequeue the tasks one by one
                TaskBase task;
                // Tasks enqueued during the drain are run in this same pass. Their Set leaves the
                // event signaled, so the next wait returns at once, finds the queue empty, and
                // raises NotBusy again.
                while (this.tasksQueue.TryDequeue(out task))
                {
                    task.Execute();
                }

                // going back to wait for new task                
                this.isBusy = false;
                // Raised on the worker thread, so handlers run there and not on the caller's
                // thread.
                NotBusy?.Invoke();
            }
        }

        public bool IsBusy
        {
            get { return this.isBusy; }
        }

        /// <summary>
        /// The worker wakes, runs every task still queued, and then exits its loop.
        /// </summary>
        public void Dispose()
        {
            if (!this.disposed)
            {
                this.disposed = true;
                this.ready.Set();
            }
        }
    }
}
