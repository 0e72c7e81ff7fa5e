using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using VisualStudioStandIn;

namespace Example
{
    /// <summary>
    /// Visual Studio's part: a UI thread with a message loop, the stand-in Visual Studio with its
    /// main window, and the extension's package loaded and sited in it. Execute carries out one user
    /// action.
    /// </summary>
    public class Host : IDisposable
    {
        private readonly Thread uiThread;
        private Form mainForm;
        private Form quitForm;
        private ApplicationContext context;
        private VisualStudio vs;
        private Package package;
        private RhapsodyStandIn.Application rhapsody;
        private bool disposed;

        /// <summary>Set once Visual Studio has quit.</summary>
        public bool Quit { get; private set; }

        /// <param name="output">Where Visual Studio and Rhapsody show what they do.</param>
        /// <param name="solution">The solution to open at the start, if any.</param>
        /// <param name="settingsFolder">Where the user's options are kept; by default in the user's application data.</param>
        /// <param name="rhapsodyModel">A model to open in a Rhapsody started before Visual Studio, if any.</param>
        public Host(TextWriter output, string solution = null, string settingsFolder = null, string rhapsodyModel = null)
        {
            output = TextWriter.Synchronized(output);
            VisualStudio.Output = output;
            RhapsodyStandIn.Application.Output = output;
            StandIns.ComRuntime.Start(output);
            RhapsodyStandIn.Server.Register();
            if (rhapsodyModel != null)
                RhapsodyStandIn.Server.Start().openProject(rhapsodyModel);
            DialogPage.SettingsFolder = settingsFolder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VisualStudioStandIn");
            var started = new ManualResetEventSlim();
            Exception failure = null;
            uiThread = new Thread(() =>
            {
                try
                {
                    mainForm = new Form { Text = "Visual Studio", Width = 800, Height = 600 };
                    mainForm.CreateControl();
                    // A hidden window of this thread, through which Dispose can ask its message loop to quit once the main form is gone.
                    quitForm = new Form();
                    _ = quitForm.Handle;
                    vs = new VisualStudio(mainForm);
                    vs.Quitting += () => new Thread(Dispose).Start();
                    mainForm.Show();
                    // Visual Studio finds the package by its registered type, and its command table beside it.
                    Type type = Type.GetType("IBM.Rhapsody.VisualStudioExtension.VSPackage, IBM.Rhapsody.VisualStudioExtension", true);
                    package = (Package)Activator.CreateInstance(type);
                    string commandTable = Path.Combine(Path.GetDirectoryName(type.Assembly.Location), "VSPackage.vsct");
                    vs.LoadPackage(package, commandTable);
                    if (solution != null)
                        vs.OpenSolution(solution);
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
                started.Set();
                if (failure == null)
                    Application.Run(context = new ApplicationContext(mainForm));
            });
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.Start();
            started.Wait();
            if (failure != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }

        public VisualStudio VisualStudio => vs;

        /// <summary>
        /// Carries out one user action:
        ///   open &lt;sln&gt;, close, select &lt;project&gt;..., select-files &lt;path&gt;..., edit &lt;file&gt; [line],
        ///   save &lt;file&gt;, close-doc &lt;file&gt;, add-file &lt;project&gt; &lt;path&gt;, remove-file &lt;project&gt; &lt;path&gt;,
        ///   rename-project &lt;old&gt; &lt;new&gt;, remove-project &lt;name&gt;, activate, menus, menu &lt;command&gt; [item],
        ///   list &lt;dynamic list&gt;, combo &lt;name&gt; [value], answer &lt;button&gt;, check &lt;text&gt;,
        ///   uncheck &lt;text&gt;, choose &lt;item&gt;, show &lt;project&gt;, options &lt;name&gt; &lt;value&gt;, sleep &lt;ms&gt;, quit,
        ///   and Rhapsody's (see Rhapsody).
        /// Words with spaces go in double quotes. The action runs on the UI thread; Execute returns
        /// when it is done, or when it waits for the user's answer to a message box or dialog.
        /// </summary>
        public void Execute(string line)
        {
            string[] words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>().Select(x => x.Groups[1].Success ? x.Groups[1].Value : x.Groups[2].Value).ToArray();
            if (words.Length == 0 || words[0].StartsWith("#"))
                return;
            string verb = words[0];
            string[] args = words.Skip(1).ToArray();
            switch (verb)
            {
                case "answer": vs.Answer(string.Join(" ", args)); return;
                case "check": vs.Check(string.Join(" ", args), true); return;
                case "uncheck": vs.Check(string.Join(" ", args), false); return;
                case "choose": vs.Choose(string.Join(" ", args)); return;
                case "sleep": Thread.Sleep(int.Parse(args[0])); return;
                case "quit": Dispose(); return;
                case "rhapsody": Rhapsody(args); return;
            }
            Action action = Action(verb, args);
            if (action == null)
            {
                VisualStudio.Output.WriteLine($"Unknown action: {line}");
                return;
            }
            var done = new ManualResetEventSlim();
            mainForm.BeginInvoke((MethodInvoker)(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    VisualStudio.Output.WriteLine($"Failed: {(ex is System.Reflection.TargetInvocationException ? ex.InnerException : ex).Message}");
                }
                finally
                {
                    done.Set();
                }
            }));
            while (!done.Wait(50) && !vs.AwaitsUser)
            {
            }
        }

        /// <summary>
        /// What Rhapsody's user does, in the latest Rhapsody running, unless use chose one:
        ///   rhapsody start [language] [x64] [version] [deny], rhapsody use &lt;process&gt;,
        ///   rhapsody open &lt;model&gt;, rhapsody send &lt;type&gt; [name=value]...,
        ///   rhapsody notify &lt;type&gt; [argument]..., rhapsody generate, rhapsody delete &lt;class&gt;,
        ///   rhapsody show, rhapsody close.
        /// Rhapsody runs apart from Visual Studio, so this runs on the input's thread.
        /// </summary>
        private void Rhapsody(string[] args)
        {
            try
            {
                string verb = args.FirstOrDefault();
                string[] rest = args.Skip(1).ToArray();
                if (verb == "start")
                {
                    RhapsodyStandIn.Server.Start(rest.FirstOrDefault(x => x != "x64" && x != "deny" && !char.IsDigit(x[0])) ?? "C++",
                        rest.Contains("x64"), rest.FirstOrDefault(x => char.IsDigit(x[0])) ?? RhapsodyStandIn.Server.DefaultVersion, !rest.Contains("deny"));
                    return;
                }
                if (verb == "use")
                {
                    rhapsody = RhapsodyStandIn.Server.Running.First(x => x.Id.Contains(":" + rest[0]));
                    return;
                }
                RhapsodyStandIn.Application app = RhapsodyStandIn.Server.Running.Contains(rhapsody) ? rhapsody : RhapsodyStandIn.Server.Running.LastOrDefault()
                    ?? throw new InvalidOperationException("No Rhapsody is running.");
                switch (verb)
                {
                    case "open": app.openProject(rest[0]); break;
                    case "send": app.Send(rest[0], rest.Skip(1).ToArray()); break;
                    case "notify": app.Notify(rest[0], rest.Skip(1).ToArray()); break;
                    case "generate": app.generate(); break;
                    case "delete": app.Delete(rest[0]); break;
                    case "show": app.Show(); break;
                    case "close": app.Close(); break;
                    default: VisualStudio.Output.WriteLine($"Unknown Rhapsody action: {verb}"); break;
                }
            }
            catch (Exception ex)
            {
                VisualStudio.Output.WriteLine($"Failed: {ex.Message}");
            }
        }

        private Action Action(string verb, string[] args)
        {
            switch (verb)
            {
                case "open": return () => vs.OpenSolution(args[0]);
                case "close": return () => vs.CloseSolution();
                case "select": return () => vs.Select(args);
                case "select-files": return () => vs.SelectFiles(args);
                case "edit": return () => vs.Edit(args[0], args.Length > 1 ? int.Parse(args[1]) : 1);
                case "save": return () => vs.Save(args[0]);
                case "close-doc": return () => vs.CloseDocument(args[0]);
                case "add-file": return () => vs.AddFile(args[0], args[1]);
                case "remove-file": return () => vs.RemoveFile(args[0], args[1]);
                case "rename-project": return () => vs.RenameProject(args[0], args[1]);
                case "remove-project": return () => vs.RemoveProject(args[0]);
                case "activate": return () => vs.Activate();
                case "menu": return args.Length > 1 ? (Action)(() => vs.Menu(args[0], int.Parse(args[1]))) : () => vs.Menu(args[0]);
                case "list": return () => vs.List(args[0]);
                case "menus": return () => vs.Menus();
                case "combo": return () => vs.Combo(args[0], args.Length > 1 ? args[1] : null);
                case "show": return () => vs.Show(args[0]);
                case "options": return () => vs.Options(args[0], string.Join(" ", args.Skip(1)));
                default: return null;
            }
        }

        /// <summary>Quits Visual Studio: the package is disposed and the UI thread ends.</summary>
        public void Dispose()
        {
            lock (this)
            {
                if (!disposed)
                {
                    disposed = true;
                    vs.EndOfInput();
                    // Open dialogs are cancelled first: the extension's tasks that show them hold its locks.
                    for (int i = 0; i < 100 && (bool)mainForm.Invoke((Func<bool>)(() => Application.OpenForms.Cast<Form>().Any(x => x.Modal))); i++)
                        Thread.Sleep(50);
                    mainForm.Invoke((MethodInvoker)(() =>
                    {
                        package.Dispose();
                        mainForm.Close();
                    }));
                    // Closed while a cancelled dialog's message loop is still unwinding, the main form asks no
                    // quit of the outer loop: the hidden window's quit does, once the outer loop is current.
                    while (!uiThread.Join(100))
                        quitForm.BeginInvoke((MethodInvoker)(() =>
                        {
                            context.MainForm = quitForm;
                            context.ExitThread();
                        }));
                    Quit = true;
                }
            }
        }
    }
}
