/*
 * Adapts RhapsodyVersion.CompareTo to IComparer for sorting APIs; x must not be null.
 */
using System.Collections.Generic;

namespace IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement
{
    public class RhapsodyVersionComparer : IComparer<RhapsodyVersion>
    {
        public int Compare(RhapsodyVersion x, RhapsodyVersion y)
        {
            return x.CompareTo(y);
        }
    }
}
