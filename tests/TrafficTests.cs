/*
 * Checks the traffic between a connected project and Rhapsody: messages that create, configure,
 * build, locate and save, generated files, round-tripping under a DMCA mode, and reconnecting when
 * a solution is reopened. Most tests start with ConnectApp, which connects App to
 * Demo.DemoExe.Debug; the Debug constant is the GUID that messages about that configuration carry.
 * ConfigInfo builds one RhpConfigInfo message from fixed fields and the settings under test.
 * Forget restores App's project file without a saved connection, so a test can see what the
 * package does when the model still holds the connection but the project has lost it.
 */
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// What Rhapsody asks of a connected project, and code and model kept in step.
/// </summary>
public class TrafficTests
{
    /// <summary>
    /// Sent as rhpConfigGUID for the Debug configuration, and expected back as the project's
    /// RhapsodyConfigurationGuid once connected.
    /// </summary>
    private const string Debug = "5f0c3c2a-0000-4000-8000-000000000003";

    /// <summary>
    /// The fixed fields name App, Demo, DemoExe and Debug and leave build commands and paths empty;
    /// the settings follow as space-separated key=value pairs, and a value may be empty.
    /// </summary>
    private static string ConfigInfo(string settings) => $"rhapsody send RhpConfigInfo rhpConfigGUID={Debug} ideProjectName=App lang=C++ rhpProjectName=Demo rhpComponentName=DemoExe " +
        "rhpConfigName=Debug ideBuildCommand= ideBuildArguments= ideLinkerFlags= ideLinkCommand= ideUpdateBuildSettings=true rhpSourcePath= rhpPath= " + settings;

    [Fact]
    public void RhapsodyCreatesAConnectedProject()
    {
        using (var session = new Session())
        {
            session.StartRhapsody();
            // rhpCPU=x64 makes the new solution configuration Debug|x64, and the queued "answer
            // NewApp" names the project in the dialog.
            session.Do("rhapsody send CreateProject rhpProject=Demo rhpComponent=DemoExe rhpComponentID=5f0c3c2a-0000-4000-8000-000000000002 " +
                $"rhpConfigurationName=Debug rhpConfigurationID={Debug} rhpCPU=x64 lang=C++", "answer NewApp");
            session.WaitFor("Created the project NewApp in " + session.File("NewApp"));
            session.WaitFor($"receives from the IDE: CreateProjectReply ideProjectPath={session.File("NewApp")} ideWorkspace={session.File("NewApp")} ideProject=NewApp");
            session.WaitFor("The active solution configuration is Debug|x64.");
            session.WaitFor("Connecting project 'NewApp' to Rhapsody");
            // The connection is written into the new project after it is created, so "show NewApp"
            // is repeated until the GUID appears.
            session.Until("show NewApp", "RhapsodyConfigurationGuid = " + Debug);
        }
    }

    [Fact]
    public void TheModelsBuildSettingsReplaceItsEarlierOnes()
    {
        using (var session = new Session())
        {
            session.ConnectApp();
            // ideUserVariables defines OMROOT and GEN, and the macros are expanded: $(GEN)/inc
            // becomes \gen\inc and ${OMROOT}/LangCpp becomes \opt\rhp\LangCpp. /EHa selects
            // exception handling with SEH, and each library entry is split into a directory and a
            // dependency: oxf.lib, and -lm as m.
            session.Do(ConfigInfo("ideIncludePathSymbols=${OMROOT}/LangCpp additionalPath= ideCompilerFlags=/EHa idePrepDefSymbols=USE_MODEL;TRACE " +
                "ideIncludeDirectories=$(GEN)/inc ideLibraries=$(OMROOT)\\lib\\oxf.lib;-lm ideUserVariables=OMROOT=/opt/rhp;GEN=/gen dependedConfigsIDs="));
            session.WaitFor("Updating project setting App.RhapsodyPreprocessorDefinitions");
            session.Do("show App");
            // The project's own entry ..\Lib stays first, ahead of the directories from the model.
            session.WaitFor("include directories: ..\\Lib;\\gen\\inc;\\opt\\rhp\\LangCpp");
            session.WaitFor("preprocessor definitions: WIN32;_DEBUG;_CONSOLE;USE_MODEL;TRACE");
            session.WaitFor("exception handling: cppExceptionHandlingYesWithSEH");
            session.WaitFor("library directories: ..\\Lib\\Debug;/opt/rhp\\lib");
            session.WaitFor("dependencies: Lib.lib oxf.lib m");
            // Only what came from the model is replaced.
            session.Do(ConfigInfo("ideIncludePathSymbols= additionalPath= ideCompilerFlags=/EHsc idePrepDefSymbols=TRACE ideIncludeDirectories= ideLibraries= ideUserVariables= dependedConfigsIDs="));
            // With /EHsc, the match ends in a comma so that cppExceptionHandlingYesWithSEH cannot
            // satisfy it.
            session.WaitFor("Updating project setting App.RhapsodyPreprocessorDefinitions = 'TRACE'");
            session.Do("show App");
            session.WaitFor("include directories: ..\\Lib");
            session.WaitFor("preprocessor definitions: WIN32;_DEBUG;_CONSOLE;TRACE");
            session.WaitFor("exception handling: cppExceptionHandlingYes,");
            // The model's oxf.lib and m are gone, while the project's own Lib.lib stays.
            session.WaitFor("dependencies: Lib.lib");
            session.Do(ConfigInfo("ideIncludePathSymbols= additionalPath= ideCompilerFlags= idePrepDefSymbols= ideIncludeDirectories= ideLibraries= ideUserVariables=OMROOT dependedConfigsIDs="));
            // A user variable without "=value" is rejected with an error naming it.
            session.WaitFor("ERROR: Unexpected macro variables format 'OMROOT'.");
        }
    }

    [Fact]
    public void GeneratedFilesAreAddedAndRemoved()
    {
        using (var session = new Session())
        {
            session.ConnectApp();
            // Generating adds Controller.h to App; deleting Controller in the model and generating
            // again removes it and empties the generated-files setting.
            session.Do("rhapsody generate");
            session.WaitFor("App: adds Controller.h.");
            session.Do("rhapsody delete Controller", "rhapsody generate");
            session.WaitFor("App: removes Controller.h.");
            session.WaitFor("Updating project setting App.RhapsodyGeneratedFiles = ''");
        }
    }

    [Fact]
    public void RhapsodyBuildsLocatesAndSavesInTheProject()
    {
        using (var session = new Session())
        {
            session.ConnectApp();
            session.Do($"rhapsody send BuildIDEProject rhpConfigGUID={Debug} buildType=FULL");
            // A FULL build first cleans the solution, then builds only App's project, in the
            // solution's Debug|x86 configuration.
            session.WaitFor("Build: cleans the solution (Debug|x86).");
            session.WaitFor("Build: builds App\\App.vcxproj (Debug|x86).");
            session.Do($"rhapsody send EditFileInIDE filePath={session.File("App/Motor.cpp")} lineNumber=4");
            session.WaitFor($"Opened {session.File("App/Motor.cpp").Replace('/', '\\')}.");
            session.WaitFor("Selecting line 4");
            // The file is edited, RoundTrip mode is set, and then SaveAllInIDE for Debug must save
            // the edited main.cpp.
            session.Do($"edit {session.File("App/main.cpp")} 2", "rhapsody notify OnSetDMCAMode RoundTrip", $"rhapsody send SaveAllInIDE rhpConfigGUID={Debug}");
            session.WaitFor($"Saved {session.File("App/main.cpp").Replace('/', '\\')}.");
        }
    }

    [Fact]
    public void RhapsodyBringsTheSolutionOfItsConfigurationAndOffersTheConnection()
    {
        using (var session = new Session())
        {
            session.ConnectApp();
            // The project's file lost the connection, the model keeps it.
            session.Do("close");
            session.Forget("App");
            // BringIDEToFront names App's folder; the package reopens the solution that holds it,
            // and the queued answer replies to the first dialog this raises.
            session.Do($"rhapsody send BringIDEToFront ideProject={session.File("App")}", "answer OK");
            session.WaitFor("Opening the solution: " + session.File("Demo.sln").Replace('/', '\\'));
            session.WaitFor("The project 'App' is not connected to Rhapsody model. Would you like to connect it to the Rhapsody configuration 'Demo.DemoExe.Debug'?");
            session.WaitFor("is no longer connected to the configuration");
            // The Cancel and OK answers go to the dialogs still open, and the connection is then
            // made again.
            session.Do("answer Cancel", "answer OK");
            session.WaitFor("The project 'App' was successfully connected");
        }
    }

    [Fact]
    public void ReopeningASolutionKeepsTheConnectionOrOffersToReconnect()
    {
        using (var session = new Session())
        {
            session.ConnectApp();
            // Saved with the project, the connection stays.
            session.Do("close", $"open {session.File("Demo.sln")}");
            // Reopening is waited out through the combo before App's settings are shown.
            session.Until("combo ActiveProjectCombo", "Active project: App");
            session.Do("show App");
            session.WaitFor("RhapsodyConfigurationFullName = Demo.DemoExe.Debug");
            // The project's file lost it, the model keeps it.
            session.Do("close");
            session.Forget("App");
            // Yes accepts the offer to reconnect App, and OK confirms the result.
            session.Do($"open {session.File("Demo.sln")}", "answer Yes", "answer OK");
            session.WaitFor("The project 'App' is no longer connected to the configuration 'Demo.DemoExe.Debug'.");
            session.WaitFor("The project 'App' was successfully connected");
            session.Do("close");
            session.Forget("App");
            // Declining the offer clears the configuration's IDE tags in the model.
            session.Do($"open {session.File("Demo.sln")}", "answer No");
            session.WaitFor("Clearing active configuration tags IDEName, IDEProject, IDEWorkspace, IDESolution");
            // Each of the two reopenings after Forget reports once that App lost its connection,
            // so the whole output holds exactly two such lines.
            Assert.Equal(2, session.Output.Since(0).Count(x => x.Contains("is no longer connected to the configuration")));
        }
    }

    [Fact]
    public void SavingAddingAndRemovingFilesRoundtripsThem()
    {
        using (var session = new Session())
        {
            session.ConnectApp();
            session.Do("rhapsody generate");
            session.WaitFor("App: adds Controller.h.");
            // Without a DMCA mode nothing goes to the model.
            session.Do($"edit {session.File("App/Controller.h")} 2", $"save {session.File("App/Controller.h")}");
            session.Do("rhapsody notify OnSetDMCAMode Bidirectional");
            session.WaitFor("setting DMCA mode to 'Bidirectional'");
            session.Do($"edit {session.File("App/Controller.h")} 2", $"save {session.File("App/Controller.h")}");
            // The roundtrip call ends with the saved file's path in backslashes, followed by
            // false.
            string controller = session.WaitFor("roundtripFromIDE(");
            Assert.EndsWith($", {session.File("App/Controller.h").Replace('/', '\\')}, false).", controller);
            // A new empty file waits until it is saved, and then for its new sibling, until that is saved or closed.
            session.Do($"add-file App {session.File("App/Gear.h")}", $"add-file App {session.File("App/Gear.cpp")}");
            // Gear.h and Gear.cpp are added empty, so their export waits until they are saved.
            session.WaitFor("will be exported to Rhapsody after it is saved.");
            session.Do($"edit {session.File("App/Gear.cpp")} 1", $"edit {session.File("App/Gear.h")} 1", $"save {session.File("App/Gear.h")}");
            // Saving Gear.h alone is not enough, because its new sibling Gear.cpp is still open
            // and unsaved; closing Gear.cpp releases the export of Gear.
            session.WaitFor("is delayed until the file");
            session.Do($"close-doc {session.File("App/Gear.cpp")}");
            session.WaitFor("adds Gear in Demo.DemoExe.Debug.");
            session.Do($"remove-file App {session.File("App/Controller.cpp")}");
            // Removing Controller.cpp sends a roundtrip call for its path, likewise ending in
            // false.
            session.WaitFor($", {session.File("App/Controller.cpp").Replace('/', '\\')}, false).");
        }
    }

    [Fact]
    public void ActivatingVisualStudioAsksRhapsodyToGenerateTheActiveDocument()
    {
        using (var session = new Session())
        {
            session.ConnectApp();
            session.Do($"edit {session.File("App/Motor.h")} 2", $"save {session.File("App/Motor.h")}", "rhapsody notify OnSetDMCAMode RoundTrip", "activate");
            // In RoundTrip mode, activating Visual Studio does not ask for generation and reports
            // that code generation is disabled.
            session.WaitFor("The file '" + session.File("App/Motor.h").Replace('/', '\\') + "' will not be generated because code generation is disabled.");
            session.Do("rhapsody notify OnSetDMCAMode CodeGeneration", "activate");
            // In CodeGeneration mode, the same activation sends GenerateFileToIDE for the active
            // document.
            session.WaitFor("receives from the IDE: GenerateFileToIDE filePath=" + session.File("App/Motor.h").Replace('/', '\\'));
        }
    }
}
