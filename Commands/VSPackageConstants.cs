/*
 * Numeric command IDs used across the commands. Each command pairs its ID with the CommandSet GUID
 * to form the CommandID it adds to the menu command service. Two commands with the same value
 * would compete for one menu slot.
 */
using System;

namespace IBM.Rhapsody.VisualStudioExtension.Commands
{
    internal static class VSPackageConstants
    {
        public const int ConnectToRhapsodyCommandId = 4354;
        public const int ConnectProjectToRhapsodyCommandId = 4355;
        /// <summary>
        /// The dynamic menus also own the IDs after their root, one per list entry. For example,
        /// three configurations occupy 16384 to 16386, so no other ID may fall in that range.
        /// </summary>
        public const int ConnectProjectToRhapsodyDynamicCommandId = 16384;
        /// <summary>
        /// Same rule as the other dynamic root: 20480 plus the number of offered components must
        /// stay clear of other IDs.
        /// </summary>
        public const int ConnectSolutionToRhapsodyDynamicCommandId = 20480;

        public const int OpenRhapsodyModelCommandId = 4368;
        public const int OpenProjectRhapsodyModelCommandId = 4369;
        public const int OpenSolutionRhapsodyModelCommandId = 4370;

        public const int RhapsodyConfigurationComboCommandId = 4384;
        /// <summary>
        /// The combo and its list have separate IDs, and both are passed to ComboCommandBase.
        /// </summary>
        public const int RhapsodyConfigurationComboListCommandId = 4400; // id of the combo list

        public const int ActiveProjectComboCommandId = 4416;
        public const int ActiveProjectComboListCommandId = 4433; // id of the combo list

        public const int DisconnectFromRhapsodyCommandId = 4448;
        public const int DisconnectProjectFromRhapsodyCommandId = 4449;
        public const int DisconnectSolutionFromRhapsodyCommandId = 4450;

        public const int LocateInRhapsodyCommandId = 4464;

        public const int ExportToRhapsodyCommandId = 4480;
        public const int ExportFileToRhapsodyCommandId = 4481;
        public const int ExportProjectToRhapsodyCommandId = 4482;

        public const int ExportToRhapsodyManuallyCommandId = 4496;
        public const int ExportProjectToRhapsodyManuallyCommandId = 4497;

        public const int SynchronizeCommandId = 4608;
        public const int SetAsActiveProjectCommandId = 4624;
        public const int ExportSolutionToRhapsodyCommandId = 4640;

        /// <summary>
        /// Declared out of numeric order; the three synchronize commands take 4608 to 4610.
        /// </summary>
        public const int SynchronizeSolutionCommandId = 4610;
        public const int SynchronizeProjectCommandId = 4609;

        public const int EncodingConversionToolCommandId = 4864;

        // Guid used everywhere
        public static readonly Guid CommandSet = new Guid("95ce06e0-288b-412c-aeb9-4b551c4719dd");
    }
}
