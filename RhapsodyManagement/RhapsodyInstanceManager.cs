using rhapsody2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement
{
    /// <summary>
    /// Keeps one RhapsodyInstance for each running Rhapsody of the supported version. A worker
    /// thread reads the Running Object Table every second: an instance that appears raises
    /// RhapsodyOpened, one that leaves the table or fails raises RhapsodyClosed. Another version
    /// is ignored.
    /// </summary>
    internal class RhapsodyInstanceManager : IDisposable
    {
        private const string RHAPSODY_PROG_ID = "Rhapsody2.Application";
        private static readonly TimeSpan SCAN_INTERVAL = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan START_TIMEOUT = TimeSpan.FromSeconds(60);

        public event Action<IRhapsodyInstance> RhapsodyOpened;
        public event Action<IRhapsodyInstance> RhapsodyClosed;

        private readonly RhapsodyInstanceFactory factory;
        private readonly IRhapsodyUserSettings userSettings;
        private readonly IRhapsodyLogger logger;
        private readonly RhapsodyVersion currentVersion;
        /// <summary>
        /// Each known instance with the application it wraps. Guarded by syncRoot, which also keeps
        /// scans from overlapping.
        /// </summary>
        private readonly Dictionary<RhapsodyInstance, IRPApplication> instances = new Dictionary<RhapsodyInstance, IRPApplication>();
        private readonly HashSet<string> ignored = new HashSet<string>();
        private readonly object syncRoot = new object();
        private readonly EventWaitHandle stop = new ManualResetEvent(false);
        private volatile bool disposed;
        private bool scanFailed;

        public RhapsodyInstanceManager(RhapsodyInstanceFactory factory, IRhapsodyUserSettings userSettings, IRhapsodyLogger logger, RhapsodyVersion currentVersion)
        {
            this.factory = factory;
            this.userSettings = userSettings;
            this.logger = logger;
            this.currentVersion = currentVersion;
            // The first scan waits one interval, so the factory has finished its constructor and
            // subscribed to the events before any instance is reported.
            new Thread(Work).Start();
        }

        private void Work()
        {
            while (!stop.WaitOne(SCAN_INTERVAL))
            {
                Scan();
            }
        }

        /// <summary>
        /// Brings the list in line with the Running Object Table. The events are raised after the
        /// lock is released.
        /// </summary>
        private void Scan()
        {
            var opened = new List<RhapsodyInstance>();
            var closed = new List<RhapsodyInstance>();
            lock (syncRoot)
            {
                if (disposed)
                {
                    return;
                }

                RunningRhapsodyInstance[] running;
                try
                {
                    running = RunningObjects.GetRunning(instances.Values.ToArray()).ToArray();
                    scanFailed = false;
                }
                catch (Exception ex)
                {
                    // Reported once, not at every scan.
                    if (!scanFailed)
                    {
                        logger.Error($"Unable to read the running Rhapsody instances: {ex.Message}");
                        scanFailed = true;
                    }
                    return;
                }

                foreach (var item in running)
                {
                    if (instances.Keys.Any(x => x.Id == item.Id))
                    {
                        continue;
                    }
                    if (item.Version.IsSupported(currentVersion))
                    {
                        logger.Trace($"Found a running Rhapsody instance '{item.Id}'.");
                        var instance = new RhapsodyInstance(factory, item, logger);
                        instances.Add(instance, item.app);
                        opened.Add(instance);
                    }
                    else if (ignored.Add(item.Id))
                    {
                        logger.Trace($"Ignoring the running Rhapsody instance '{item.Id}', its version {item.Version} is not supported.");
                    }
                }

                foreach (var instance in instances.Keys.ToArray())
                {
                    if (instance.IsDisposed || !running.Any(x => x.Id == instance.Id))
                    {
                        logger.Trace($"The Rhapsody instance '{instance.Id}' is no longer running.");
                        instances.Remove(instance);
                        instance.Dispose();
                        closed.Add(instance);
                    }
                }
            }

            foreach (var instance in closed)
            {
                RhapsodyClosed?.Invoke(instance);
            }
            foreach (var instance in opened)
            {
                RhapsodyOpened?.Invoke(instance);
            }
        }

        /// <summary>
        /// Starts Rhapsody through COM activation and waits until it runs. A null progId starts
        /// Rhapsody2.Application; a null rhapsody64Bit follows the Prefer64BitRhapsody setting. The
        /// new instance starts in the given language and is marked as opened for projectName.
        /// </summary>
        public IRhapsodyInstance RunRhapsody(string progId, RhapsodyLanguage language, bool? rhapsody64Bit, string projectName)
        {
            bool x64 = rhapsody64Bit ?? userSettings.Prefer64BitRhapsody;
            logger.Info($"Starting {(x64 ? "64" : "32")}-bit Rhapsody {currentVersion}.");
            IRPApplication app;
            try
            {
                app = NativeMethods.CreateApplication(progId ?? RHAPSODY_PROG_ID, x64);
                string languageName = GetLanguageName(language);
                if (languageName != null)
                {
                    app.Language = languageName;
                }
            }
            catch (Exception ex)
            {
                logger.Error($"Failed to start Rhapsody: {ex.Message}");
                return null;
            }

            DateTime deadline = DateTime.Now + START_TIMEOUT;
            do
            {
                Scan();
                RhapsodyInstance instance = null;
                lock (syncRoot)
                {
                    instance = instances.FirstOrDefault(x => x.Value == app).Key;
                }
                if (instance != null)
                {
                    instance.OpenedForProject = projectName;
                    return instance;
                }
            }
            while (!disposed && !stop.WaitOne(TimeSpan.FromMilliseconds(200)) && DateTime.Now < deadline);

            logger.Error($"The started Rhapsody did not register as a running Rhapsody {currentVersion} instance.");
            return null;
        }

        /// <summary>
        /// The language as Rhapsody names it; null for Unknown.
        /// </summary>
        private static string GetLanguageName(RhapsodyLanguage language)
        {
            switch (language)
            {
                case RhapsodyLanguage.C: return "C";
                case RhapsodyLanguage.Cpp: return "C++";
                case RhapsodyLanguage.CSharp: return "C#";
                case RhapsodyLanguage.Java: return "Java";
                case RhapsodyLanguage.Ada: return "Ada";
                default: return null;
            }
        }

        /// <summary>
        /// The lookups below see only instances that are still usable.
        /// </summary>
        public IEnumerable<RhapsodyInstance> All()
        {
            lock (syncRoot)
            {
                return instances.Keys.Where(x => !x.IsDisposed).ToArray();
            }
        }

        public RhapsodyInstance FirstOrDefault(Func<RhapsodyInstance, bool> predicate)
        {
            return All().FirstOrDefault(predicate);
        }

        public IEnumerable<RhapsodyInstance> Where(Func<RhapsodyInstance, bool> predicate)
        {
            return All().Where(predicate).ToArray();
        }

        /// <summary>
        /// The first instance, or null when none runs.
        /// </summary>
        public RhapsodyInstance Any()
        {
            return All().FirstOrDefault();
        }

        public void Dispose()
        {
            lock (syncRoot)
            {
                if (!disposed)
                {
                    disposed = true;
                    stop.Set();
                    foreach (var instance in instances.Keys)
                    {
                        instance.Dispose();
                    }
                    instances.Clear();
                }
            }
        }
    }
}
