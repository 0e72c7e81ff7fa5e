/*
 * Read-only description of one configuration: its own name and Guid, its component's name and
 * Guid, the owning project, the language, an id string and a 64-bit flag.
 */
using System;

namespace IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement
{
    public interface IRhapsodyConfiguration
    {
        string Guid { get; }

        string Name { get; }

        string ComponentName { get; }

        string ComponentGuid { get; }

        string ProjectName { get; }

        string FullName { get; }

        string RhapsodyId { get; }

        bool Rhapsody64Bit { get; }

        RhapsodyLanguage Language { get; }
    }
}
