/*
 * Collects requests to roundtrip documents, grouped by Rhapsody id, and hands them to the task
 * runner in batches. Callers add new or existing documents from any thread. Each addition goes
 * into a per-id waiting list under a lock on the dictionary and signals a background thread. That
 * thread waits until no further signal has arrived for half a second. It then turns every waiting
 * list into one RoundtripFilesTask and empties the dictionary, so a burst of edits becomes a
 * single task per Rhapsody instance.
 */
using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement;
using IBM.Rhapsody.VisualStudioExtension.Tasks;
using IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace IBM.Rhapsody.VisualStudioExtension
{
    class RoundtripFilesDelayed : IDisposable
    {
        /// <summary>
        /// Holds the pending new and existing documents for one Rhapsody id. Each list keeps at
        /// most one document per UniqueKey, and both properties return fresh arrays, so callers
        /// cannot change the lists.
        /// </summary>
        private class WaitingList
        {
            private List<IDocument> newDocs = new List<IDocument>();
            private List<IDocument> existingDocs = new List<IDocument>();
            public IDocument[] NewDocs
            {
                get { return newDocs.ToArray(); }
            }
            public IDocument[] ExistingDocs
            {
                get { return existingDocs.ToArray(); }
            }
            public void AddNew(params IDocument[] documents)
            {
                addIfNotExists(newDocs, documents);
            }
            public void AddExisting(params IDocument[] documents)
            {
                addIfNotExists(existingDocs, documents);
            }
            /// <summary>
            /// Each document is compared against the list as it grows, so a duplicate inside the
            /// same call is also dropped. For example, adding A, B, A to an empty list stores A and
            /// B.
            /// </summary>
            private static void addIfNotExists(List<IDocument> list, IDocument[] documents)
            {
                foreach (var document in documents)
                {
                    var exists = list.FirstOrDefault(x => x.UniqueKey == document.UniqueKey);
                    if (exists == null)
                    {
                        list.Add(document);
                    }
                }
            }
        }
        /// <summary>
        /// Volatile because Dispose sets it on a caller's thread while the worker thread reads it
        /// in its loop condition.
        /// </summary>
        private volatile bool disposed = false;
        private const double DELAY_SECONDS = 0.5;
        /// <summary>
        /// An auto-reset event stays signaled until one wait consumes it. Several Set calls made
        /// before the worker waits therefore count as a single wake-up.
        /// </summary>
        private readonly System.Threading.EventWaitHandle ready = new System.Threading.AutoResetEvent(false);
        /// <summary>
        /// Read and written only inside lock(waitingDictionary), both by the Add methods and by the
        /// worker's flush.
        /// </summary>
        private readonly Dictionary<string, WaitingList> waitingDictionary = new Dictionary<string, WaitingList>();
        private readonly IVisualStudioManager visualStudio;

        private readonly TaskRunner taskRunner;
        private readonly IRhapsodyFactory rhapsodyFactory;
        private const string me = "RoundtripFilesDelayed";

        public RoundtripFilesDelayed(IVisualStudioManager visualStudio, IRhapsodyFactory rhapsodyFactory, TaskRunner taskRunner)
        {
            this.visualStudio = visualStudio.ThrowIfNull("visualStudio", me);
            this.rhapsodyFactory = rhapsodyFactory.ThrowIfNull("rhapsodyFactory", me);
            this.taskRunner = taskRunner.ThrowIfNull("taskRunner", me);

            var thread = new System.Threading.Thread(this.Work);
            thread.Start();
        }

        /// <summary>
        /// Must be called with the dictionary lock held. A null or empty id returns null, so the
        /// caller drops those files, although it still signals the worker.
        /// </summary>
        private WaitingList getWaitingList(string rhapsodyId)
        {
            WaitingList retVal = null;
            if (rhapsodyId.NotEmpty())
            {
                if (waitingDictionary.ContainsKey(rhapsodyId))
                {
                    retVal = waitingDictionary[rhapsodyId];
                }
                else
                {
                    retVal = new WaitingList();
                    waitingDictionary.Add(rhapsodyId, retVal);
                }

            }
            return retVal;
        }
        /// <summary>
        /// A null or empty files array returns immediately, without locking or signaling.
        /// </summary>
        public void AddNew(string rhapsodyId, params IDocument[] files)
        {
            if (files.NotEmpty())
            {
                lock (waitingDictionary)
                {
                    var wl = getWaitingList(rhapsodyId);
                    if (wl != null)
                        wl.AddNew(files);

                    // Signaling inside the lock lets the worker's flush, which takes the same
                    // lock, see these files in the same batch or in the next one.
                    ready.Set();
                }
            }
        }
        public void AddExisting(string rhapsodyId, params IDocument[] files)
        {
            if (files.NotEmpty())
            {
                lock (waitingDictionary)
                {
                    var wl = getWaitingList(rhapsodyId);
                    if (wl != null)
                        wl.AddExisting(files);
                    ready.Set();
                }
            }
        }
        /// <summary>
        /// Debounce loop. With a request at 0.0 s and another at 0.3 s, the inner wait returns true
        /// at 0.3 s and then times out at 0.8 s, and only then are both flushed together. Requests
        /// that keep arriving less than 0.5 s apart postpone the flush for as long as they
        /// continue.
        /// </summary>
        private void Work()
        {
            while (!this.disposed)
            {
                // wait for new task
                this.ready.WaitOne();

                // wait for additional DELAY seconds without new requests
                while (this.ready.WaitOne(TimeSpan.FromSeconds(DELAY_SECONDS))) { }

                lock (waitingDictionary)
                {
                    // Each entry holds at least one document, because a list is created only when
                    // an id and a non-empty files array are both present.
                    foreach (var pair in waitingDictionary)
                    {
                        taskRunner.AddTask(new RoundtripFilesTask(visualStudio, rhapsodyFactory, pair.Key, pair.Value.NewDocs, pair.Value.ExistingDocs));
                    }
                    // Clearing under the same lock means a document added after this point starts
                    // a new list and goes into the next batch.
                    waitingDictionary.Clear();
                }
            }
        }

        /// <summary>
        /// Setting the event wakes the worker, which still waits out the quiet period and flushes
        /// anything pending before the loop condition sees disposed and ends the thread.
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
