/*
 * Turns Visual Studio document events into Rhapsody roundtrip requests and forwards Rhapsody
 * save-all messages as IDE tasks. Added files go to the delayed roundtrip queue at once, except
 * empty files in C or C++ projects, which are remembered by lowercased path until their first
 * save. On save, a new file whose same-named sibling (for example foo.cpp and foo.h) is still
 * unsaved is held back, so both reach Rhapsody in one request. Every handler runs under syncRoot
 * and returns early after Dispose, which unhooks the events and disposes the queue.
 */
using System;
using System.Collections.Generic;
using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement;
using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement.Messages;
using IBM.Rhapsody.VisualStudioExtension.Tasks;
using IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement;

namespace IBM.Rhapsody.VisualStudioExtension
{
    internal class DMCAManager : IDisposable
    {
        private readonly Object syncRoot = new Object();
        private readonly IVisualStudioManager visualStudio;
        private readonly IRhapsodyFactory rhapsodyFactory;
        private readonly RoundtripFilesDelayed roundtrip;
        private bool disposed;
        /// <summary>
        /// Lowercased paths of empty C/C++ files that were added but not saved yet; lowercasing
        /// lets the name from DocumentClosing match the path from DocumentAdded.
        /// </summary>
        private readonly HashSet<String> newUnsavedFiles = new HashSet<String>();
        /// <summary>
        /// Keyed by the lowercased path of a still-unsaved sibling, holding the already-saved
        /// document whose roundtrip waits for that sibling.
        /// </summary>
        private readonly Dictionary<String, IDocument> waitingForRoundtrip = new Dictionary<String, IDocument>();
        private readonly TaskRunner taskRunner;
        private const String me = "DMCAManager";
        private readonly IVisualStudioEvents events;

        /// <summary>
        /// Subscribes to six Visual Studio document events and to SaveAll; Dispose must be called
        /// to remove these handlers.
        /// </summary>
        public DMCAManager(IVisualStudioManager visualStudio, IRhapsodyFactory rhapsodyFactory, TaskRunner taskRunner)
        {
            this.visualStudio = Utils.ThrowIfNull(visualStudio, "visualStudio", me);
            this.rhapsodyFactory = Utils.ThrowIfNull(rhapsodyFactory, "rhapsodyFactory", me);
            this.roundtrip = new RoundtripFilesDelayed(visualStudio, rhapsodyFactory, taskRunner);
            this.taskRunner = taskRunner;
            this.events = visualStudio.Events;
            this.events.DocumentAdded += VisualStudio_DocumentAdded;
            this.events.DocumentOpened += VisualStudio_DocumentOpened;
            this.events.DocumentClosing += VisualStudio_DocumentClosing;
            this.events.DocumentRemoved += VisualStudio_DocumentRemoved;
            this.events.DocumentRenamed += VisualStudio_DocumentRenamed;
            this.events.DocumentSaved += VisualStudio_DocumentSaved;
            this.rhapsodyFactory.SaveAll += RhapsodyFactory_SaveAll;
        }

        /// <summary>
        /// Repeat calls do nothing because of the disposed flag, and taking syncRoot lets a handler
        /// that is already running finish before the events are unhooked.
        /// </summary>
        public void Dispose()
        {
            lock (this.syncRoot)
            {
                if (!this.disposed)
                {
                    this.events.DocumentAdded -= VisualStudio_DocumentAdded;
                    this.events.DocumentOpened -= VisualStudio_DocumentOpened;
                    this.events.DocumentClosing -= VisualStudio_DocumentClosing;
                    this.events.DocumentRemoved -= VisualStudio_DocumentRemoved;
                    this.events.DocumentRenamed -= VisualStudio_DocumentRenamed;
                    this.events.DocumentSaved -= VisualStudio_DocumentSaved;
                    this.rhapsodyFactory.SaveAll -= RhapsodyFactory_SaveAll;
                    this.roundtrip.Dispose();
                    this.disposed = true;
                }
            }
        }

        /// <summary>
        /// Queues the documents as new for the given Rhapsody instance, bypassing the pending-file
        /// bookkeeping.
        /// </summary>
        internal void RoundtripFiles(String rhapsodyId, IDocument[] documents)
        {
            this.roundtrip.AddNew(rhapsodyId, documents);
        }

        private void VisualStudio_DocumentClosing(String fullName, Boolean saved)
        {
            lock (this.syncRoot)
            {
                if (this.disposed)
                {
                    return;
                }

                // A new file closed without saving will never raise the save that would release
                // its waiting sibling, so that sibling is queued alone here.
                if (!saved)
                {
                    String path = fullName.ToLower();
                    if (this.newUnsavedFiles.Contains(path))
                    {
                        this.newUnsavedFiles.Remove(path);
                        if (this.waitingForRoundtrip.ContainsKey(path))
                        {
                            IDocument document = this.waitingForRoundtrip[path];
                            this.waitingForRoundtrip.Remove(path);
                            IRhapsodyInstance rhapsody = Utils.FindByDocument(this.rhapsodyFactory, document);
                            if (rhapsody != null && rhapsody.IsRoundtripEnabled)
                            {
                                this.roundtrip.AddNew(rhapsody.Id, new[] { document });
                            }
                        }
                    }
                }
            }
        }

        private void VisualStudio_DocumentRenamed(IDocument document, String oldName)
        {
            lock (this.syncRoot)
            {
                if (this.disposed)
                {
                    return;
                }
            }
        }

        private void VisualStudio_DocumentRemoved(IDocument document)
        {
            lock (this.syncRoot)
            {
                if (this.disposed)
                {
                    return;
                }

                // The removed document goes to AddExisting, the same call used for saves of files
                // that were not new.
                IRhapsodyInstance rhapsody = Utils.FindByDocument(this.rhapsodyFactory, document);
                if (rhapsody != null && rhapsody.IsRoundtripEnabled)
                {
                    this.roundtrip.AddExisting(rhapsody.Id, new[] { document });
                }
            }
        }

        private void VisualStudio_DocumentOpened(IDocument document)
        {
        }

        private void VisualStudio_DocumentAdded(IDocument document)
        {
            lock (this.syncRoot)
            {
                if (this.disposed)
                {
                    return;
                }

                // Documents in projects not connected to Rhapsody are ignored entirely, including
                // the pending-file tracking.
                if (document.Project.IsConnectedToRhapsody() == false)
                {
                    return;
                }

                // An empty C/C++ file has nothing to export yet, so it is deferred to its first
                // save instead of being queued now.
                if (document.IsEmpty && document.Project.IsCOrCppProject())
                {
                    String path = document.FullPath.ToLower();
                    if (this.newUnsavedFiles.Contains(path) == false)
                    {
                        this.newUnsavedFiles.Add(path);
                    }

                    this.visualStudio.Logger.Trace(
                        String.Format("The source file '{0}' will be exported to Rhapsody after it is saved.", document.FullPath));

                    return;
                }

                {
                    // Any other added file is queued as new straight away when its Rhapsody
                    // instance has roundtrip enabled.
                    IRhapsodyInstance rhapsody = Utils.FindByDocument(this.rhapsodyFactory, document);
                    if (rhapsody != null && rhapsody.IsRoundtripEnabled)
                    {
                        this.roundtrip.AddNew(rhapsody.Id, new[] { document });
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether a saved document is queued now and updates both pending collections as a
        /// side effect. It returns false only when the document is new and has an unsaved sibling
        /// that no other waiting document has claimed yet.
        /// </summary>
        private bool shouldRoundtrip(IDocument document, out Boolean isNew, out IDocument anotherDocument)
        {
            isNew = false;
            anotherDocument = null;
            String path = document.FullPath.ToLower();

            if (this.newUnsavedFiles.Contains(path))
            {
                isNew = true;
                this.newUnsavedFiles.Remove(path);

                int dot = path.LastIndexOf('.');
                if (dot >= 0)
                {
                    // Keeps the trailing dot, so for c:\src\foo.cpp the prefix is c:\src\foo. and
                    // c:\src\foo.h matches (remainder h has no dot), while c:\src\foobar.h and
                    // c:\src\foo.x.h do not.
                    String pathWithoutExtension = path.Substring(0, dot+1);
                    foreach (String newFile in this.newUnsavedFiles)
                    {
                        if (newFile.StartsWith(pathWithoutExtension) && 
                            (newFile.Length > pathWithoutExtension.Length) &&
                            (newFile.Substring(pathWithoutExtension.Length).IndexOf('.') == -1))
                        {
                            // A sibling already used as a key here is waited on by another
                            // document, so it is skipped and the search continues.
                            if (this.waitingForRoundtrip.ContainsKey(newFile))
                            {
                                continue;
                            }

                            this.visualStudio.Logger.Trace(
                                String.Format("Roundtrip of the file '{0}' is delayed until the file '{1}' is also saved.", path, newFile));

                            this.waitingForRoundtrip.Add(newFile, document);

                            return false;
                        }
                    }
                }
            }

            // Reached when this save is the sibling an earlier document was waiting for; that
            // document is released to go with this one, e.g. saving foo.h after foo.cpp finds
            // foo.cpp here.
            if (this.waitingForRoundtrip.ContainsKey(path))
            {
                anotherDocument = this.waitingForRoundtrip[path];
                this.waitingForRoundtrip.Remove(path);
            }

            return true;
        }

        private void VisualStudio_DocumentSaved(IDocument document)
        {
            lock (this.syncRoot)
            {
                if (this.disposed)
                {
                    return;
                }

                IRhapsodyInstance rhapsody = Utils.FindByDocument(this.rhapsodyFactory, document);
                Boolean isNew;
                IDocument anotherDocument;

                // shouldRoundtrip runs only after the instance checks pass, so the pending
                // collections are left untouched for documents without an enabled instance.
                if (rhapsody != null && rhapsody.IsRoundtripEnabled && shouldRoundtrip(document, out isNew, out anotherDocument))
                {
                    // New files go through AddNew and previously known files through AddExisting;
                    // a released waiting document is sent in the same array.
                    if (isNew)
                    {
                        if (anotherDocument != null)
                        {
                            this.roundtrip.AddNew(rhapsody.Id, new[] { document, anotherDocument });
                        }
                        else
                        {
                            this.roundtrip.AddNew(rhapsody.Id, new[] { document });
                        }
                    }
                    else
                    {
                        if (anotherDocument != null)
                        {
                            this.roundtrip.AddExisting(rhapsody.Id, new[] { document, anotherDocument });
                        }
                        else
                        {
                            this.roundtrip.AddExisting(rhapsody.Id, new[] { document });
                        }
                    }
                }
            }
        }

        private void RhapsodyFactory_SaveAll(IRhapsodyInstance rhapsody, SaveAllMessage message)
        {
            lock (this.syncRoot)
            {
                if (this.disposed)
                {
                    return;
                }

                // Only messages that carry a configuration GUID produce a SaveAllInIDETask, which
                // is handed to the task runner rather than run inside the lock.
                if (Utils.NotEmpty(message.ConfigGUID))
                {
                    this.taskRunner.AddTask(
                        new SaveAllInIDETask(this.visualStudio, this.rhapsodyFactory, rhapsody.Id, message));
                }
            }
        }

    }
}
