/*
 * Parses an instance's display name into its version, process id and bitness; TryParse does not
 * assign app.
 */
using rhapsody2;
using System;

namespace IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement
{
    /// <summary>
    /// Tuple class containing various Rhapsody properties with a reference to an application instance.
    /// </summary>
    internal class RunningRhapsodyInstance
    {
        public IRPApplication app;
        public int ProcessID;
        public RhapsodyVersion Version;
        public bool Is64Bit;
        public string Id;

        public static bool TryParse(string displayName, out RunningRhapsodyInstance instance)
        {
            instance = null;
            String[] parts = displayName.SplitNoEmpty(new char[] { '.', ':' });
            if (parts.Length != 7 && parts.Length != 6)
                return false;

            if (!UInt16.TryParse(parts[1], out ushort major))
                return false;

            if (!UInt16.TryParse(parts[2], out ushort minor))
                return false;

            if (!UInt16.TryParse(parts[3], out ushort maintenance))
                return false;

            if (!UInt16.TryParse(parts[4], out ushort build))
                return false;

            if (!int.TryParse(parts[5], out int pid))
                return false;

            instance = new RunningRhapsodyInstance()
            {
                Id = displayName,
                Version = new RhapsodyVersion(major, minor, maintenance, build, 0),
                ProcessID = pid,
                Is64Bit = (parts.Length == 7 ? parts[6] == "x64" : false)
            };

            return true;
        }
    }
}
