/*
 * Sends log messages to a Visual Studio output pane, a text file, or both, without making the
 * caller wait for the write. Each level method decides from the settings whether the message goes
 * to the pane and hands it to a LoggerWorker, whose own thread drains a queue, writes every entry
 * to the current file and batches the pane text into one write per wake-up. The worker creates a
 * FileLogger lazily once a folder is known, and folder changes travel through the same queue as
 * messages, so they take effect in order. Dispose stops the worker thread, which then closes the
 * file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement;
using IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement;
using Microsoft.VisualStudio.Shell.Interop;
using Process = System.Diagnostics.Process;
#pragma warning disable VSTHRD010 // Invoke single-threaded types on Main thread

namespace IBM.Rhapsody.VisualStudioExtension
{
    /// <summary>
    /// Logger to write to the output window and/or to a log file.
    /// </summary>
    public class OutputWindowLogger : IVisualStudioLogger, IRhapsodyLogger, IDisposable
    {
        /// <summary>
        /// Read on every log call, so a level changed on the options page applies to the next
        /// message without rebuilding the logger.
        /// </summary>
        private readonly IVisualStudioGeneralSettings settings;
        /// <summary>
        /// Null when neither a pane nor a folder was available at construction; SetLoggingFolder
        /// can create it later, from another call, hence volatile.
        /// </summary>
        private volatile LoggerWorker worker;
        /// <summary>
        /// Fixed at construction: if the level was None then, no pane exists and raising the level
        /// later cannot turn pane output on.
        /// </summary>
        private readonly bool logToOutputWindow;
        /// <summary>
        /// Only ever set to true after construction, by SetLoggingFolder when the folder exists.
        /// </summary>
        private volatile bool logToFile;

        /// <summary>
        /// Builds the logger once from the current settings. Without a pane and without an existing
        /// log folder no worker is created, and every log call is a no-op until SetLoggingFolder
        /// names an existing folder.
        /// </summary>
        public OutputWindowLogger(IServiceProvider serviceProvider, IVisualStudioGeneralSettings settings)
        {
            this.settings = settings;
            IVsOutputWindowPane outputWindow = null;
            // With the level at None the pane is neither looked up nor created.
            if (settings.OutputWindowLoggingLevel != LoggingLevel.None)
            {
                outputWindow = GetOutputWindowPane(serviceProvider);
            }
            string logFolder = settings.TroubleshootingLogsFolder;
            string invalidLogFolder = null;
            // A blank folder disables file logging; a missing one does too, but is remembered so
            // the warning below can name it.
            if (!string.IsNullOrWhiteSpace(logFolder))
            {
                if (!Directory.Exists(logFolder))
                {
                    invalidLogFolder = logFolder;
                    logFolder = null;
                }
            }
            else
            {
                logFolder = null;
            }

            this.logToOutputWindow = outputWindow != null;
            this.logToFile = logFolder != null;
            // With neither target there is no worker, and every log call ends at the null check in
            // log.
            if (logToFile || logToOutputWindow)
            {
                worker = new LoggerWorker(logFolder, outputWindow, getGreeting());
                // The warning is issued only after the worker exists, so with an invalid folder
                // and no pane it is never produced.
                if(invalidLogFolder != null)
                {
                    Warning($"The troubleshooting logs folder '{invalidLogFolder}' does not exist. Logs will not be generated. To change the folder go to Tools -> Options -> IBM Rational Rhapsody.");
                }
            }
        }

        /// <summary>
        /// Looks the pane up by paneGuid and creates it only when absent, then looks it up again
        /// because CreatePane does not return the pane. The flags ask for a pane that is not
        /// initially visible and is cleared with the solution. Returns null when the output window
        /// service is unavailable.
        /// </summary>
        private IVsOutputWindowPane GetOutputWindowPane(IServiceProvider serviceProvider)
        {
            IVsOutputWindowPane windowPane = null;
            IVsOutputWindow outputWindow = (IVsOutputWindow)serviceProvider.GetService(typeof(SVsOutputWindow));// Get the output window
            if (outputWindow !=null)
            {
                outputWindow.GetPane(ref paneGuid, out windowPane);
                if (windowPane == null)
                {
                    outputWindow.CreatePane(ref paneGuid, "IBM Rational Rhapsody", Convert.ToInt32(false), Convert.ToInt32(true)); // https://msdn.microsoft.com/en-us/library/envdte.outputwindowpane.aspx
                    outputWindow.GetPane(ref paneGuid, out windowPane);
                }
            }
            return windowPane;
        }

        /// <summary>
        /// Reads the Version attribute of the first element whose local name is Identity in the
        /// extension manifest beside the assembly, so any XML namespace matches. For example
        /// "1.x.y" gives "x.y"; any other value passes through unchanged. A missing file, element
        /// or attribute gives null.
        /// </summary>
        private string GetRhapsodyBuildNumber()
        {
            string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string validationFile = Path.Combine(folder, "extension.vsixmanifest");
            if (File.Exists(validationFile))
            {
                XElement el = XDocument.Load(validationFile).Descendants().FirstOrDefault(x => x.Name.LocalName == "Identity");
                if (el != null)
                {
                    string value = el.Attribute("Version")?.Value;
                    if (!string.IsNullOrEmpty(value))
                    {
                        // drop the initial '1.' part and return the revision
                        if (value.StartsWith("1."))
                        {
                            return value.Substring(2);
                        }
                        return value;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Built once per worker; it heads the first pane batch and is written at the top of every
        /// new log file.
        /// </summary>
        private string getGreeting()
        {
            StringBuilder greeting = new StringBuilder();
            addVersion(greeting);
            addLoggingLevel(greeting);
            return greeting.ToString();
        }

        /// <summary>
        /// Any exception from the version lookups, such as a malformed manifest, is turned into a
        /// fixed note so logger construction goes on; text appended before the failure stays in the
        /// greeting.
        /// </summary>
        private void addVersion(StringBuilder greeting)
        {
            try
            {
                greeting.AppendLine();
                greeting.Append("IBM Rational Rhapsody ");
                greeting.Append(CurrentRhapsodyVersion.CurrentVersion?.ToString() ?? string.Empty);
                greeting.Append(" (build ");
                greeting.Append(GetRhapsodyBuildNumber() ?? string.Empty);
                greeting.AppendLine(")");
            }
            catch
            {
                greeting.Append("Failed to obtain extension version and build information.");
            }
        }

        /// <summary>
        /// None matches no case, so only the hint sentence is appended; it starts with a space
        /// because it normally follows the level sentence.
        /// </summary>
        private void addLoggingLevel(StringBuilder greeting)
        {
            switch (settings.OutputWindowLoggingLevel)
            {
                case LoggingLevel.Errors: greeting.Append("The output window logging level is set to 'Errors'."); break;
                case LoggingLevel.Warnings: greeting.Append("The output window logging level is set to 'Warnings'."); break;
                case LoggingLevel.Information: greeting.Append("The output window logging level is set to 'Information'."); break;
                case LoggingLevel.Troubleshooting: greeting.Append("The output window logging level is set to 'Troubleshooting'."); break;
            }
            greeting.AppendLine(" To modify, go to: Tools -> Options -> IBM Rational Rhapsody.");
        }


        #region IVisualStudioLogger

        private void log(string message, bool logToWindow)
        {
            if (worker != null)
            {
                worker.Log(message, logToWindow);
            }
        }

        /// <summary>
        /// Pane output needs the level to be Errors or any level ordered above it. The file
        /// receives the message whenever file logging is on, whatever the level, and the stack
        /// trace follows on its own line.
        /// </summary>
        public void Error(Exception exception)
        {
            bool logToWindow = logToOutputWindow && settings.OutputWindowLoggingLevel >= LoggingLevel.Errors;
            if (logToFile || logToWindow)
            {
                log("ERROR: " + exception.Message + "\n" + exception.StackTrace + "\n", logToWindow);
            }
        }

        public void Error(string message)
        {
            bool logToWindow = logToOutputWindow && settings.OutputWindowLoggingLevel >= LoggingLevel.Errors;
            if (logToFile || logToWindow)
            {
                log("ERROR: " + message + "\n", logToWindow);
            }
        }

        public void Warning(string message)
        {
            // At the Errors level a warning goes only to the file, if one is active.
            bool logToWindow = logToOutputWindow && settings.OutputWindowLoggingLevel >= LoggingLevel.Warnings;
            if (logToFile || logToWindow)
            {
                log("WARNING: " + message + "\n", logToWindow);
            }
        }

        public void Info(string message)
        {
            bool logToWindow = logToOutputWindow && settings.OutputWindowLoggingLevel >= LoggingLevel.Information;
            if (logToFile || logToWindow)
            {
                log(message + "\n", logToWindow);
            }
        }

        public void Trace(string message)
        {
            // Equality rather than a range: trace text reaches the pane only at the
            // Troubleshooting level itself, though the file still gets it.
            bool logToWindow = logToOutputWindow && settings.OutputWindowLoggingLevel == LoggingLevel.Troubleshooting;
            if (logToFile || logToWindow)
            {
                log(message + "\n", logToWindow);
            }
        }

        #endregion

        /// <summary>
        /// The setting is stored at once, but the worker thread switches folders later, in queue
        /// order. Messages queued earlier still go to the old file. An existing folder turns file
        /// logging on, for every level.
        /// </summary>
        public void SetLoggingFolder(string folder)
        {
            this.settings.TroubleshootingLogsFolder = folder;
            // A missing folder leaves logToFile as it was; an existing worker still receives the
            // path and reports in its pane text that the folder does not exist.
            if (Directory.Exists(folder))
            {
                if (this.worker == null)
                    this.worker = new LoggerWorker(null, null, getGreeting());
                this.logToFile = true;
            }
            if (this.worker != null)
            {
                this.worker.SetLoggingFolder(folder);
            }
        }

        /// <summary>
        /// Only stops the worker; its thread closes the file after its last pass. A second call
        /// does nothing further because LoggerWorker.Dispose checks its flag.
        /// </summary>
        public void Dispose()
        {
            if(worker != null)
            {
                worker.Dispose();
            }
        }

        #region Support classes

        /// <summary>
        /// Producers enqueue an entry and set the auto-reset event; one wake-up drains every queued
        /// entry, so several Set calls before the thread runs collapse into a single pass. The
        /// FileLogger lives only as a local of the worker thread, so that thread alone touches the
        /// file.
        /// </summary>
        private class LoggerWorker : IDisposable
        {
            /// <summary>
            /// Either a message or, with changeLogFolder set, a folder path; folder entries always
            /// have toWindow false.
            /// </summary>
            private struct LogEntry
            {
                /// <summary>
                /// The message to log
                /// </summary>
                public string message;

                /// <summary>
                /// Whether it should be shown in the output window
                /// </summary>
                public bool toWindow;

                /// <summary>
                /// When true, the message contains the name of the folder for the log file.
                /// </summary>
                public bool changeLogFolder;
            }

            private readonly System.Collections.Concurrent.ConcurrentQueue<LogEntry> messageQueue
                = new System.Collections.Concurrent.ConcurrentQueue<LogEntry>();
            private readonly System.Threading.EventWaitHandle ready
                = new System.Threading.AutoResetEvent(false);
            private readonly System.Threading.CancellationTokenSource cancellationToken;
            private readonly IVsOutputWindowPane outputWindow;

            /// <summary>
            /// After construction it changes only on the worker thread, through folder entries or a
            /// failed file creation.
            /// </summary>
            private string logFolder;
            private volatile bool disposed;
            private readonly string greeting;
            private bool firstTime;

            public LoggerWorker(string logFolder, IVsOutputWindowPane outputWindow,string greeting)
            {
                this.logFolder = logFolder;
                this.outputWindow = outputWindow;
                this.greeting = greeting;
                firstTime = true;
                cancellationToken = new System.Threading.CancellationTokenSource();
                System.Threading.Thread workerThread = new System.Threading.Thread(Work);
                workerThread.Start();
            }

            public void Log(string message, bool logToWindow)
            {
                if (!disposed)
                {
                    messageQueue.Enqueue(new LogEntry { message = message, toWindow = logToWindow });
                    ready.Set();
                }
            }

            /// <summary>
            /// A folder entry naming an existing folder closes the open file, and the next ordinary
            /// entry opens a new file there; a missing folder keeps the current file and only adds
            /// a note to the pane text. An ordinary entry creates the file on demand. If creation
            /// throws, logFolder is cleared, so later entries stop retrying until another folder
            /// entry arrives.
            /// </summary>
            private void WriteToLog(ref FileLogger fileLogger, LogEntry entry, StringBuilder output)
            {
                if (entry.changeLogFolder &&
                    entry.message != logFolder)
                {
                    if (Directory.Exists(entry.message))
                    {
                        if (fileLogger != null)
                        {
                            fileLogger.Dispose();
                            fileLogger = null;
                        }
                        logFolder = entry.message;
                        output.AppendLine($"Troubleshooting log folder set to '{entry.message}'.");
                    }
                    else
                    {
                        output.AppendLine($"Troubleshooting log folder was not set. The folder does not exist '{entry.message}'.");
                        output.AppendLine("To change the troubleshooting log folder, go to: Tools -> Options -> IBM Rational Rhapsody -> Troubleshooting Log Folder");
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(logFolder) && fileLogger == null)
                    {
                        try
                        {
                            // The constructor only picks a name; the greeting's Log call opens the
                            // file, so an unwritable folder fails inside this try.
                            fileLogger = new FileLogger(logFolder);
                            output.AppendLine($"Writing the troubleshooting log to: '{fileLogger.LogFile}'. To disable, clear the setting: Tools -> Options -> IBM Rational Rhapsody -> Troubleshooting Log Folder");
                            fileLogger.Log(greeting);
                        }
                        catch (Exception e)
                        {
                            output.AppendLine($"ERROR: Failed to create log file in folder {logFolder}, due to exception: {e.Message}.");
                            logFolder = null;
                        }
                    }

                    if (fileLogger != null)
                    {
                        try
                        {
                            fileLogger.Log(entry.message);
                        }
                        catch (Exception e)
                        {
                            output.AppendLine($"ERROR: Failed to write to the log file {fileLogger.LogFile}, due to exception: {e.Message}.");
                            // After a write failure the logger is closed and dropped. The next
                            // entry then creates a new FileLogger with a new file name in the same
                            // folder.
                            try
                            {
                                fileLogger.Dispose();
                            }
                            catch
                            {
                                // Closing flushes again, which can fail the same way; the file is
                                // closed all the same.
                            }
                            fileLogger = null;
                        }
                    }
                }
            }

            /// <summary>
            /// Writes the whole batch in one call. The first non-empty batch brings the pane
            /// forward and gets the greeting in front. Once cancellation is requested nothing is
            /// written, so entries drained during shutdown go to the file only.
            /// </summary>
            private void WriteToWindow(StringBuilder outputWindowBuffer, FileLogger fileLogger)
            {
                if (outputWindow != null && outputWindowBuffer.Length > 0 && !cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        if (firstTime)
                        {
                            outputWindow.Activate();
                            outputWindowBuffer.Insert(0, greeting);
                            firstTime = false;
                        }
                        // The call to OutputStringThreadSafe can throw an exception when visual studio is not available.
                        outputWindow.OutputStringThreadSafe(outputWindowBuffer.ToString());
                    }
                    catch (Exception e)
                    {
                        if (fileLogger != null)
                        {
                            try
                            {
                                fileLogger.Log("ERROR: Failed to write to the output window, due to exception: " + e.Message);
                            }
                            catch
                            {
                                // When even the file cannot record the pane failure, the worker
                                // stops itself; the loop ends after this pass and the file is
                                // closed.
                                Dispose();
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Each pass waits for the event, drains the queue and writes the collected pane text
            /// once. Status notes from WriteToLog land in the buffer before the entry's own text,
            /// so the note naming a new log file precedes the first message. Example: after Dispose
            /// sets the event, the loop wakes, drains what remains into the file, skips the pane,
            /// then exits and closes the file.
            /// </summary>
            private void Work()
            {
                StringBuilder outputWindowBuffer = new StringBuilder();
                FileLogger fileLogger = null;
                while (!cancellationToken.IsCancellationRequested)
                {
                    ready.WaitOne();
                    outputWindowBuffer.Clear();
                    LogEntry entry;
                    while (messageQueue.TryDequeue(out entry))
                    {
                        WriteToLog(ref fileLogger, entry, outputWindowBuffer);
                        if (outputWindow != null && entry.toWindow)
                        {
                            outputWindowBuffer.Append(entry.message);
                        }
                    }
                    WriteToWindow(outputWindowBuffer, fileLogger);
                }

                if (fileLogger != null)
                {
                    fileLogger.Dispose();
                }
            }

            /// <summary>
            /// The flag is set first so Log and SetLoggingFolder stop enqueuing; Set then wakes a
            /// WaitOne that would otherwise block forever.
            /// </summary>
            public void Dispose()
            {
                if (!disposed)
                {
                    disposed = true;
                    cancellationToken.Cancel();
                    ready.Set();
                }
            }

            /// <summary>
            /// Routed through the queue so the switch happens on the worker thread, after every
            /// message queued before it.
            /// </summary>
            internal void SetLoggingFolder(string folder)
            {
                if (!disposed)
                {
                    messageQueue.Enqueue(new LogEntry { message = folder, changeLogFolder = true });
                    ready.Set();
                }
            }
        }

        /// <summary>
        /// The first Log call opens the file for appending as UTF-8 with AutoFlush, so each line is
        /// flushed as soon as it is written.
        /// </summary>
        private class FileLogger : IDisposable
        {
            public readonly string LogFile;
            private StreamWriter stream;
            private volatile bool disposed;

            /// <summary>
            /// If a file with the computed name already exists, the loop recomputes it, repeating
            /// until the clock reaches a second whose name is free.
            /// </summary>
            public FileLogger(string folder)
            {
                // Create a file to log into
                string processId = Process.GetCurrentProcess().Id.ToString();
                do
                {
                    // The hour is on a 24-hour clock, so morning and afternoon runs differ.
                    LogFile = Path.Combine(folder, string.Format("{0}.{1}.{2}.txt", VSPackage.LogFilePrefix, DateTime.Now.ToString("yyyy-MM-dd.HH-mm-ss"), processId));
                }
                while (File.Exists(LogFile));
            }


            public void Dispose()
            {
                if (!disposed)
                {
                    disposed = true;
                    if (stream != null)
                    {
                        stream.Close();
                        stream.Dispose();
                        stream = null;
                    }
                }
            }

            /// <summary>
            /// Exceptions from opening or writing go to the caller; WriteToLog catches them and
            /// reports them in the pane text.
            /// </summary>
            public void Log(string message)
            {
                if (stream == null)
                {
                    stream = new StreamWriter(LogFile, true, Encoding.UTF8);
                    stream.AutoFlush = true;
                }
                if (stream != null)
                {
                    // Each line is prefixed with the local time on a 24-hour clock, for example
                    // "[14:05:09] ".
                    stream.WriteLine(DateTime.Now.ToString("[HH:mm:ss] ") + message);
                }
            }
        }

        #endregion

        /// <summary>
        /// Not readonly because GetPane and CreatePane take it by ref.
        /// </summary>
        private Guid paneGuid = new Guid("53C11D7D-CC72-43BE-8DE2-3753BAAFFC7F"); // Unique identifier for Visual Studio output window
    }
}
