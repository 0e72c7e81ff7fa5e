/*
 * Yields running objects whose display names start with "RHAPSODY2." and whose application passes
 * a check, each parsed into a RunningRhapsodyInstance with the application attached. An
 * application already in the caller's array passes without being asked. Any other application must
 * answer AllowConnectionToVisualStudio with "true", compared case-insensitively.
 */
using rhapsody2;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement
{
    static class RunningObjects
    {
        static bool IsRhapsodyObjectName(string name)
        {
            return name.StartsWith("RHAPSODY2.");
        }

        static bool IsValidRhapsodyInstance(IRPApplication[] existing, IRPApplication app)
        {
            // Contains runs outside the try, so instances must not be null.
            if (existing.Contains(app))
                return true;

            try
            {
                RPCollection results = app.createNewCollection();
                app.ExecuteCommand("AllowConnectionToVisualStudio", null, out results);
                if (results != null && results.Count > 0)
                {
                    object value = results.Items.GetValue(1);
                    if (value is string)
                        return string.Compare((string)value, "true", true) == 0;
                }
            }
            catch
            {
            }

            // A null or empty result, a value that is not a string, or any exception from the
            // command all count as not allowed.
            return false;
        }

        public static IEnumerable<RunningRhapsodyInstance> GetRunning(IRPApplication[] instances)
        {
           // Lazy iterator: nothing is queried until the caller enumerates, and display names that
           // TryParse rejects are skipped.
           foreach(var item in NativeMethods.GetRunningObjectsByDisplayName(IsRhapsodyObjectName, app => IsValidRhapsodyInstance(instances, app)))
            {
                RunningRhapsodyInstance instance;
                if (RunningRhapsodyInstance.TryParse(item.Value, out instance))
                {
                    instance.app = item.Key;
                    yield return instance;
                }
            }
        }
    }
}
