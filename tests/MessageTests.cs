using System;
using System.Linq;
using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement;
using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement.Messages;
using RhapsodyStandIn;
using StandIns;
using Xunit;

/// <summary>
/// The message protocol with Rhapsody: text messages converted into their message classes and
/// validated, notifications, and the messages the extension sends.
/// </summary>
public class MessageTests : IDisposable
{
    /// <summary>
    /// Collects log lines prefixed with their level, such as ERROR or TRACE, which the tests check
    /// or wait for.
    /// </summary>
    private readonly TestLogger logger = new TestLogger();
    private readonly RhapsodyInstanceFactory factory;
    private readonly Application rhapsody;
    private readonly IRhapsodyInstance instance;

    /// <summary>
    /// Settings the factory requires, with Prefer64BitRhapsody fixed at false.
    /// </summary>
    private class Settings : IRhapsodyUserSettings
    {
        public bool Prefer64BitRhapsody => false;
    }

    public MessageTests()
    {
        // A Running Object Table of its own, where the factory finds this Rhapsody only.
        ComRuntime.Start(System.IO.TextWriter.Null);
        rhapsody = Server.Start();
        factory = new RhapsodyInstanceFactory(new Settings(), logger, new RhapsodyVersion(9, 0, 2));
        // The instance found for this Rhapsody's Id, which notification handlers are later
        // compared against, as in opened == instance.
        instance = Wait.For(() => factory.FindById(rhapsody.Id), "the running Rhapsody");
    }

    public void Dispose()
    {
        factory.Dispose();
        rhapsody.Close();
    }

    [Fact]
    public void FieldsAreConvertedAndTheLanguageValidated()
    {
        CreateProjectMessage created = null;
        factory.CreateProject += (sender, message) => created = message;
        rhapsody.Send("CreateProject", "rhpProject=Model", "rhpComponent=App", "rhpComponentID=c1", "rhpConfigurationName=Debug",
            "rhpConfigurationID=g1", "rhpCPU=x64", "lang=Ada");
        rhapsody.Send("CreateProject", "rhpProject=Model", "rhpComponent=App", "rhpComponentID=c1", "rhpConfigurationName=Debug",
            "rhpConfigurationID=g2", "rhpCPU=x64", "lang=C++");
        // Waiting on g2 rather than on any message ensures the checks below read the C++ request.
        Wait.Until(() => created?.ConfigurationID == "g2", "the C++ project request");
        Assert.Equal(RhapsodyLanguage.Cpp, created.Language);
        Assert.Equal("x64", created.CPU);
        Assert.Equal("App", created.ComponentName);

        BuildMessage build = null;
        factory.Build += (sender, message) => build = message;
        rhapsody.Send("BuildIDEProject", "rhpConfigGUID=g1", "buildType=clean");
        rhapsody.Send("BuildIDEProject", "rhpConfigGUID=g2", "buildType=FULL");
        Wait.Until(() => build?.ConfigGUID == "g2", "the build request");
        Assert.Equal(RhapsodyBuildType.Full, build.BuildType);
        // Rejected by validation: dropped without a word.
        Assert.DoesNotContain(logger.Lines, x => x.StartsWith("ERROR"));
    }

    [Fact]
    public void TheLineNumberOfALocateRequestIsOptional()
    {
        var located = new System.Collections.Concurrent.ConcurrentQueue<LocateMessage>();
        factory.Locate += (sender, message) => located.Enqueue(message);
        factory.Edit += (sender, message) => located.Enqueue(message);
        rhapsody.Send("LocateInIDE", "filePath=a.cpp", "lineNumber=12");
        rhapsody.Send("LocateInIDE", "filePath=b.cpp");
        rhapsody.Send("EditFileInIDE", "filePath=c.cpp", "lineNumber=twelve");
        Wait.Until(() => located.Count == 3, "three locate requests");
        Assert.Equal(new[] { "a.cpp:12", "b.cpp:-1", "c.cpp:-1" }, located.Select(x => x.FilePath + ":" + x.LineNumber));
    }

    [Fact]
    public void MalformedAndUnknownMessagesAreLogged()
    {
        rhapsody.Send("RefreshIDEProject", "rhpConfigGUID=g1", "startCodeSessionTime=now");
        logger.WaitFor("ERROR: Rhapsody message RefreshIDEProject is missing an expected field logFileForRedundantFiles");
        rhapsody.Send(" ", "rhpConfigGUID=g1");
        logger.WaitFor("ERROR: Failed to parse Rhapsody message:");
        rhapsody.Send("Unheard", "a=b");
        logger.WaitFor("TRACE: Discarding Rhapsody message: Unheard {a:b;}");
    }

    [Fact]
    public void MessagesAreDroppedWhileTheChannelIsMuted()
    {
        // Opens a written model so that GetConfigurations has a first configuration.
        rhapsody.openProject(Models.Write());
        // The conversion sends the configuration's build settings while the channel is muted.
        ConfigInfoMessage info = null;
        factory.ConfigInfo += (sender, message) => info = message;
        instance.ConnectCorCpp(instance.GetConfigurations().First(), new CorCppConnectionRequest("App", "d.sln", "/tmp", false, "", "", false, "15.0", true, false, false));
        logger.WaitFor("TRACE: Muted message from Rhapsody:\n\tRhpConfigInfo");
        rhapsody.Send("RhpConfigInfo", "rhpConfigGUID=g1");
        logger.WaitFor("missing an expected field");
        Assert.Null(info);
    }

    [Fact]
    public void VisualStudioCommandsCheckTheirArguments()
    {
        string activeProject = null;
        factory.SetActiveProject += (sender, name) => activeProject = name;
        rhapsody.Send("CommandDataMessage", "command=VisualStudioCommand", "data=SetActiveProject;App");
        rhapsody.Send("CommandDataMessage", "command=VisualStudioCommand", "data=SetActiveProject");
        rhapsody.Send("CommandDataMessage", "command=VisualStudioCommand", "data=");
        rhapsody.Send("CommandDataMessage", "command=Other", "data=x");
        rhapsody.Send("CommandDataMessage", "command=VisualStudioCommand", "data=LocateInRhapsody;App;/no/such/file.cpp;3");
        logger.WaitFor("ERROR: 'LocateInRhapsody' command should provide a path to an existing document as a second argument. '/no/such/file.cpp'.");
        // The test assembly is a file that exists, so it passes the existence checks and reaches
        // the next rule, such as needing a project file or a line number.
        string file = typeof(MessageTests).Assembly.Location;
        foreach (string data in new[] { "SetActiveConfiguration", "SetTroubleshootingLogFolder;/no/such", "UpdateDocument;/no/a;/no/b", "UpdateDocument;" + file,
            $"UpdateDocument;{file};/no/b", $"LocateInRhapsody;App;{file};x", "CloseVisualStudio;/no/Demo.sln" })
            rhapsody.Send("CommandDataMessage", "command=VisualStudioCommand", "data=" + data);
        // CloseVisualStudio is sent last; once its error is logged, the errors of the earlier
        // commands are checked without waiting.
        logger.WaitFor("ERROR: 'CloseVisualStudio' command should provide a path to an opened visual studio solution file as the first argument. '/no/Demo.sln'.");
        foreach (string error in new[] { "'SetActiveConfiguration' command should provide configuration full name", "'SetTroubleshootingLogFolder' command should provide a path",
            "'UpdateDocument' command should provide a path to an existing document as the first argument. '/no/a'", "'UpdateDocument' command should provide a path to a project file",
            "'UpdateDocument' command should provide a path to an existing file as the second argument. '/no/b'", "'LocateInRhapsody' command should provide a line number" })
            Assert.Contains(logger.Lines, x => x.StartsWith("ERROR: " + error));
        // Only the well-formed SetActiveProject;App raised the event.
        Assert.Equal("App", activeProject);
        logger.WaitFor("ERROR: 'SetActiveProject' command should provide project name as an argument.");
        logger.WaitFor("ERROR: Invalid VisualStudioCommand, unexpected subcommand ''.");
        logger.WaitFor("TRACE: Discarding command: 'Other'.");
    }

    [Fact]
    public void NotificationsSetTheDmcaModeAndReportProjectEvents()
    {
        // With no model open Rhapsody answers no mode.
        Assert.Equal(RhapsodyDmcaMode.None, instance.DmcaMode);
        rhapsody.Notify("OnSetDMCAMode", "Bidirectional");
        Wait.Until(() => instance.DmcaMode == RhapsodyDmcaMode.Bidirectional, "the DMCA mode");
        Assert.True(instance.IsRoundtripEnabled);
        rhapsody.Notify("OnSetDMCAMode", "Sometimes");
        logger.WaitFor("ERROR: Unexpected DMCA mode value 'Sometimes'.");
        Wait.Until(() => instance.DmcaMode == RhapsodyDmcaMode.None, "no DMCA mode");
        rhapsody.Notify("OnSetDMCAMode");
        logger.WaitFor("ERROR: Rhapsody COM message 'OnSetDMCAMode' is missing required arguments.");

        IRhapsodyInstance opened = null;
        factory.NotifyProjectOpened += x => opened = x;
        rhapsody.Notify("OnRhapsodyEvent", "ProjectOpened");
        Wait.Until(() => opened == instance, "the project opened notification");
        rhapsody.Notify("OnRhapsodyEvent", "Renamed");
        logger.WaitFor("TRACE: Discarded Rhapsody message 'OnRhapsodyEvent'.'Renamed'.");
        rhapsody.Notify("Other");
        logger.WaitFor("TRACE: Discarded message from Rhapsody 'Other'.");
    }
}
