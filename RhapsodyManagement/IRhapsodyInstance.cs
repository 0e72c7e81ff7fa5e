/*
 * Declares the operations on one running instance: identity and bitness, configuration lookup and
 * creation, model opening, and connecting or disconnecting configurations to C, C++ or C#
 * projects. It also covers export, roundtrip and code-generation state, and navigation between
 * files and the model. Several queries return their values through out parameters. The DMCA
 * members pair a DmcaMode property with an UpdateDmcaMode method.
 */
using System;

namespace IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement
{
    public interface IRhapsodyInstance
    {
        string Id { get; }

        RhapsodyVersion Version { get; }

        bool Is64Bit { get; }

        IRhapsodyConfiguration CreateNewComponentAndConfiguration(string Name);
        IRhapsodyConfiguration CreateNewConfiguration(string ComponentGuid, string Name);
        IRhapsodyConfiguration ActiveConfiguration { get; }
        bool HasConfiguration(string ConfigurationGuid);
        bool HasModel();
        void OpenModel(string path);
        void SetActiveProject(string ProjectName);
        RhapsodyLanguage Language { get; }
        string ActiveConfigurationGuid { get; }
        /// <summary>
        /// Both extension lists come back through out parameters rather than a return value, one
        /// for specification files and one for implementation files.
        /// </summary>
        void GetCorCppExtensions(IRhapsodyConfiguration configuration, out string[] SpecificationExtensions, out string[] ImplementationExtensions);
        void GetConnectedVisualStudioProject(IRhapsodyConfiguration configuration, out string solutionFile, out string projectDirectory);
        /// <summary>
        /// Returns a bool alongside four out strings: generation scheme, entry point, build type
        /// and CPU.
        /// </summary>
        bool GetCorCppEntryPoint(IRhapsodyConfiguration configuration, out string MainGenerationScheme, out string EntryPoint, out string BuildType, out string CPU);
        string ActiveProjectFullPath { get; }
        string ActiveProjectName { get; }
        IRhapsodyConfiguration[] GetConfigurations();
        IRhapsodyConfiguration GetConfiguration(string guid);
        bool LocateInRhapsody(string filePath, int lineNumber);
        ConnectionResponse ConnectCorCpp(IRhapsodyConfiguration config, CorCppConnectionRequest request);
        ConnectionResponse ConnectCSharp(IRhapsodyConfiguration config, CSharpConnectionRequest request);

        void Disconnect(string configGuid);

        void BringRhapsodyToFront();
        void SynchronizeConfiguration(string configurationGuid);
        
        void SetActiveConfiguration(string Guid);
        
        bool ExportCppProject(ExportCppProjectRequest request);
        bool ExportCSharpProject(ExportCSharpProjectRequest request);

        bool ExportCppProjectManually(ExportCppProjectRequest request);
        bool ExportCSharpProjectManually(ExportCSharpProjectRequest request);
        void SendCreateProjectResponse(CreateVisualStudioProjectResponse response);

        RhapsodyDmcaMode DmcaMode { get; }
        void UpdateDmcaMode();
        bool IsRoundtripEnabled { get; }
        bool IsCodeGenerationEnabled { get; }
        /// <summary>
        /// Takes new and existing files as separate arrays; RhapsodyCommands.RoundtripFiles sends
        /// one list per call with a flag saying which kind it is.
        /// </summary>
        void RoundtripFiles(string configGuid, string[] newFiles, string[] existingFiles);

        string[] GetGeneratedFiles(string configGuid);

        string GetFolderConnectedToRhapsody(string configGuid);
        void GenerateFile(string filePath);

        bool CleanTagsOnDisconnect(IRhapsodyConfiguration configuration);
    }
}
