/*
 * Drives the extension and a running Rhapsody through a Session, connecting projects to model
 * configurations and disconnecting them. The connection is started from the configuration combo,
 * the menus, the dynamic lists, or commands that Rhapsody sends. Each test owns a Session,
 * disposed by its using block, and begins with StartRhapsody or ConnectApp. Do gives commands
 * together with the answers to the dialogs they raise. WaitFor and Until name the text expected
 * next, so a command is given only once the state it needs is shown.
 */
using System.Linq;
using Xunit;

/// <summary>
/// Connecting projects to model configurations and disconnecting them.
/// </summary>
public class ConnectionTests
{
    /// <summary>
    /// The GUID that App records as its configuration after connecting to Demo.DemoExe.Debug;
    /// RhpConfigInfo and RemoveProject use it to name that configuration.
    /// </summary>
    private const string Debug = "5f0c3c2a-0000-4000-8000-000000000003";

    [Fact]
    public void TheActiveProjectConnectsToTheChosenConfiguration()
    {
        using (var session = new Session())
        {
            session.StartRhapsody();
            session.Until("combo RhapsodyConfigurationCombo", "3: Demo.DemoExe.Debug (Cpp)");
            session.Do("combo RhapsodyConfigurationCombo 3");
            session.Until("combo RhapsodyConfigurationCombo", "Rhapsody configuration: Debug (enabled)");
            session.Do("menu ConnectToRhapsody", "check Add generated files", "answer OK");
            session.WaitFor("Connect the Visual Studio project 'App' to the Rhapsody configuration 'Demo.DemoExe.Debug'?");
            session.WaitFor("The project 'App' was successfully connected to the Rhapsody model configuration 'Demo.DemoExe.Debug'.");
            // The generated files are asked for, to be added.
            session.WaitFor("executes GetGeneratedFiles().");
            session.Do("show App");
            // The project's properties keep the configuration GUID and the model path relative to
            // the project.
            session.WaitFor("RhapsodyConfigurationGuid = " + Debug);
            session.WaitFor("RhapsodyRelativeOrAbsoluteProjectPath = ../Model/Demo.rpy");
            session.Do("rhapsody show");
            // The link also runs the other way: tags on the configuration name the project file
            // and the solution.
            session.WaitFor("tag IDEProject = " + session.File("App"));
            // Only the solution path is expected with backslashes; the project path is compared as
            // session.File gives it.
            session.WaitFor("tag IDESolution = " + session.File("Demo.sln").Replace('/', '\\'));
        }
    }

    [Fact]
    public void TheSelectedProjectConnectsToANewComponent()
    {
        using (var session = new Session())
        {
            session.StartRhapsody();
            session.Until("combo RhapsodyConfigurationCombo", "1: Demo.[New component] (Cpp)");
            session.Do("combo RhapsodyConfigurationCombo 1", "select Lib");
            session.Until("menus", "Connect Selected Project (ConnectProjectToRhapsody): enabled");
            session.Do("menu ConnectProjectToRhapsody", "check Add generated files", "answer OK");
            session.WaitFor("Connect the project 'Lib' to a new Rhapsody configuration?");
            session.WaitFor("The project 'Lib' was successfully connected to the Rhapsody model configuration 'Demo.Lib.Lib'.");
            // The new configuration's generated files are asked for, to be added.
            session.WaitFor("executes GetGeneratedFiles().");
        }
    }

    [Fact]
    public void TheSelectedProjectConnectsToAListedConfiguration()
    {
        using (var session = new Session())
        {
            session.StartRhapsody();
            session.Do("select Lib");
            session.Until("list ConnectProjectToRhapsodyDynamic", "1: Demo.DemoExe.[New configuration] (Cpp) (enabled)");
            session.Do("menu ConnectProjectToRhapsodyDynamic 1", "answer OK");
            session.WaitFor("Adding new configuration 'Lib' to the component 'DemoExe'.");
            session.WaitFor("The project 'Lib' was successfully connected to the Rhapsody model configuration 'Demo.DemoExe.Lib'.");
        }
    }

    [Fact]
    public void TheSolutionConnectsToNewComponents()
    {
        using (var session = new Session())
        {
            session.StartRhapsody();
            session.Until("list ConnectSolutionToRhapsodyDynamic", "0: Demo.[New component] (Cpp) (enabled)");
            session.Do("menu ConnectSolutionToRhapsodyDynamic 0", "answer OK");
            session.WaitFor("Connect the following 2 projects to a new Rhapsody configuration?");
            session.WaitFor("The project 'App' was successfully connected to the Rhapsody model configuration 'Demo.App.App'.");
            session.WaitFor("The project 'Lib' was successfully connected to the Rhapsody model configuration 'Demo.Lib.Lib'.");
            session.Do("menu DisconnectSolutionFromRhapsody", "answer OK");
            session.WaitFor("Disconnect the following 2 projects from Rhapsody?");
            session.WaitFor("The project 'Lib' was successfully disconnected from the Rhapsody model.");
        }
    }

    [Fact]
    public void RhapsodyConnectsAndDisconnectsTheActiveProjectSilently()
    {
        using (var session = new Session())
        {
            session.StartRhapsody();
            // Everything after data= is the subcommand, followed by its arguments separated by
            // semicolons.
            string command = "rhapsody send CommandDataMessage command=VisualStudioCommand data=";
            session.Do(command + "SetActiveConfiguration;Demo.DemoExe.Debug");
            session.Until("combo RhapsodyConfigurationCombo", "Rhapsody configuration: Debug");
            session.Do(command + "ConnectActiveProject");
            session.WaitFor("The project 'App' was successfully connected");
            session.Do(command + "DisconnectActiveProject");
            // Disconnecting clears the IDE tags that connecting wrote on the active configuration.
            session.WaitFor("Clearing active configuration tags IDEName, IDEProject, IDEWorkspace, IDESolution");
            session.WaitFor("The project 'App' was successfully disconnected from the Rhapsody model.");
            Assert.DoesNotContain(session.Output.Since(0), x => x.StartsWith("Dialog"));
        }
    }

    [Fact]
    public void DisconnectingCanRemoveTheGeneratedFilesAndBuildSettings()
    {
        using (var session = new Session())
        {
            session.ConnectApp();
            session.Do("rhapsody generate");
            session.WaitFor("App: adds Controller.h.");
            // Every field is present, most of them empty, because a message that lacks a field is
            // rejected. ideUpdateBuildSettings=True with idePrepDefSymbols=USE_MODEL writes a
            // Rhapsody preprocessor setting into App.
            session.Do($"rhapsody send RhpConfigInfo rhpConfigGUID={Debug} ideProjectName=App ideIncludePathSymbols= lang=C++ rhpProjectName=Demo rhpComponentName=DemoExe rhpConfigName=Debug " +
                "ideBuildCommand= ideBuildArguments= additionalPath= ideCompilerFlags= ideLinkerFlags= idePrepDefSymbols=USE_MODEL ideIncludeDirectories= ideLibraries= ideUserVariables= " +
                "ideLinkCommand= ideUpdateBuildSettings=True rhpSourcePath= rhpPath= dependedConfigsIDs=");
            session.WaitFor("Updating project setting App.RhapsodyPreprocessorDefinitions = 'USE_MODEL'");
            session.Until("menus", "Disconnect Active Project (DisconnectFromRhapsody): enabled");
            session.Do("menu DisconnectFromRhapsody", "check Remove generated files", "answer OK");
            session.WaitFor("The project 'App' was successfully disconnected from the Rhapsody model.");
            session.Do("show App");
            session.WaitFor("preprocessor definitions: WIN32;_DEBUG;_CONSOLE");
            // Keeps the two-space-indented lines that follow the first Project App header, which
            // is the listing printed by show App. With Project App, two indented lines and then an
            // unindented line, only the two indented lines are kept.
            string[] shown = session.Output.Since(0).SkipWhile(x => !x.StartsWith("Project App")).Skip(1).TakeWhile(x => x.StartsWith("  ")).ToArray();
            Assert.DoesNotContain(shown, x => x.Contains("Controller") || x.Contains("Rhapsody"));
        }
    }

    [Fact]
    public void RhapsodyRemovesTheProjectOfAConfiguration()
    {
        using (var session = new Session())
        {
            session.ConnectApp();
            session.Do($"rhapsody send RemoveProject rhpConfigGUID={Debug}", "answer OK");
            session.WaitFor("Disconnect the project 'App' from Rhapsody?");
            session.WaitFor("The project 'App' was successfully disconnected from the Rhapsody model.");
            session.Do("select App");
            session.Until("menus", "Disconnect Selected Projects (DisconnectProjectFromRhapsody): disabled");
        }
    }

    [Fact]
    public void TheSelectedProjectsDisconnect()
    {
        using (var session = new Session())
        {
            session.ConnectApp();
            session.Do("select App");
            session.Until("menus", "Disconnect Selected Projects (DisconnectProjectFromRhapsody): enabled");
            session.Do("menu DisconnectProjectFromRhapsody", "answer OK");
            session.WaitFor("The project 'App' was successfully disconnected from the Rhapsody model.");
        }
    }
}
