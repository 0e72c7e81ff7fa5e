/*
 * Logging sink with five severities, from Error, which also accepts an exception, down to Trace.
 */
using System;

namespace IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement
{
    public interface IRhapsodyLogger
    {
        void Error(Exception exception);
        void Error(string message);
        void Warning(string message);
        void Info(string message);
        void Trace(string message);
    }
}
