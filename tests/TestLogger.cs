using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement;
using Xunit;

/// <summary>
/// Keeps what the extension logs, each line with its level, and waits for lines logged from the
/// extension's worker threads.
/// </summary>
public class TestLogger : IRhapsodyLogger
{
    private readonly List<string> lines = new List<string>();

    public string[] Lines
    {
        get { lock (lines) return lines.ToArray(); }
    }

    private void Add(string line)
    {
        lock (lines)
            lines.Add(line);
    }

    public void Error(Exception exception) => Add("ERROR: " + exception.Message);
    public void Error(string message) => Add("ERROR: " + message);
    public void Warning(string message) => Add("WARNING: " + message);
    public void Info(string message) => Add(message);
    public void Trace(string message) => Add("TRACE: " + message);

    /// <summary>The first line that contains the text, once it is logged.</summary>
    public string WaitFor(string text) => Wait.For(() => Lines.FirstOrDefault(x => x.Contains(text)), "a log line with: " + text + "\n" + string.Join("\n", Lines));
}

public static class Wait
{
    /// <summary>Waits until the value is there; fails after ten seconds.</summary>
    public static T For<T>(Func<T> value, string what) where T : class
    {
        for (int i = 0; i < 200; i++)
        {
            T result = value();
            if (result != null)
                return result;
            Thread.Sleep(50);
        }
        Assert.Fail("Timed out waiting for " + what);
        return null;
    }

    public static void Until(Func<bool> condition, string what) => For(() => condition() ? "" : null, what);
}
