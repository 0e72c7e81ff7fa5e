/*
 * Checks how the package finds Rhapsody, starts it through COM and handles the messages it sends.
 * Each test opens a Session on a fresh copy of the demo and issues text lines with Do. It then
 * blocks in WaitFor or Until, which poll the captured output for up to ten seconds and fail the
 * test if the text never appears. Do moves the session's mark, so WaitFor sees only lines printed
 * after the latest Do, and an expected line must follow the Do that causes it. Lines starting
 * "rhapsody send" inject a message by name with key=value arguments, and later "answer" lines in
 * the same Do reply to the dialogs that message raises.
 */
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// Rhapsody found in the Running Object Table, started through COM, and talked to.
/// </summary>
public class RhapsodyTests
{
    [Fact]
    public void ARhapsodyStartedBeforeVisualStudioIsFound()
    {
        // With rhapsodyFirst, Start hands the model path to the Host, so Rhapsody is already
        // running when the package looks for instances; no Do has run yet, so WaitFor searches
        // from the host's first line.
        using (var session = new Session(rhapsodyFirst: true))
        {
            // The expected text stops after the colon so it matches whatever instance id follows
            // the version prefix.
            session.WaitFor("Found a running Rhapsody instance 'RHAPSODY2.9.0.2.0:");
            // A single combo query could run before the model has been read, so Until repeats the
            // listing until entry 3 names the model's Debug configuration.
            session.Until("combo RhapsodyConfigurationCombo", "3: Demo.DemoExe.Debug (Cpp)");
        }
    }

    [Fact]
    public void OnlyRhapsodyOfTheSupportedVersionThatAllowsTheConnectionIsFound()
    {
        using (var session = new Session())
        {
            // Three instances are started in one Do, each differing in version, consent or
            // language; only one of them may be reported as found.
            session.Do("rhapsody start C++ 9.0.1.0", "rhapsody start C++ deny", "rhapsody start C");
            string found = session.WaitFor("Found a running Rhapsody instance");
            session.WaitFor("Ignoring the running Rhapsody instance 'RHAPSODY2.9.0.1.0:");
            // Since(0) scans everything printed since the host started, not only since the last
            // Do, so a second "Found" line anywhere fails the test.
            Assert.Single(session.Output.Since(0), x => x.Contains("Found a running Rhapsody instance"));
            // The found line ends with the instance id, a closing quote and a period, so the id
            // must be that of the last entry in RhapsodyStandIn.Server.Running.
            Assert.EndsWith(RhapsodyStandIn.Server.Running.Last().Id + "'.", found);
        }
    }

    [Fact]
    public void ClosingRhapsodyIsNoticed()
    {
        using (var session = new Session())
        {
            // StartRhapsody returns only after the configurations have been offered for
            // reconnection, so the close cannot arrive while the instance is still being taken in.
            session.StartRhapsody();
            session.Do("rhapsody close");
            session.WaitFor("Received Rhapsody message 'OnRhapsodyEvent'.'RhapsodyClosed'.");
            session.WaitFor("is no longer running.");
            session.Until("combo RhapsodyConfigurationCombo", "  0: ");
        }
    }

    [Fact]
    public void OpeningAModelWithoutRhapsodyStartsOneThroughCom()
    {
        using (var session = new Session())
        {
            // Until repeats the menu listing until the command shows enabled, so the Do that
            // follows never runs a disabled command.
            session.Until("menus", "Open Rhapsody Model (OpenRhapsodyModel): enabled");
            session.Do("menu OpenRhapsodyModel");
            session.WaitFor("COM: activates a 32-bit server.");
            session.WaitFor("comes to the front.");
            // With no instance running, the command activates a server through COM; by default it
            // is 32-bit, and its id carries no ":x64".
            Assert.DoesNotContain(":x64", session.WaitFor("Found a running Rhapsody instance"));
            // Prefer64BitRhapsody is set while no instance runs, so the next activation asks for a
            // 64-bit server, whose id ends in ":x64".
            session.Do("rhapsody close", "options Prefer64BitRhapsody true");
            session.WaitFor("is no longer running.");
            session.Until("menus", "Open Rhapsody Model (OpenRhapsodyModel): enabled");
            session.Do("menu OpenRhapsodyModel");
            session.WaitFor("COM: activates a 64-bit server.");
            Assert.EndsWith(":x64'.", session.WaitFor("Found a running Rhapsody instance"));
        }
    }

    [Fact]
    public void TheModelOfAConnectedProjectOpens()
    {
        using (var session = new Session())
        {
            // After ConnectApp, App keeps its link to Demo.DemoExe.Debug, so the package can still
            // reopen the model once Rhapsody has closed.
            session.ConnectApp();
            session.Do("rhapsody close");
            session.WaitFor("is no longer running.");
            session.Until("menus", "Open Rhapsody Model (OpenRhapsodyModel): enabled");
            session.Do("menu OpenRhapsodyModel");
            session.WaitFor($"Successfully opened Rhapsody model: '{session.File("Model/Demo.rpy")}'.");
            // Before any selection the project command shows disabled; the next Do selects App and
            // runs the command in the same batch.
            session.Until("menus", "Open Selected Project's Rhapsody Model (OpenProjectRhapsodyModel): disabled");
            session.Do("select App", "menu OpenProjectRhapsodyModel");
            session.WaitFor("comes to the front.");
            session.Until("menus", "Open Solution's Rhapsody Models (OpenSolutionRhapsodyModel): enabled");
            session.Do("menu OpenSolutionRhapsodyModel");
            session.WaitFor("comes to the front.");
        }
    }

    [Fact]
    public void TheEditorsLineIsLocatedInTheModel()
    {
        using (var session = new Session())
        {
            session.ConnectApp();
            session.Do($"edit {session.File("App/Motor.h")} 5");
            session.Until("menus", "Locate in Rhapsody (LocateInRhapsody): enabled");
            session.Do("menu LocateInRhapsody");
            session.WaitFor("highlights Demo.Motor.");
            session.Do($"edit {session.File("App/main.cpp")} 3");
            session.Until("menus", "Locate in Rhapsody (LocateInRhapsody): enabled");
            session.Do("menu LocateInRhapsody");
            // For main.cpp the request is passed on to Rhapsody as LocateInRhapsody; the path is
            // compared with backslashes because File keeps the '/' of the relative path.
            session.WaitFor($"receives from the IDE: LocateInRhapsody filePath={session.File("App/main.cpp").Replace('/', '\\')} lineNumber=3");
        }
    }

    [Fact]
    public void MessagesFromRhapsodyReachTheirHandlers()
    {
        using (var session = new Session())
        {
            session.StartRhapsody();
            // No project is connected to g7, so each handler takes its failure path, and its
            // distinct error text shows which handler got the message.
            session.Do("rhapsody send RefreshIDEProject rhpConfigGUID=g7 startCodeSessionTime=now logFileForRedundantFiles=");
            session.WaitFor("ERROR: Updating the Visual Studio project failed. No project is connected to the Rhapsody configuration 'g7'.");
            session.Do("rhapsody send BuildIDEProject rhpConfigGUID=g7 buildType=FULL");
            session.WaitFor("ERROR: Failed to build Rhapsody configuration 'g7'. No project connected to this configuration was found.");
            session.Do("rhapsody send LocateInIDE filePath=a.cpp lineNumber=4");
            session.WaitFor("Locate in code failed, no Visual Studio project is connected to the active Rhapsody configuration.");
            // Even after failing, LocateInIDE brings the window forward; both lines come from the
            // same Do, so both are searched since its mark.
            session.WaitFor("Windows: brings the window");
            session.Do("rhapsody send RemoveProject rhpConfigGUID=g7");
            session.WaitFor("No project was found connected to the provided Rhapsody configuration 'g7'.");
            session.Do("rhapsody send OpenRunDialog");
            session.WaitFor("Build: builds the solution (Debug|x86) and runs it.");
            session.Do("rhapsody send BringIDEToFront ideProject=" + session.File("App"));
            session.WaitFor("WARNING: Failed to open a solution. The active rhapsody configuration does not have the 'IDESolution' tag set.");
            // "answer NewApp" is queued in the same Do and names the new project; g9 is not a
            // configuration of the model, so creation starts but cannot be completed.
            session.Do("rhapsody send CreateProject rhpProject=Demo rhpComponent=DemoExe rhpComponentID=c9 rhpConfigurationName=Debug rhpConfigurationID=g9 rhpCPU=x86 lang=C++", "answer NewApp");
            session.WaitFor("Creating a new Cpp x86 project.");
            session.WaitFor("WARNING: Failed to complete the project creation. The corresponding Rhapsody configuration g9 was not found.");
            // The user cancels the New Project dialog.
            session.Do("rhapsody send CreateProject rhpProject=Demo rhpComponent=DemoExe rhpComponentID=c9 rhpConfigurationName=Debug rhpConfigurationID=g9 rhpCPU=x86 lang=C++", "answer");
            // This warning differs from the g9 one, which tells a cancelled dialog apart from a
            // missing configuration.
            session.WaitFor("WARNING: The project was not successfully created.");
        }
    }

    [Fact]
    public void VisualStudioCommandsFromRhapsodyReachTheirHandlers()
    {
        using (var session = new Session())
        {
            session.StartRhapsody();
            // Every VisualStudioCommand carries its verb in data, followed by its arguments
            // separated by semicolons.
            string command = "rhapsody send CommandDataMessage command=VisualStudioCommand data=";
            session.Do(command + "ExportActiveProject");
            // Right after StartRhapsody no configuration has been selected, so exporting refuses.
            session.WaitFor("Exporting active project not possible, no Rhapsody configuration selected.");
            session.Do(command + "SetActiveProject;Lib");
            session.Until("combo ActiveProjectCombo", "Active project: Lib");
            session.Do(command + "SetActiveConfiguration;Demo.DemoExe.Debug");
            session.Until("combo RhapsodyConfigurationCombo", "Rhapsody configuration: Debug");
            session.Do(command + "SetActiveConfiguration;Demo.DemoExe.Release");
            session.WaitFor("ERROR: Unable to set configuration, the configuration 'Demo.DemoExe.Release' was not found.");
            // FullName gives the absolute path, which the confirmation line must repeat verbatim.
            string logs = Directory.CreateDirectory(session.File("logs")).FullName;
            session.Do(command + "SetTroubleshootingLogFolder;" + logs);
            session.WaitFor($"Troubleshooting log folder set to '{logs}'.");
            File.WriteAllText(session.File("new.txt"), "// from the model\n");
            session.Do(command + $"UpdateDocument;{session.File("Lib/Lib.cpp")};{session.File("new.txt")}");
            // UpdateDocument replaces the content of Lib.cpp with that of new.txt; the file is
            // read repeatedly until it matches or ten seconds pass.
            Wait.Until(() => File.ReadAllText(session.File("Lib/Lib.cpp")) == "// from the model\n", "the updated document");
            session.Do(command + $"LocateInRhapsody;Lib;{session.File("Lib/Lib.cpp")};2");
            session.WaitFor("Locate in Rhapsody failed. The project 'Lib' is not connected to a Rhapsody model.");
            // The folder set by Rhapsody takes every level, also those the window leaves out.
            session.Do("options OutputWindowLoggingLevel Errors", command + $"CloseVisualStudio;{session.File("Demo.sln").Replace('/', '\\')}");
            session.WaitFor("Visual Studio quits.");
            // Single fails unless exactly one log file exists in the folder.
            string log = Directory.GetFiles(logs).Single();
            Wait.Until(() => File.ReadAllText(log).Contains("data:CloseVisualStudio;"), "the message in the log file");
        }
    }
}
