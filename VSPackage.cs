/*
 * Is the package Visual Studio loads for the extension. Initialize builds the shared objects in a
 * fixed order, options page, logger, user-interface helper, then the factories, and hands the same
 * extension and notification objects to every command's Initialize. When the automation object or
 * the package version is unavailable, the command Initialize calls are skipped. Dispose releases
 * the extension and then the logger.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement;
using IBM.Rhapsody.VisualStudioExtension.Commands;
using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement;
#pragma warning disable VSTHRD010 // Invoke single-threaded types on Main thread


namespace IBM.Rhapsody.VisualStudioExtension
{
    /// <summary>
    /// Registers the package, its menu resource and the options page backed by
    /// GeneralOptionsPageGrid; the Guid attribute reads PackageGuidString.
    /// </summary>
    [Microsoft.VisualStudio.Shell.PackageRegistration(UseManagedResourcesOnly = true)]
    [InstalledProductRegistration("#110", "#112", "1.0", IconResourceID = 400)]
    [Guid(PackageGuidString)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [ProvideOptionPage(typeof(GeneralOptionsPageGrid), "IBM Rational Rhapsody", "General", 0, 0, true)]
    public sealed class VSPackage : Package
    {
        #region Package Members

        public const string PackageGuidString    = "0c3c13f5-ee2b-4f01-9ac9-236e89ac2dd0";
        private IRhapsodyExtensionForUI extension;
        private OutputWindowLogger logger;

        /// <summary>
        /// Start of every troubleshooting log file name; FileLogger appends the time and process
        /// id.
        /// </summary>
        internal const string LogFilePrefix = "RhapsodyVS2017";
        internal const string ManifestVersionStream = "IBM.Rhapsody.VisualStudioExtension.VS2017.VersionNumber.h";

        /// <summary>
        /// Default constructor. Inside this method you can place any initialization code that does not require
        /// any Visual Studio service because at this point the package object is created but
        /// not sited yet inside Visual Studio environment. The place to do all the other
        /// initialization is the Initialize method.
        /// </summary>
        public VSPackage()
        {
        }

        protected override void Initialize()
        {
            base.Initialize();

            // Without the automation object nothing else is created: no logger, no commands, and
            // Dispose later finds both fields null.
            EnvDTE80.DTE2 dte = GetService(typeof(Microsoft.VisualStudio.Shell.Interop.SDTE)) as EnvDTE80.DTE2;
            if(dte == null)
            {
                // Visual Studio is not in good shape
                return;
            }

            // GetDialogPage returns the page instance Visual Studio keeps, loaded with the saved
            // values, so the logger and factories read the same settings the user edits.
            GeneralOptionsPageGrid settings = (GeneralOptionsPageGrid)GetDialogPage(typeof(GeneralOptionsPageGrid));
            // Created before the version check so that a missing version can be reported.
            logger = new OutputWindowLogger(this, settings);
            UserNotification userNotification = new UserNotification(this, dte, settings, logger);
            RhapsodyVersion PackageVersion = CurrentRhapsodyVersion.CurrentVersion;
            if(PackageVersion == null)
            {
                logger.Error("Unable to get current Rhapsody extension version.");
            }
            else
            {
                logger.Info($"This extension works with Rhapsody of version {PackageVersion.ToString()} only. To use Visual Studio integration with other version of Rhapsody, install the corresponding version of the extension.");
            }

            if (settings != null && PackageVersion != null)
            {
                // We don't want to wait until C# is supported before creating the IRhapsodyExtension, because a C# user could have
                // started creating a C# project, before C# support is enabled. The file may then be open in Rhapsody already, which
                // will mean that the Connect command will not be enabled.
                IRhapsodyFactory rhapsodyFactory = RhapsodyManagerFactory.Create(settings, logger, PackageVersion);
                IVisualStudioManager visualStudioManager = VisualStudioManagerFactory.Create(dte, userNotification, new CppUserSettings(), logger);
                extension = RhapsodyExtensionFactory.Create(visualStudioManager, rhapsodyFactory);
                logger.Info("Supporting Visual Studio projects in C and C++.");


                // Every command receives the same extension and notification objects, so state
                // kept in the extension is shared by all of them.
                ConnectToRhapsodyCommand.Initialize(this, extension, userNotification);
                ConnectProjectToRhapsodyCommand.Initialize(this, extension, userNotification);
                ConnectProjectToRhapsodyDynamicCommand.Initialize(this, extension, userNotification);
                ConnectSolutionToRhapsodyDynamicCommand.Initialize(this, extension, userNotification);
                ActiveProjectComboCommand.Initialize(this, extension, userNotification);
                DisconnectFromRhapsodyCommand.Initialize(this, extension, userNotification);
                DisconnectProjectFromRhapsodyCommand.Initialize(this, extension, userNotification);
                DisconnectSolutionFromRhapsodyCommand.Initialize(this, extension, userNotification);
                ExportFileToRhapsodyCommand.Initialize(this, extension, userNotification);
                ExportToRhapsodyCommand.Initialize(this, extension, userNotification);
                ExportProjectToRhapsodyCommand.Initialize(this, extension, userNotification);
                ExportToRhapsodyManuallyCommand.Initialize(this, extension, userNotification);
                ExportProjectToRhapsodyManuallyCommand.Initialize(this, extension, userNotification);
                ExportSolutionToRhapsodyCommand.Initialize(this, extension, userNotification);
                RhapsodyConfigurationComboCommand.Initialize(this, extension, userNotification);
                OpenRhapsodyModelCommand.Initialize(this, extension, userNotification);
                OpenProjectRhapsodyModelCommand.Initialize(this, extension, userNotification);
                OpenSolutionRhapsodyModelCommand.Initialize(this, extension, userNotification);
                LocateInRhapsodyCommand.Initialize(this, extension, userNotification);
                SynchronizeCommand.Initialize(this, extension, userNotification);
                SynchronizeProjectCommand.Initialize(this, extension, userNotification);
                SynchronizeSolutionCommand.Initialize(this, extension, userNotification);
                EncodingConversionToolCommand.Initialize(this, extension, userNotification);
                SetAsActiveProjectCommand.Initialize(this, extension, userNotification);
            }
        }

        /// <summary>
        /// The extension is released before the logger, so logging still works while the extension
        /// is disposed; disposing the logger then stops its worker thread.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (extension != null)
                {
                    extension.Dispose();
                }
                if(logger != null)
                {
                    logger.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #endregion
    }
}
