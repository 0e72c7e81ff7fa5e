/*
 * Exports project sources into the model and synchronizes code and model through a Session, from
 * the active-project, selected-project, solution and file menus and from commands that Rhapsody
 * sends. The tests check the reverse engineering properties an export writes, the conversion that
 * a UTF-8 source needs before it is exported, and the roundtrip and generation that a
 * synchronization runs. Most tests begin with ConnectApp, and the others first connect what they
 * need. A menu is used only after Until shows it enabled.
 */
using System.IO;
using Xunit;

/// <summary>
/// Exporting projects' sources into the model, and synchronizing code and model.
/// </summary>
public class ExportTests
{
    /// <summary>
    /// Configuration GUID of Demo.DemoExe.Debug, the configuration App is connected to;
    /// roundtripFromIDE is expected to receive it as its first argument.
    /// </summary>
    private const string Debug = "5f0c3c2a-0000-4000-8000-000000000003";

    [Fact]
    public void TheActiveProjectExportsToANewComponentAndConnects()
    {
        using (var session = new Session())
        {
            session.StartRhapsody();
            session.Until("combo RhapsodyConfigurationCombo", "1: Demo.[New component] (Cpp)");
            session.Do("combo RhapsodyConfigurationCombo 1");
            session.Until("menus", "Export Active Project (ExportToRhapsody): enabled");
            session.Do("menu ExportToRhapsody", "answer OK");
            session.WaitFor("[x] Connect the project to the Rhapsody configuration");
            session.WaitFor("Export of the project 'App' to Rhapsody succeeded.");
            session.Do("rhapsody show");
            // Reverse engineering receives main.cpp as a backslash path with a trailing comma and
            // Lib's folder as the include path. It also gets the project's definitions joined by
            // commas: WIN32,_DEBUG,_CONSOLE.
            session.WaitFor($"property ReverseEngineering.Main.Files = {session.File("App/main.cpp").Replace('/', '\\')},");
            session.WaitFor($"property ReverseEngineering.Parser.IncludePath = {session.File("Lib")}");
            session.WaitFor("property ReverseEngineering.Parser.Defined = WIN32,_DEBUG,_CONSOLE");
            session.WaitFor("class main, files");
            session.Do("show App");
            session.WaitFor("RhapsodyConfigurationFullName = Demo.App.App");
        }
    }

    [Fact]
    public void AConnectedProjectExportsAutomaticallyOrManually()
    {
        using (var session = new Session())
        {
            session.ConnectApp();
            session.Until("menus", "Export Active Project (ExportToRhapsody): enabled");
            session.Do("menu ExportToRhapsody", "answer OK");
            session.WaitFor("imports main, Motor in Demo.DemoExe.Debug.");
            session.WaitFor("Export of the project 'App' to Rhapsody succeeded.");
            session.Until("menus", "Export Active Project Manually (ExportToRhapsodyManually): enabled");
            session.Do("menu ExportToRhapsodyManually", "answer OK");
            session.WaitFor("opens the reverse engineering dialog");
            session.WaitFor("Manual export of the project 'App' to Rhapsody succeeded.");
            session.Do("select App");
            session.Until("menus", "Export Selected Projects (ExportProjectToRhapsody): enabled");
            session.Do("menu ExportProjectToRhapsody", "answer OK");
            session.WaitFor("Export of the project 'App' to Rhapsody succeeded.");
            session.Until("menus", "Export Selected Project Manually (ExportProjectToRhapsodyManually): enabled");
            session.Do("menu ExportProjectToRhapsodyManually", "answer OK");
            session.WaitFor("Manual export of the project 'App' to Rhapsody succeeded.");
        }
    }

    [Fact]
    public void AMultibyteFileIsConvertedBeforeTheSolutionExports()
    {
        using (var session = new Session())
        {
            session.StartRhapsody();
            session.Until("list ConnectSolutionToRhapsodyDynamic", "0: Demo.[New component] (Cpp) (enabled)");
            session.Do("menu ConnectSolutionToRhapsodyDynamic 0", "answer OK");
            session.WaitFor("The project 'Lib' was successfully connected");
            session.Until("menus", "Export Solution (ExportSolutionToRhapsody): enabled");
            session.Do("menu ExportSolutionToRhapsody", "answer OK", "answer OK");
            session.WaitFor("The source file 'Lib.h' has multibyte encoding Unicode (UTF-8), that is not support by Rhapsody.");
            session.Do("choose Western European", "answer Convert", "answer Continue");
            session.WaitFor("Export of the project 'Lib' to Rhapsody succeeded.");
            Assert.NotEqual(0xEF, File.ReadAllBytes(session.File("Lib/Lib.h"))[0]);
        }
    }

    [Fact]
    public void RefusingTheConversionCancelsTheExport()
    {
        using (var session = new Session())
        {
            session.ConnectApp();
            session.Do("select Lib");
            session.Until("list ConnectProjectToRhapsodyDynamic", "0: Demo.[New component] (Cpp) (enabled)");
            session.Do("menu ConnectProjectToRhapsodyDynamic 0", "answer OK");
            session.WaitFor("The project 'Lib' was successfully connected");
            session.Do("select Lib");
            session.Until("menus", "Export Selected Projects (ExportProjectToRhapsody): enabled");
            session.Do("menu ExportProjectToRhapsody", "answer OK", "answer Cancel");
            session.WaitFor("Message box \"Rhapsody Extension\" (info): Export cancelled [OK]");
        }
    }

    [Fact]
    public void SynchronizingRoundtripsAndGenerates()
    {
        using (var session = new Session())
        {
            session.ConnectApp();
            session.Until("menus", "Synchronize Active Project (Synchronize): enabled");
            session.Do("menu Synchronize", "answer OK");
            session.WaitFor("Synchronize App with rhapsody?");
            session.WaitFor("generates Demo.DemoExe.Debug");
            session.WaitFor("App: adds Controller.cpp.");
            session.Do("select App");
            session.Until("menus", "Synchronize Selected Projects (SynchronizeProject): enabled");
            session.Do("menu SynchronizeProject", "answer OK");
            session.WaitFor("roundtrips Controller in Demo.DemoExe.Debug.");
            session.WaitFor("executes GetGeneratedFiles().");
            session.Do("select Lib");
            session.Until("list ConnectProjectToRhapsodyDynamic", "0: Demo.[New component] (Cpp) (enabled)");
            session.Do("menu ConnectProjectToRhapsodyDynamic 0", "answer OK");
            session.WaitFor("The project 'Lib' was successfully connected");
            session.Until("menus", "Synchronize Solution (SynchronizeSolution): enabled");
            session.Do("menu SynchronizeSolution", "answer OK");
            session.WaitFor("Synchronize 2 projects with rhapsody?");
            session.WaitFor("generates Demo.DemoExe.Debug into");
            session.WaitFor("generates Demo.Lib.Lib into");
        }
    }

    [Fact]
    public void SelectedFilesRoundtripToTheConnectedConfiguration()
    {
        using (var session = new Session())
        {
            session.ConnectApp();
            session.Do($"select-files {session.File("App/Motor.h")} {session.File("App/main.cpp")}");
            session.Until("menus", "Export Selected Files (ExportFileToRhapsody): enabled");
            // A file is not a project.
            session.WaitFor("Set Selected Project as Active (SetAsActiveProject): disabled");
            session.Do("menu ExportFileToRhapsody");
            // Both files arrive in one call, as backslash paths joined by a semicolon, with
            // main.cpp before Motor.h although Motor.h was selected first.
            session.WaitFor($"roundtripFromIDE({Debug}, {session.File("App/main.cpp").Replace('/', '\\')};{session.File("App/Motor.h").Replace('/', '\\')}, true).");
            // Once notes.txt, added to App, is in the selection, file export is disabled.
            session.Do($"add-file App {session.File("App/notes.txt")}", $"select-files {session.File("App/notes.txt")} {session.File("App/main.cpp")}");
            session.Until("menus", "Export Selected Files (ExportFileToRhapsody): disabled");
        }
    }

    [Fact]
    public void RhapsodyExportsAndSynchronizesTheConnectedActiveProjectWithoutAsking()
    {
        using (var session = new Session())
        {
            session.ConnectApp();
            // Only output after this count is checked, so lines written while ConnectApp ran do
            // not count.
            int start = session.Output.Count;
            string command = "rhapsody send CommandDataMessage command=VisualStudioCommand data=";
            session.Do(command + "ExportActiveProject");
            session.WaitFor("imports main, Motor in Demo.DemoExe.Debug.");
            session.WaitFor("Export of the project 'App' to Rhapsody succeeded.");
            session.Do(command + "SynchronizeActiveProject");
            session.WaitFor("generates Demo.DemoExe.Debug into");
            session.WaitFor("App: adds Controller.h.");
            Assert.DoesNotContain(session.Output.Since(start), x => x.StartsWith("Message box") || x.StartsWith("Dialog"));
        }
    }
}
