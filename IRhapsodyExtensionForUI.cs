/*
 * Declares the operations a UI can run against named projects, the active project and the whole
 * solution, along with read-only state for the active project and the current Config. Most actions
 * come in groups covering these three scopes. Most of them also have a matching bool Can query
 * that takes the same kind of argument, so a caller can check it before running the action.
 * Listeners to the RefreshUI event get no data with it and must read the state again.
 */
using System;
using System.Linq.Expressions;
using System.Windows;

namespace IBM.Rhapsody.VisualStudioExtension {
  /// <summary>
  /// Extends IDisposable, so the code that creates an implementation is responsible for disposing
  /// it.
  /// </summary>
  public interface IRhapsodyExtensionForUI : IDisposable {
    /// <summary>
    /// The plain Action delegate carries no arguments, so handlers must query the properties and
    /// Get methods below to learn what changed.
    /// </summary>
    event Action RefreshUI;

    string[] GetActiveProjects();

    string ActiveProject { get; }

    bool HasActiveProject { get; }

    bool RhapsodyConfigurationEnabled { get; }
    Config RhapsodyConfiguration { get; }

    bool ActiveProjectEnabled { get; }

    Config[] GetProjectConfigurations(string ProjectName);

    Config[] GetActiveProjectConfigurations();

    Config[] GetNewComponentsForProjects(string[] ProjectNames);

    Config[] GetNewComponentsForSolution();

    /// <summary>
    /// Because the parameter is params, callers may pass one name, several names, or an existing
    /// string array.
    /// </summary>
    bool CanConnectProject(params string[] ProjectName);
    bool CanConnectActiveProject();
    bool CanConnectSolution(Config config);

    /// <summary>
    /// Config comes first because a params array must be the last parameter.
    /// </summary>
    void ConnectProject(Config config, params string[] ProjectNames);
    void ConnectActiveProject(bool silentMode);
    void ConnectSolution(Config config);

    bool CanDisconnect(params string[] ProjectName);
    bool CanDisconnectActiveProject();
    bool CanDisconnectSolution();

    void Disconnect(params string[] ProjectName);
    void DisconnectActiveProject(bool silentMode);
    void DisconnectSolution();

    bool CanExportProjects(params string[] ProjectName);
    bool CanExportActiveProject();
    bool CanExportSolution();

    void ExportSolution();
    void ExportProjects(string[] ProjectName);
    void ExportProject(string ProjectName);
    void ExportActiveProject(bool silentMode);
    void ExportProjectManually(string ProjectName);
    void ExportActiveProjectManually();

    bool CanExportFiles(params SelectedFile[] FileFullName);
    void ExportFiles(params SelectedFile[] FileFullName);

    bool CanSynchronizeProject(params string[] ProjectName);
    bool CanSynchronizeActiveProject();
    bool CanSynchronizeSolution();

    void SynchronizeProject(params string[] ProjectName);
    void SynchronizeActiveProject(bool silentMode);
    void SynchronizeSolution();

    bool CanLocateInRhapsody(string ProjectName, string FileFullName, int lineNumber);
    void LocateInRhapsody(string ProjectName, string FileFullName, int lineNumber);

    bool CanOpenRhapsodyModel(string ProjectName);
    bool CanOpenActiveProjectRhapsodyModel();
    bool CanOpenRhapsodySolutionModels();

    void OpenRhapsodySolutionModels();
    void OpenRhapsodyModel(string ProjectName);
    void OpenActiveProjectRhapsodyModel();

    bool CanOpenConvertToAnsiTool();

    /// <summary>
    /// Returns void despite the Async name, so callers get no task to await and cannot observe
    /// completion or errors through this signature.
    /// </summary>
    void SetActiveProjectAsync(string projectName);
    void SetRhapsodyConfigurationAsync(Config config);
  }
}
