using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Example;
/// <summary>
/// The example's session on a copy of example/Demo: Visual Studio with the package, the options
/// given, and what the hosts print. Each Do starts a new stretch of output that WaitFor searches.
/// </summary>
public sealed class Session : IDisposable
{
    private static readonly string Demo = Path.Combine(Path.GetDirectoryName(typeof(Session).Assembly.Location), "..", "..", "..", "..", "example", "Demo");
    public readonly Output Output = new Output();
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "demo-" + Path.GetRandomFileName());
    public readonly string Settings;
    public Host Host { get; private set; }
    private int mark;

    /// <param name="rhapsodyFirst">Starts Rhapsody with the model before Visual Studio.</param>
    public Session(bool open = true, string options = "OutputWindowLoggingLevel=Troubleshooting", bool rhapsodyFirst = false)
    {
        foreach (string file in Directory.GetFiles(Demo, "*", SearchOption.AllDirectories))
        {
            string copy = Path.Combine(Folder, file.Substring(Demo.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            System.IO.File.Copy(file, copy);
        }
        Settings = Path.Combine(Folder, "settings");
        Directory.CreateDirectory(Settings);
        System.IO.File.WriteAllText(Path.Combine(Settings, "IBM.Rhapsody.VisualStudioExtension.GeneralOptionsPageGrid.txt"), options.Replace(' ', '\n'));
        Start(open, rhapsodyFirst);
    }

    public void Start(bool open = true, bool rhapsodyFirst = false)
    {
        mark = Output.Count;
        Host = new Host(Output, open ? File("Demo.sln") : null, Settings, rhapsodyFirst ? File("Model/Demo.rpy") : null);
    }

    /// <summary>A file of the copy.</summary>
    public string File(string relativePath) => Path.Combine(Folder, relativePath);

    /// <summary>Puts the demo's file of the project back: it has no connection saved.</summary>
    public void Forget(string project) => System.IO.File.Copy(Path.Combine(Demo, project, project + ".vcxproj"), File($"{project}/{project}.vcxproj"), true);

    public void Do(params string[] lines)
    {
        mark = Output.Count;
        foreach (string line in lines)
            Host.Execute(line);
    }

    /// <summary>The first line since the last Do that contains the text.</summary>
    public string WaitFor(string text) => Wait.For(() => Output.Since(mark).FirstOrDefault(x => x.Contains(text)), $"'{text}' in:\n{string.Join("\n", Output.Since(mark))}");

    /// <summary>Repeats a query, which changes nothing, until its output has the text.</summary>
    public void Until(string line, string text) => Wait.Until(() => { Do(line); return Output.Since(mark).Any(x => x.Contains(text)); }, $"'{text}' after {line}:\n{string.Join("\n", Output.Since(mark))}");

    /// <summary>Starts Rhapsody with the demo model, and waits until the extension has found it.</summary>
    public void StartRhapsody()
    {
        Do("rhapsody start");
        WaitFor("Found a running Rhapsody instance");
        Do($"rhapsody open {File("Model/Demo.rpy")}");
        WaitFor("Received Rhapsody message 'OnRhapsodyEvent'.'ProjectOpened'.");
        // The model's configurations are offered for reconnection: until that has run, the
        // commands are disabled.
        WaitFor("GetProperty 'VisualStudio.DefaultEnvironments.CleanIDETagsWhileDisconnect'");
    }

    /// <summary>Connects the active project, App, to the configuration Demo.DemoExe.Debug.</summary>
    public void ConnectApp()
    {
        StartRhapsody();
        Until("combo RhapsodyConfigurationCombo", "3: Demo.DemoExe.Debug (Cpp)");
        Do("combo RhapsodyConfigurationCombo 3");
        Until("combo RhapsodyConfigurationCombo", "Rhapsody configuration: Debug (enabled)");
        Do("menu ConnectToRhapsody", "answer OK");
        WaitFor("The project 'App' was successfully connected to the Rhapsody model configuration 'Demo.DemoExe.Debug'.");
    }

    public void Dispose()
    {
        Host.Dispose();
        try
        {
            Directory.Delete(Folder, true);
        }
        catch (IOException)
        {
        }
    }
}

/// <summary>The lines written, kept for the test.</summary>
public class Output : TextWriter
{
    private readonly List<string> lines = new List<string>();
    private readonly StringBuilder line = new StringBuilder();

    public override Encoding Encoding => Encoding.UTF8;

    public int Count
    {
        get { lock (lines) return lines.Count; }
    }

    public string[] Since(int index)
    {
        lock (lines) return lines.Skip(index).ToArray();
    }

    public override void Write(char value)
    {
        lock (lines)
        {
            if (value == '\n')
            {
                lines.Add(line.ToString().TrimEnd('\r'));
                line.Clear();
            }
            else
                line.Append(value);
        }
    }
}
