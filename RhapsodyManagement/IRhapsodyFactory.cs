/*
 * Declares the entry point for finding and creating instances: lookups by instance id or
 * configuration Guid, creation of new or default instances, searches filtered by language arrays
 * and project name, and a list of configurations. It is disposable. Its events hand subscribers
 * the instance involved and come in two families: plain lifecycle notifications, and requests that
 * carry either a parsed message object from the Messages namespace or loose strings and an int.
 */
using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement.Messages;
using System;

namespace IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement
{
    public interface IRhapsodyFactory : IDisposable
    {
        RhapsodyVersion CurrentVersion { get; }

        IRhapsodyInstance FindById(string instanceId);
        IRhapsodyInstance FindByConfig(string ConfigurationGuid);
        /// <summary>
        /// Takes any number of configuration Guids through params and answers with configurations,
        /// not instances, unlike FindByConfig.
        /// </summary>
        IRhapsodyConfiguration[] FindByConfigs(params string[] ConfigurationGuid);
        IRhapsodyInstance NewInstance(RhapsodyLanguage language, string ProjectName);
        IRhapsodyInstance NewDefaultInstance();

        IRhapsodyInstance FindEmptyInstance(RhapsodyLanguage[] language, string ProjectName);
        IRhapsodyInstance FindProjectInstance(RhapsodyLanguage[] language, string ProjectName);

        IRhapsodyInstance Any();

        IRhapsodyConfiguration[] GetAllConfigurations(RhapsodyLanguage[] language);

        event Action<IRhapsodyInstance> NotifyProjectOpened;
        event Action<IRhapsodyInstance> NotifyProjectCreated;
        event Action<IRhapsodyInstance> NotifyProjectClosed;
        event Action<IRhapsodyInstance> NotifyRhapsodyClosing;
        event Action<IRhapsodyInstance> NotifyRhapsodyClosed;
        event Action<IRhapsodyInstance> NotifyRhapsodyOpened;
        event Action<IRhapsodyInstance> NotifyActiveConfigurationChanged;
        event Action<IRhapsodyInstance> NotifyActiveComponentChanged;

        /// <summary>
        /// Each of these events passes a message type whose Validate fills its derived values;
        /// Build, for example, carries a BuildMessage whose BuildType is Clean, Full or
        /// Incremental.
        /// </summary>
        event Action<IRhapsodyInstance, CreateProjectMessage> CreateProject;
        event Action<IRhapsodyInstance, ConfigInfoMessage> ConfigInfo;
        event Action<IRhapsodyInstance, RefreshMessage> Refresh;
        event Action<IRhapsodyInstance, BuildMessage> Build;
        event Action<IRhapsodyInstance, LocateMessage> Locate;
        /// <summary>
        /// Edit reuses LocateMessage, so its LineNumber is -1 when no parsable line number was
        /// sent.
        /// </summary>
        event Action<IRhapsodyInstance, LocateMessage> Edit;
        event Action<IRhapsodyInstance, SaveAllMessage> SaveAll;
        event Action<IRhapsodyInstance, BringToFrontMessage> BringToFront;
        event Action<IRhapsodyInstance, RemoveProjectMessage> RemoveProject;

        event Action<IRhapsodyInstance> OpenRunDialog;
        event Action<IRhapsodyInstance, string> SetActiveProject;
        event Action<IRhapsodyInstance, string> SetActiveConfiguration;
        event Action<IRhapsodyInstance> ConnectActiveProject;
        event Action<IRhapsodyInstance> DisconnectActiveProject;
        event Action<IRhapsodyInstance, string, string, int> LocateInRhapsody;
        event Action<IRhapsodyInstance, string, string> UpdateDocument;
        event Action<IRhapsodyInstance, string> SetTroubleshootingLogFolder;
        event Action<IRhapsodyInstance> SynchronizeActiveProject;
        event Action<IRhapsodyInstance> ExportActiveProject;
        event Action<IRhapsodyInstance, string> CloseVisualStudio;
    }
}
