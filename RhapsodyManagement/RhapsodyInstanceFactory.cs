/*
 * Tracks running Rhapsody instances through an instance manager and answers lookups over them by
 * id, configuration GUID, language and project name; after Dispose every lookup returns null or an
 * empty array. Instances call the internal Invoke methods, and each one raises the matching public
 * event synchronously. The project open, create and close paths first update or reset the
 * instance's DmcaMode. The manager's opened and closed events are forwarded as
 * NotifyRhapsodyOpened and NotifyRhapsodyClosed. AddMessage hands work to a MessageHandler, so it
 * runs on that handler's thread rather than the caller's.
 */
using System;
using System.Linq;
using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement.Messages;

namespace IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement
{
    internal class RhapsodyInstanceFactory : IRhapsodyFactory, IDisposable
    {
        #region IRhapsodyFactory Events

        /// <summary>
        /// Most of these events are raised only through the Invoke methods below;
        /// NotifyRhapsodyOpened and NotifyRhapsodyClosed come from the instance manager instead.
        /// Locate and Edit carry the same LocateMessage type.
        /// </summary>
        public event Action<IRhapsodyInstance> NotifyProjectOpened;
        public event Action<IRhapsodyInstance> NotifyProjectCreated;
        public event Action<IRhapsodyInstance> NotifyProjectClosed;
        public event Action<IRhapsodyInstance> NotifyRhapsodyClosing;
        public event Action<IRhapsodyInstance> NotifyRhapsodyClosed;
        public event Action<IRhapsodyInstance> NotifyRhapsodyOpened;
        public event Action<IRhapsodyInstance> NotifyActiveConfigurationChanged;
        public event Action<IRhapsodyInstance> NotifyActiveComponentChanged;
        public event Action<IRhapsodyInstance, CreateProjectMessage> CreateProject;
        public event Action<IRhapsodyInstance, ConfigInfoMessage> ConfigInfo;
        public event Action<IRhapsodyInstance, RefreshMessage> Refresh;
        public event Action<IRhapsodyInstance, BuildMessage> Build;
        public event Action<IRhapsodyInstance, LocateMessage> Locate;
        public event Action<IRhapsodyInstance, LocateMessage> Edit;
        public event Action<IRhapsodyInstance, SaveAllMessage> SaveAll;
        public event Action<IRhapsodyInstance, BringToFrontMessage> BringToFront;
        public event Action<IRhapsodyInstance, RemoveProjectMessage> RemoveProject;
        public event Action<IRhapsodyInstance> OpenRunDialog;
        public event Action<IRhapsodyInstance, string> SetActiveProject;
        public event Action<IRhapsodyInstance, string> SetActiveConfiguration;
        public event Action<IRhapsodyInstance> ConnectActiveProject;
        public event Action<IRhapsodyInstance> DisconnectActiveProject;
        public event Action<IRhapsodyInstance, string, string, int> LocateInRhapsody;
        public event Action<IRhapsodyInstance, string, string> UpdateDocument;
        public event Action<IRhapsodyInstance, string> SetTroubleshootingLogFolder;
        public event Action<IRhapsodyInstance, string> CloseVisualStudio;
        public event Action<IRhapsodyInstance> SynchronizeActiveProject;
        public event Action<IRhapsodyInstance> ExportActiveProject;
        #endregion IRhapsodyFactory Events

        /// <summary>
        /// Holds the known instances; every lookup below enumerates it, and it is given this
        /// factory when it is built.
        /// </summary>
        private readonly RhapsodyInstanceManager instanceManager;
        private readonly MessageHandler messageHandler;
        private readonly IRhapsodyLogger logger;

        /// <summary>
        /// Read without a lock by every lookup; volatile makes the write from Dispose on one thread
        /// visible to lookups on another.
        /// </summary>
        private volatile bool disposed = false;

        public RhapsodyVersion CurrentVersion { get; private set; }

        /// <summary>
        /// The manager is built before messageHandler is assigned, so nothing that runs during the
        /// manager's construction can use AddMessage yet. Creating the MessageHandler also starts
        /// its worker thread.
        /// </summary>
        public RhapsodyInstanceFactory(IRhapsodyUserSettings userSettings, IRhapsodyLogger logger, RhapsodyVersion currentVersion)
        {
            this.logger = logger;
            instanceManager = new RhapsodyInstanceManager(this, userSettings, logger, currentVersion);
            instanceManager.RhapsodyClosed += InstanceManager_RhapsodyClosed;
            instanceManager.RhapsodyOpened += InstanceManager_RhapsodyOpened;
            messageHandler = new MessageHandler(logger);
            CurrentVersion = currentVersion;
        }


        /// <summary>
        /// Relays the manager's notification; with no subscribers the null-conditional call does
        /// nothing.
        /// </summary>
        private void InstanceManager_RhapsodyOpened(IRhapsodyInstance rhapsody)
        {
            NotifyRhapsodyOpened?.Invoke(rhapsody);
        }

        private void InstanceManager_RhapsodyClosed(IRhapsodyInstance rhapsody)
        {
            NotifyRhapsodyClosed?.Invoke(rhapsody);
        }

        #region Exposed API for Instances

        /// <summary>
        /// The flag is set before teardown, so lookups that arrive meanwhile already return null or
        /// empty; a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                instanceManager.Dispose();
                messageHandler.Dispose();
            }
        }

        /// <summary>
        /// Returns as soon as the action is queued; it runs later on the handler's thread in queue
        /// order, and any exception it throws is logged there instead of reaching the caller.
        /// </summary>
        internal void AddMessage(Action action)
        {
            messageHandler.AddMessage(action);

        }

        #endregion Exposed API for Instances

        #region IRhapsodyFactory

        public IRhapsodyInstance FindById(string instanceId)
        {
            if (disposed)
            {
                return null;
            }
            // String == is an ordinal comparison; null is returned when no Id matches.
            return instanceManager.FirstOrDefault(x => x.Id == instanceId);
        }

        public IRhapsodyInstance FindByConfig(string ConfigurationGuid)
        {
            if (disposed)
            {
                return null;
            }
             // First instance that reports having a configuration with this GUID, or null.
             return instanceManager.FirstOrDefault(x => x.HasConfiguration(ConfigurationGuid));
        }

        public IRhapsodyConfiguration[] FindByConfigs(params string[] ConfigurationGuid)
        {
            if (disposed)
            {
                return Array.Empty<IRhapsodyConfiguration>();
            }
            // Collects the configurations of every instance into one array, then maps each
            // requested GUID, in the order given, to its first match and drops GUIDs with no
            // match. Example: asking for a, x, b where only a and b exist yields [a, b]; asking
            // for a twice yields it twice.
            var configs = instanceManager.All().SelectMany(x => x.GetConfigurations()).ToArray() ?? Array.Empty<IRhapsodyConfiguration>();
            return ConfigurationGuid.Select(x => configs.FirstOrDefault(y => y.Guid == x)).Where(x => x != null).ToArray();
        }

        public IRhapsodyInstance NewInstance(RhapsodyLanguage language, string ProjectName)
        {
            if (disposed)
            {
                return null;
            }
            
            return instanceManager.RunRhapsody(null, language, null, ProjectName);
        }

        public IRhapsodyInstance NewDefaultInstance()
        {
            if (disposed)
            {
                return null;
            }
            // Same as NewInstance, but with RhapsodyLanguage.Unknown and no project name.
            return instanceManager.RunRhapsody(null, RhapsodyLanguage.Unknown, null, null);
        }

        /// <summary>
        /// Picks the first instance whose language is in the list and that has no model, and claims
        /// it by setting OpenedForProject, so a later FindProjectInstance with the same name and a
        /// matching language returns it. A null array returns null; an empty one matches nothing.
        /// </summary>
        public IRhapsodyInstance FindEmptyInstance(RhapsodyLanguage[] language, string ProjectName)
        {
            if (disposed)
            {
                return null;
            }
            if (language == null)
            {
                return null;
            }
            var instance = instanceManager.FirstOrDefault(x => language.Contains(x.Language) && !x.HasModel());
            if (instance != null)
            {
                instance.OpenedForProject = ProjectName;
            }
            return instance;
        }

        public IRhapsodyInstance FindProjectInstance(RhapsodyLanguage[] language, string ProjectName)
        {
            if (disposed)
            {
                return null;
            }
            // language must not be null: Contains on a null array throws ArgumentNullException as
            // soon as an instance is checked. A null ProjectName matches instances whose
            // OpenedForProject is null.
            return instanceManager.FirstOrDefault(x => language.Contains(x.Language) && x.OpenedForProject == ProjectName);
        }

        /// <summary>
        /// Returns an instance from the manager's own Any method, not a bool, or null after
        /// Dispose.
        /// </summary>
        public IRhapsodyInstance Any()
        {
            if (disposed)
            {
                return null;
            }
            return instanceManager.Any();
        }

        public IRhapsodyConfiguration[] GetAllConfigurations(RhapsodyLanguage[] language)
        {
            if (disposed)
            {
                return Array.Empty<IRhapsodyConfiguration>();
            }
            // Flattens the configurations of each instance whose language is in the list; language
            // has the same non-null precondition as in FindProjectInstance.
            return instanceManager.Where(x => language.Contains(x.Language)).SelectMany(x => x.GetConfigurations()).ToArray()
                ?? Array.Empty<IRhapsodyConfiguration>();
        }


        #endregion IRhapsodyFactory


        #region Instances Calls

        /// <summary>
        /// Each Invoke method raises its event synchronously, so handlers run on the calling
        /// instance's thread and a handler's exception propagates back to that caller.
        /// </summary>
        internal void InvokeCreateProject(RhapsodyInstance instance, CreateProjectMessage message)
        {
            CreateProject?.Invoke(instance, message);
        }

        internal void InvokeConfigInfo(RhapsodyInstance instance, ConfigInfoMessage message)
        {
            ConfigInfo?.Invoke(instance, message);
        }

        internal void InvokeRefresh(RhapsodyInstance instance, RefreshMessage message)
        {
            Refresh?.Invoke(instance, message);
        }

        internal void InvokeBuild(RhapsodyInstance instance, BuildMessage message)
        {
            Build?.Invoke(instance, message);
        }

        internal void InvokeLocate(RhapsodyInstance instance, LocateMessage message)
        {
            Locate?.Invoke(instance, message);
        }
        internal void InvokeEdit(RhapsodyInstance instance, LocateMessage message)
        {
            Edit?.Invoke(instance, message);
        }

        internal void InvokeSaveAll(RhapsodyInstance instance, SaveAllMessage message)
        {
            SaveAll?.Invoke(instance, message);
        }

        internal void InvokeBringToFront(RhapsodyInstance instance, BringToFrontMessage message)
        {
            BringToFront?.Invoke(instance, message);
        }

        internal void InvokeRemoveProject(RhapsodyInstance instance, RemoveProjectMessage message)
        {
            RemoveProject?.Invoke(instance, message);
        }

        internal void InvokeOpenRunDialog(RhapsodyInstance instance)
        {
            OpenRunDialog?.Invoke(instance);
        }

        internal void InvokeNotifyProjectOpened(RhapsodyInstance instance)
        {
            // DmcaMode is refreshed before notifying, so handlers already see the updated mode.
            instance.UpdateDmcaMode();
            NotifyProjectOpened?.Invoke(instance);
        }

        internal void InvokeNotifyProjectCreated(RhapsodyInstance instance)
        {
            instance.UpdateDmcaMode();
            NotifyProjectCreated?.Invoke(instance);
        }

        internal void InvokeNotifyProjectClosed(RhapsodyInstance instance)
        {
            // The mode is reset to None before handlers run.
            instance.DmcaMode = RhapsodyDmcaMode.None;
            NotifyProjectClosed?.Invoke(instance);
        }

        internal void InvokeNotifyRhapsodyClosed(RhapsodyInstance instance)
        {
            // Resets DmcaMode and raises NotifyRhapsodyClosing; NotifyRhapsodyClosed is raised
            // separately from the manager's RhapsodyClosed event.
            instance.DmcaMode = RhapsodyDmcaMode.None;
            NotifyRhapsodyClosing?.Invoke(instance);
        }

        internal void InvokeNotifyActiveConfigurationChanged(RhapsodyInstance instance)
        {
            NotifyActiveConfigurationChanged?.Invoke(instance);
        }

        internal void InvokeNotifyActiveComponentChanged(RhapsodyInstance instance)
        {
            NotifyActiveComponentChanged?.Invoke(instance);
        }

        internal void InvokeSetActiveProject(RhapsodyInstance instance, string projectName)
        {
            SetActiveProject?.Invoke(instance, projectName);
        }

        internal void InvokeSetActiveConfiguration(RhapsodyInstance instance, string configurationFullName)
        {
            SetActiveConfiguration?.Invoke(instance, configurationFullName);
        }

        internal void InvokeConnectActiveProject(RhapsodyInstance instance)
        {
            ConnectActiveProject?.Invoke(instance);
        }

        internal void InvokeLocateInRhapsody(RhapsodyInstance instance, string projectName, string file, int location)
        {
            LocateInRhapsody?.Invoke(instance, projectName, file, location);
        }

        internal void InvokeUpdateDocument(RhapsodyInstance instance, string file, string content)
        {
            UpdateDocument?.Invoke(instance, file, content);
        }
        internal void InvokeCloseVisualStudio(RhapsodyInstance instance, string solutionFile)
        {
            CloseVisualStudio?.Invoke(instance, solutionFile);
        }

        internal void InvokeSetTroubleshootingLogFolder(RhapsodyInstance instance, string folder)
        {
            SetTroubleshootingLogFolder?.Invoke(instance, folder);
        }

        internal void InvokeSynchronizeActiveProject(RhapsodyInstance instance)
        {
            SynchronizeActiveProject?.Invoke(instance);
        }

        internal void InvokeExportActiveProject(RhapsodyInstance instance)
        {
            ExportActiveProject?.Invoke(instance);
        }

        internal void InvokeDisconnectActiveProject(RhapsodyInstance instance)
        {
            DisconnectActiveProject?.Invoke(instance);
        }
        #endregion Instances Calls
    }
}
