/*
 * Checks the package in Visual Studio with no Rhapsody running: its greeting, the commands it
 * registers and when they are enabled, the active-project and configuration combos, the encoding
 * tool and the options. Menus and combos are read as printed lines. Until repeats a query until
 * the wanted state shows, and Output.Since(0) is used when an assertion must see everything since
 * the host started. One test restarts the host inside the session so that options read at start
 * take effect.
 */
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// The package in Visual Studio, with no Rhapsody: its start, its menus and the jobs that need no
/// model.
/// </summary>
public class StartTests
{
    [Fact]
    public void ThePackageGreetsAndRegistersEveryCommand()
    {
        using (var session = new Session())
        {
            // The default options set the window's logging level to Troubleshooting, so the
            // greeting lines are printed; at Warnings the support line is missing, as the options
            // test checks.
            session.WaitFor("IBM Rational Rhapsody 9.0.2 (build 1)");
            session.WaitFor("Supporting Visual Studio projects in C and C++.");
            session.Do("menus");
            // Since(0) also holds the greeting, so only lines ending in a state are kept; each
            // registered command prints one such line.
            string[] menus = session.Output.Since(0).Where(x => x.EndsWith(": enabled") || x.EndsWith(": disabled") || x.EndsWith(": (empty)")).ToArray();
            // The 20 buttons, the 2 combos and the 2 dynamic lists.
            Assert.Equal(24, menus.Length);
            Assert.Contains("Export Selected Project Manually (ExportProjectToRhapsodyManually): disabled", menus);
            Assert.Contains(menus, x => x.StartsWith("Rhapsody configuration: (RhapsodyConfigurationCombo): "));
        }
    }

    [Fact]
    public void TheSelectedProjectBecomesActive()
    {
        using (var session = new Session())
        {
            // Waiting for App, the solution's active project, ensures the solution is loaded
            // before any selection is made.
            session.Until("combo ActiveProjectCombo", "Active project: App (enabled)");
            session.Do("select App", "menu SetAsActiveProject");
            // App is already active, so the command shows disabled; with Lib selected it is
            // enabled, and running it makes Lib active.
            session.WaitFor("Set Selected Project as Active: disabled");
            session.Do("select Lib", "menu SetAsActiveProject");
            session.WaitFor("Set Selected Project as Active: enabled");
            session.Until("combo ActiveProjectCombo", "Active project: Lib (enabled)");
        }
    }

    [Fact]
    public void TheActiveProjectComboListsTheProjectsByModel()
    {
        using (var session = new Session())
        {
            session.Until("combo ActiveProjectCombo", "Active project: App (enabled)");
            // Lines starting with two spaces are combo entries; the first four are the empty entry
            // 0, the group header, and App and Lib indented beneath it.
            Assert.Equal(new[] { "  0: ", "  1: Projects not connected to rhapsody models:", "  2:     App", "  3:     Lib" }, session.Output.Since(0).Where(x => x.StartsWith("  ")).Take(4));
            session.Do("combo ActiveProjectCombo Lib");
            session.Until("combo ActiveProjectCombo", "Active project: Lib (enabled)");
            // A group header selects no project.
            session.Do("combo ActiveProjectCombo 1");
            // The two spaces after the colon mark an empty project name: the header selected no
            // project.
            session.Until("combo ActiveProjectCombo", "Active project:  (enabled)");
        }
    }

    [Fact]
    public void WithoutRhapsodyTheConfigurationComboListsNothing()
    {
        using (var session = new Session())
        {
            session.Until("combo RhapsodyConfigurationCombo", "Rhapsody configuration:  (enabled)");
            // Until stops as soon as its listing matches, so the last printed line is entry 0, the
            // only entry while no Rhapsody runs.
            Assert.Equal("  0: ", session.Output.Since(0).Last());
        }
    }

    [Fact]
    public void TheEncodingToolConvertsAMultibyteFile()
    {
        using (var session = new Session())
        {
            session.Until("menus", "Encoding Conversion Tool (EncodingConversionTool): enabled");
            session.Do("menu EncodingConversionTool");
            session.WaitFor("Dialog \"Encoding Conversion Tool\":");
            // The first Do line picks the source encoding and the second starts the conversion in
            // the open dialog.
            session.Do("choose Western European", "answer Convert");
            // The dialog lists Lib.h as checked and detected as UTF-8, with its path in
            // backslashes.
            session.WaitFor($"[x] {session.File("Lib/Lib.h").Replace('/', '\\')} (Unicode (UTF-8))");
            session.Do("answer Close");
            session.WaitFor("Conversion complete");
            // A first byte of '/' means the file no longer starts with a byte order mark; the file
            // is polled because the rewrite may finish after the dialog closes.
            Wait.Until(() => File.ReadAllBytes(session.File("Lib/Lib.h"))[0] == (byte)'/', "Lib.h without its byte order mark");
            Assert.Contains((byte)0x96, File.ReadAllBytes(session.File("Lib/Lib.h")));
        }
    }

    [Fact]
    public void OptionsSetTheLoggingLevelAndTheLogFolder()
    {
        // Options are split on spaces into lines of the settings file, so no value here can
        // contain a space.
        using (var session = new Session(options: "OutputWindowLoggingLevel=Warnings TroubleshootingLogsFolder=/no/such/folder"))
        {
            session.WaitFor("[IBM Rational Rhapsody] WARNING: The troubleshooting logs folder '/no/such/folder' does not exist.");
            Assert.DoesNotContain(session.Output.Since(0), x => x.Contains("Supporting Visual Studio projects"));
            string logs = Directory.CreateDirectory(session.File("logs")).FullName;
            // The option with a space in its name is quoted so the host reads it as one argument.
            session.Do("options OutputWindowLoggingLevel Information", $"options \"Troubleshooting log folder\" {logs}");
            // The host is disposed and started again on the same Output and settings folder; Start
            // resets the mark, so later WaitFor calls see only the new host's lines, which must
            // reflect the options set above.
            session.Host.Dispose();
            session.Start();
            session.WaitFor("Writing the troubleshooting log to:");
            session.WaitFor("Supporting Visual Studio projects in C and C++.");
            // Single fails unless the new host wrote exactly one log file into the folder.
            string log = Directory.GetFiles(logs).Single();
            Wait.Until(() => File.ReadAllText(log).Contains("Supporting Visual Studio projects in C and C++."), "the log file's lines");
        }
    }

    [Fact]
    public void TheActiveProjectFollowsTheSolution()
    {
        using (var session = new Session())
        {
            session.Until("combo ActiveProjectCombo", "Active project: App (enabled)");
            session.Do("rename-project App Application");
            session.Until("combo ActiveProjectCombo", "Active project: Application (enabled)");
            session.Do("remove-project Application");
            // Once the active project is removed, the combo shows an empty active project.
            session.Until("combo ActiveProjectCombo", "Active project:  (enabled)");
            session.Do($"open {session.File("Demo.sln")}");
            session.Until("combo ActiveProjectCombo", "Active project: App (enabled)");
            session.Do("close");
            session.Until("combo ActiveProjectCombo", "Active project: ");
            // After the solution closes, Until can match on the header alone; the empty entry 0 is
            // then awaited in that same output.
            session.WaitFor("  0: ");
        }
    }

    [Fact]
    public void CommandsFollowTheSelectionAndTheActiveProject()
    {
        using (var session = new Session())
        {
            session.Until("combo ActiveProjectCombo", "Active project: App (enabled)");
            // With two projects selected, the commands that work on one selected project, and
            // those on the active project, show disabled.
            session.Do("select App Lib", "menus");
            session.WaitFor("Connect Selected Project (ConnectProjectToRhapsody): disabled");
            session.WaitFor("Open Selected Project's Rhapsody Model (OpenProjectRhapsodyModel): disabled");
            session.WaitFor("Connect Active Project (ConnectToRhapsody): disabled");
            session.WaitFor("Export Active Project (ExportToRhapsody): disabled");
            session.WaitFor("Locate in Rhapsody (LocateInRhapsody): disabled");
            // With only Lib selected, connecting and activating are enabled, while disconnecting
            // and synchronizing stay disabled because Lib has no connection.
            session.Do("select Lib", "menus");
            session.WaitFor("Connect Selected Project (ConnectProjectToRhapsody): enabled");
            session.WaitFor("Set Selected Project as Active (SetAsActiveProject): enabled");
            session.WaitFor("Disconnect Selected Projects (DisconnectProjectFromRhapsody): disabled");
            session.WaitFor("Synchronize Selected Projects (SynchronizeProject): disabled");
            session.Do("select App", "menu SetAsActiveProject");
            session.WaitFor("Set Selected Project as Active: disabled");
        }
    }

    [Fact]
    public void FailuresAreShownInAMessageBox()
    {
        using (var session = new Session())
        {
            // No configuration is chosen: the connection fails.
            session.Do("select Lib");
            // The menu listing is repeated until connecting Lib shows enabled, so the failure
            // comes from the command itself, not from a disabled menu.
            session.Until("menus", "Connect Selected Project (ConnectProjectToRhapsody): enabled");
            session.Do("menu ConnectProjectToRhapsody");
            session.WaitFor("Message box \"Rhapsody Extension\" (info): Object reference not set to an instance of an object [OK]");
        }
    }
}
