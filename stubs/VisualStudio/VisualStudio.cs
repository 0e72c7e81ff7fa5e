// Stand-in for Visual Studio: the automation object model (DTE) over the solution, projects and
// documents, the services a package asks for (SDTE, SVsOutputWindow, SVsUIShell), a real WinForms
// main window, and the menu of the package's command table. Its user's actions (open a solution,
// select, edit, use the menu, answer message boxes and dialogs, ...) are the public methods; what
// Visual Studio shows is printed to Output.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using StandIns;

namespace VisualStudioStandIn
{
    public class VisualStudio : IServiceProvider
    {
        public static TextWriter Output = Console.Out;

        internal readonly Dte Dte;
        internal readonly Events Events = new Events();
        internal readonly Form MainForm;
        internal Solution Solution;
        internal readonly List<Document> Documents = new List<Document>();
        internal Window ActiveWindow;
        internal object[] Selection = new object[0];
        private readonly OutputWindow outputWindow;
        private readonly UIShell uiShell;
        private readonly List<Package> packages = new List<Package>();
        private readonly List<CommandEntry> commands = new List<CommandEntry>();
        private readonly LinkedList<Reply> replies = new LinkedList<Reply>();
        private readonly System.Windows.Forms.Timer dialogWatch = new System.Windows.Forms.Timer { Interval = 100 };
        private Form dialog;
        private bool endOfInput;
        private int waiting;

        /// <summary>True while a message box or a dialog waits for the user.</summary>
        public bool AwaitsUser => waiting > 0 || Application.OpenForms.Cast<Form>().Any(x => x.Modal && x.Visible);

        /// <summary>Raised when Visual Studio quits.</summary>
        public event Action Quitting;

        /// <param name="mainForm">The main window, created on the UI thread.</param>
        public VisualStudio(Form mainForm)
        {
            MainForm = mainForm;
            Dte = new Dte(this);
            Solution = new Solution(this);
            outputWindow = new OutputWindow(this);
            uiShell = new UIShell(this);
            dialogWatch.Tick += (sender, e) => WatchDialogs();
            dialogWatch.Start();
        }

        internal void Print(string text)
        {
            lock (Output)
                Output.WriteLine(text);
        }

        public object GetService(Type serviceType)
        {
            // Only SDTE, SVsOutputWindow and SVsUIShell are served here, and any other service
            // type gives null, whereas Visual Studio provides many more services through the same
            // provider.
            if (serviceType == typeof(SDTE))
                return Dispatcher.For(Dte);
            if (serviceType == typeof(SVsOutputWindow))
                return Dispatcher.For(outputWindow);
            if (serviceType == typeof(SVsUIShell))
                return Dispatcher.For(uiShell);
            return null;
        }

        /// <summary>Loads a package with its command table (.vsct): the menu knows its commands from there.</summary>
        public void LoadPackage(Package package, string commandTable)
        {
            XNamespace ns = "http://schemas.microsoft.com/VisualStudio/2005-10-18/CommandTable";
            XElement table = XElement.Load(commandTable);
            var guids = table.Descendants(ns + "GuidSymbol").ToDictionary(x => (string)x.Attribute("name"), x => x);
            int Id(XElement command, string attribute)
            {
                XElement guid = guids[(string)command.Attribute("guid")];
                string value = (string)guid.Elements(ns + "IDSymbol").First(x => (string)x.Attribute("name") == (string)command.Attribute(attribute)).Attribute("value");
                return Convert.ToInt32(value, 16);
            }
            foreach (XElement command in table.Descendants(ns + "Button").Concat(table.Descendants(ns + "Combo")))
            {
                commands.Add(new CommandEntry
                {
                    Name = (string)command.Attribute("id"),
                    Group = new Guid((string)guids[(string)command.Attribute("guid")].Attribute("value")),
                    Id = Id(command, "id"),
                    ListId = command.Attribute("idCommandList") != null ? Id(command, "idCommandList") : 0,
                    Text = (string)command.Descendants(ns + "ButtonText").FirstOrDefault(),
                    Kind = command.Elements(ns + "CommandFlag").Any(x => x.Value == "DynamicItemStart") ? "DynamicItemStart" : (string)command.Attribute("type"),
                    Package = package,
                });
            }
            packages.Add(package);
            package.SetSite(this);
        }

        #region The user's actions

        public void OpenSolution(string fileName)
        {
            if (Solution.IsOpen)
                CloseSolution();
            Solution = new Solution(this);
            Solution.Load(fileName);
            Print($"Opened the solution {Solution.FileName}: {string.Join(", ", Solution.AllProjects.Where(x => x.Kind != Solution.SolutionFolderKind).Select(x => x.Name))}.");
            Events.SolutionEvents.RaiseOpened();
        }

        public void CloseSolution()
        {
            foreach (Document document in Documents.ToArray())
                CloseDocument(document.FullName);
            foreach (Project project in Solution.AllProjects.Where(x => x.Vc != null))
                project.Vc.SaveVariables();
            string name = Solution.FileName;
            Solution = new Solution(this);
            Selection = new object[0];
            Print($"Closed the solution {name}.");
            Events.SolutionEvents.RaiseAfterClosing();
        }

        /// <summary>Selects projects in the Solution Explorer.</summary>
        public void Select(params string[] projectNames)
        {
            Selection = projectNames.Select(x => (object)new UIHierarchyItem(FindProject(x))).ToArray();
            Print($"Selected {string.Join(", ", projectNames)}.");
        }

        /// <summary>Selects files (project items) in the Solution Explorer.</summary>
        public void SelectFiles(params string[] fileNames)
        {
            Selection = fileNames.Select(x => (object)new UIHierarchyItem(FindItem(x) ?? throw new ArgumentException($"No project has the file {x}."))).ToArray();
            Print($"Selected {string.Join(", ", fileNames)}.");
        }

        /// <summary>Opens the file in the editor, goes to the line and changes the text there.</summary>
        public void Edit(string fileName, int line)
        {
            Document document = OpenDocument(fileName);
            document.Selection.MoveTo(line, 1, false);
            document.Saved = false;
            Print($"Edited {document.FullName} at line {document.Selection.CurrentLine}.");
        }

        public void Save(string fileName)
        {
            (FindDocument(fileName) ?? throw new ArgumentException($"{fileName} is not open.")).Save(string.Empty);
        }

        public void CloseDocument(string fileName)
        {
            Document document = FindDocument(fileName) ?? throw new ArgumentException($"{fileName} is not open.");
            Events.DocumentEvents.RaiseDocumentClosing(document);
            Documents.Remove(document);
            if (ActiveWindow == document.Window)
                ActiveWindow = null;
            Print($"Closed {document.FullName}" + (document.Saved ? "." : " without saving."));
        }

        /// <summary>Adds a file to the project; a file that does not exist yet is created empty.</summary>
        public void AddFile(string projectName, string fileName)
        {
            if (!File.Exists(fileName))
                File.WriteAllText(fileName, string.Empty);
            FindProject(projectName).Vc.AddFile(fileName);
        }

        public void RemoveFile(string projectName, string fileName)
        {
            FindProject(projectName).Vc.AllFiles.First(x => string.Equals(x.FullPath, Solution.VsPath(fileName), StringComparison.OrdinalIgnoreCase)).Remove();
        }

        public void RenameProject(string oldName, string newName)
        {
            Project project = FindProject(oldName);
            string oldFileName = project.FileName;
            project.Name = newName;
            project.FileName = Path.Combine(Path.GetDirectoryName(oldFileName), newName + Path.GetExtension(oldFileName)).Replace('/', '\\');
            project.UniqueName = Path.Combine(Path.GetDirectoryName(project.UniqueName), newName + Path.GetExtension(oldFileName)).Replace('/', '\\');
            Print($"Renamed the project {oldName} to {newName}.");
            if (project.Vc != null)
                Events.VCProjectEngineEvents.RaiseItemRenamed(Dispatcher.For(project.Vc), null, oldName);
            Events.SolutionEvents.RaiseProjectRenamed(project, oldFileName);
        }

        public void RemoveProject(string name)
        {
            Project project = FindProject(name);
            Solution.Remove(project);
            Print($"Removed the project {name} from the solution.");
            Events.SolutionEvents.RaiseProjectRemoved(project);
        }

        /// <summary>Makes Visual Studio the active application, as switching to it does.</summary>
        public void Activate()
        {
            MainForm.Activate();
            Print("Visual Studio is the active application.");
            // The system's WM_ACTIVATEAPP, sent to the main window through the window system.
            Type xplat = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUI");
            Type msg = typeof(Form).Assembly.GetType("System.Windows.Forms.Msg");
            MethodInfo send = xplat.GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .First(x => x.Name == "SendMessage" && x.GetParameters().Length == 4 && x.GetParameters()[1].ParameterType == msg);
            send.Invoke(null, new object[] { MainForm.Handle, Enum.ToObject(msg, 0x001C), (IntPtr)1, IntPtr.Zero });
        }

        /// <summary>Opens the menu that shows the command: Visual Studio asks for its state, and the user clicks it when it is enabled.</summary>
        public void Menu(string name)
        {
            CommandEntry entry = FindCommand(name);
            OleMenuCommand command = entry.Find(entry.Id);
            int status = command.OleStatus;
            Print($"{entry.Text}: {(command.Enabled ? "enabled" : "disabled")}");
            if (command.Enabled && command.Visible)
                command.Invoke(null);
        }

        /// <summary>Opens the package's menus and toolbar: tells the state of each command, list and combo.</summary>
        public void Menus()
        {
            foreach (CommandEntry entry in commands)
            {
                if (entry.Kind == "DynamicItemStart")
                    List(entry.Name);
                else
                {
                    OleMenuCommand command = entry.Find(entry.Id);
                    int status = command.OleStatus;
                    Print($"{entry.Text} ({entry.Name}): {(command.Enabled ? "enabled" : "disabled")}");
                }
            }
        }

        /// <summary>Opens the menu of a dynamic list and tells its items.</summary>
        public void List(string name)
        {
            CommandEntry entry = FindCommand(name);
            string[] items = Items(entry).Select((x, i) => $"  {i}: {x.Text} ({(x.Enabled ? "enabled" : "disabled")})").ToArray();
            Print($"{entry.Text}:" + (items.Length == 0 ? " (empty)" : string.Empty));
            foreach (string item in items)
                Print(item);
        }

        /// <summary>Clicks item n of a dynamic list.</summary>
        public void Menu(string name, int item)
        {
            CommandEntry entry = FindCommand(name);
            // The items before it are queried first, as opening the menu does; the state is item n's.
            OleMenuCommand command = Items(entry).ElementAtOrDefault(item);
            if (command == null || !command.Enabled)
            {
                Print($"{entry.Text}: item {item} is not there or disabled.");
                return;
            }
            Print($"{entry.Text}: {command.Text}");
            // The click finds the item's command again, as Visual Studio does.
            entry.Find(entry.Id + item).Invoke(null);
        }

        private IEnumerable<OleMenuCommand> Items(CommandEntry entry)
        {
            for (int i = 0; ; i++)
            {
                OleMenuCommand command = entry.Find(entry.Id + i);
                if (command == null)
                    yield break;
                int status = command.OleStatus;
                if (!command.Visible)
                    yield break;
                yield return command;
            }
        }

        /// <summary>
        /// Without a value, tells the combo's value and its list; with one, chooses it: an item's
        /// text, or its number in the list.
        /// </summary>
        public void Combo(string name, string value = null)
        {
            CommandEntry entry = FindCommand(name);
            OleMenuCommand combo = entry.Find(entry.Id);
            int status = combo.OleStatus;
            string[] list = (string[])Variant(entry.Find(entry.ListId)) ?? new string[0];
            if (value == null)
            {
                Print($"{entry.Text} {Variant(combo)} ({(combo.Enabled ? "enabled" : "disabled")})");
                for (int i = 0; i < list.Length; i++)
                    Print($"  {i}: {list[i]}");
                return;
            }
            if (!combo.Enabled)
            {
                Print($"{entry.Text} is disabled.");
                return;
            }
            int index = int.TryParse(value, out int number) ? number : Array.FindIndex(list, x => x.Trim() == value.Trim());
            object input = entry.Kind == "IndexCombo" ? (object)index : index >= 0 && index < list.Length ? list[index] : value;
            Print($"{entry.Text} {(index >= 0 && index < list.Length ? list[index].Trim() : value)}");
            combo.Invoke(input, IntPtr.Zero);
        }

        private static object Variant(OleMenuCommand command)
        {
            IntPtr variant = Marshal.AllocCoTaskMem(32);
            try
            {
                Marshal.GetNativeVariantForObject(null, variant);
                command.Invoke(null, variant);
                return Marshal.GetObjectForNativeVariant(variant);
            }
            finally
            {
                Marshal.FreeCoTaskMem(variant);
            }
        }

        /// <summary>Tells the project's files and build settings, as its property pages would.</summary>
        public void Show(string projectName)
        {
            Project project = FindProject(projectName);
            Print($"Project {project.Name} ({project.UniqueName}):");
            void Items(ProjectItems items, string indent)
            {
                foreach (ProjectItem item in items.Items)
                {
                    Print(indent + (item.Kind == ProjectItem.FolderKind ? item.Name + "\\" : item.File.RelativePath));
                    Items(item.ProjectItems, indent + "  ");
                }
            }
            Items(project.ProjectItems, "  ");
            if (project.Vc != null)
            {
                VcConfiguration configuration = project.Vc.Find(project.Active.FullName);
                Print($"  configuration {configuration.Name}, {configuration.ConfigurationType}");
                Print($"  include directories: {configuration.Compiler.AdditionalIncludeDirectories}");
                Print($"  preprocessor definitions: {configuration.Compiler.PreprocessorDefinitions}");
                Print($"  exception handling: {configuration.Compiler.ExceptionHandling}, compile as: {configuration.Compiler.CompileAs}");
                Print($"  library directories: {configuration.Linker.AdditionalLibraryDirectories}");
                Print($"  dependencies: {configuration.Linker.AdditionalDependencies}");
            }
            foreach (string dependency in Solution.SolutionBuild.BuildDependencies.Of(project))
                Print($"  depends on {dependency}");
            foreach (var variable in project.Variables.Where(x => !string.IsNullOrEmpty(x.Value as string)))
                Print($"  {variable.Key} = {variable.Value}");
        }

        /// <summary>Sets an option in Tools > Options; the packages keep it for the user.</summary>
        public void Options(string name, string value)
        {
            foreach (Package package in packages)
            {
                foreach (ProvideOptionPageAttribute registration in package.GetType().GetCustomAttributes(typeof(ProvideOptionPageAttribute), true))
                {
                    var page = (DialogPage)package.GetAutomationObject(registration.CategoryName + "." + registration.PageName);
                    PropertyDescriptor option = TypeDescriptor.GetProperties(page).Cast<PropertyDescriptor>()
                        .FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(x.DisplayName, name, StringComparison.OrdinalIgnoreCase));
                    if (option != null)
                    {
                        option.SetValue(page, option.Converter.ConvertFromInvariantString(value));
                        page.SaveSettingsToStorage();
                        Print($"Options > {registration.CategoryName} > {registration.PageName}: {option.DisplayName} = {option.GetValue(page)}");
                        return;
                    }
                }
            }
            throw new ArgumentException($"No option {name}.");
        }

        public void Quit()
        {
            Print("Visual Studio quits.");
            Quitting?.Invoke();
        }

        #endregion

        #region Message boxes and dialogs

        private class Reply
        {
            public string Text;
            public bool? Check;
            public bool Choose;
        }

        /// <summary>The user's reply to the message box or dialog shown, or to the next one.</summary>
        public void Answer(string button) => AddReply(new Reply { Text = button });

        /// <summary>Checks or unchecks a check box or tree item of the dialog shown, or of the next one.</summary>
        public void Check(string text, bool value) => AddReply(new Reply { Text = text, Check = value });

        /// <summary>Chooses the item of a drop-down list of the dialog shown, or of the next one.</summary>
        public void Choose(string item) => AddReply(new Reply { Text = item, Choose = true });

        private void AddReply(Reply reply)
        {
            lock (replies)
            {
                replies.AddLast(reply);
                Monitor.PulseAll(replies);
            }
        }

        /// <summary>No more input comes: message boxes take their default button, dialogs are cancelled.</summary>
        public void EndOfInput()
        {
            lock (replies)
            {
                endOfInput = true;
                Monitor.PulseAll(replies);
            }
        }

        /// <summary>Waits for the user's reply; on the UI thread, windows go on working meanwhile.</summary>
        private Reply NextReply(Func<Reply, bool> accept)
        {
            bool uiThread = !MainForm.InvokeRequired;
            lock (replies)
            {
                waiting++;
                try
                {
                    return WaitForReply(accept, uiThread);
                }
                finally
                {
                    waiting--;
                }
            }
        }

        private Reply WaitForReply(Func<Reply, bool> accept, bool uiThread)
        {
            {
                while (true)
                {
                    Reply reply = replies.FirstOrDefault(accept);
                    if (reply != null)
                    {
                        replies.Remove(reply);
                        return reply;
                    }
                    if (endOfInput)
                        return null;
                    if (uiThread)
                    {
                        Monitor.Exit(replies);
                        Application.DoEvents();
                        Thread.Sleep(20);
                        Monitor.Enter(replies);
                    }
                    else
                        Monitor.Wait(replies);
                }
            }
        }

        /// <summary>
        /// Any button set other than OK/Cancel, Yes/No/Cancel and Yes/No is shown with the single
        /// OK button and answered at once without waiting for a reply, whereas Visual Studio also
        /// shows sets such as Abort/Retry/Ignore and waits for the user's click.
        /// </summary>
        internal int ShowMessageBox(string title, string text, OLEMSGBUTTON buttons, OLEMSGDEFBUTTON defaultButton, OLEMSGICON icon)
        {
            string[] names;
            switch (buttons)
            {
                case OLEMSGBUTTON.OLEMSGBUTTON_OKCANCEL: names = new[] { "OK", "Cancel" }; break;
                case OLEMSGBUTTON.OLEMSGBUTTON_YESNOCANCEL: names = new[] { "Yes", "No", "Cancel" }; break;
                case OLEMSGBUTTON.OLEMSGBUTTON_YESNO: names = new[] { "Yes", "No" }; break;
                default: names = new[] { "OK" }; break;
            }
            Print($"Message box \"{title}\" ({icon.ToString().Substring(11).ToLowerInvariant()}): {text.TrimEnd()} [{string.Join("/", names)}]");
            string answer = names.Length == 1 ? names[0] : NextReply(x => x.Check == null && names.Any(y => string.Equals(x.Text, y, StringComparison.OrdinalIgnoreCase)))?.Text
                ?? names[Math.Min((int)defaultButton, names.Length - 1)];
            answer = names.First(x => string.Equals(x, answer, StringComparison.OrdinalIgnoreCase));
            if (names.Length > 1)
                Print($"Answered {answer}.");
            return new Dictionary<string, int> { ["OK"] = 1, ["Cancel"] = 2, ["Yes"] = 6, ["No"] = 7 }[answer];
        }

        /// <summary>Asks the user a question in a dialog of Visual Studio's own; null without input.</summary>
        internal string Ask(string question)
        {
            Print(question);
            return NextReply(x => x.Check == null)?.Text;
        }

        /// <summary>Shows the user a modal dialog as it opens, and applies the user's replies to it.</summary>
        private void WatchDialogs()
        {
            Form shown = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Modal && x.Visible && x.DialogResult == DialogResult.None);
            if (shown == null || dialogWatch.Tag != null)
                return;
            if (shown != dialog)
            {
                dialog = shown;
                Print($"Dialog \"{shown.Text}\":");
                PrintControls(shown.Controls, "  ");
            }
            Reply reply;
            lock (replies)
            {
                reply = replies.FirstOrDefault();
                if (reply == null && endOfInput)
                    reply = new Reply { Text = "Cancel" };
                if (reply == null)
                    return;
                var target = reply.Check == null
                    ? Controls(shown).FirstOrDefault(x => x.Visible && x is Button && x.Text.Trim().Equals(reply.Text.Trim(), StringComparison.OrdinalIgnoreCase))
                    : Controls(shown).FirstOrDefault(x => x.Visible && x is CheckBox && x.Text.IndexOf(reply.Text, StringComparison.OrdinalIgnoreCase) >= 0);
                TreeNode node = reply.Check == null ? null : Controls(shown).OfType<TreeView>().SelectMany(x => Nodes(x.Nodes)).FirstOrDefault(x => x.Text.IndexOf(reply.Text, StringComparison.OrdinalIgnoreCase) >= 0);
                ComboBox list = reply.Choose ? Controls(shown).OfType<ComboBox>().FirstOrDefault(x => x.Visible) : null;
                object item = list?.Items.Cast<object>().FirstOrDefault(x => list.GetItemText(x).IndexOf(reply.Text, StringComparison.OrdinalIgnoreCase) >= 0);
                // A button is clicked once it is enabled; at the end of input, a disabled one gives way.
                if (target is Button && !target.Enabled)
                {
                    if (endOfInput)
                    {
                        replies.Remove(reply);
                        Print($"No more input: {target.Text} stays disabled, so the reply {reply.Text} is not given.");
                    }
                    return;
                }
                replies.Remove(reply);
                dialogWatch.Tag = reply;
                try
                {
                    if (item != null)
                        list.SelectedItem = item;
                    else if (target is CheckBox checkBox)
                        checkBox.Checked = reply.Check.Value;
                    else if (node != null)
                        node.Checked = reply.Check.Value;
                    else if (target is Button button)
                    {
                        PrintControls(shown.Controls, "  ");
                        Print($"Clicked {button.Text}.");
                        button.PerformClick();
                    }
                    else if (reply.Text == "Cancel" && reply.Check == null && !reply.Choose)
                        shown.DialogResult = DialogResult.Cancel;
                    else
                        Print($"The dialog has no {reply.Text}.");
                }
                finally
                {
                    dialogWatch.Tag = null;
                }
            }
        }

        private static IEnumerable<Control> Controls(Control parent) => parent.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Controls(x)));

        private static IEnumerable<TreeNode> Nodes(TreeNodeCollection nodes) => nodes.Cast<TreeNode>().SelectMany(x => new[] { x }.Concat(Nodes(x.Nodes)));

        private void PrintControls(Control.ControlCollection controls, string indent)
        {
            foreach (Control control in controls.Cast<Control>().Where(x => x.Visible).OrderBy(x => x.Top).ThenBy(x => x.Left))
            {
                switch (control)
                {
                    case CheckBox checkBox: Print($"{indent}[{(checkBox.Checked ? "x" : " ")}] {checkBox.Text}"); break;
                    case Button button: Print($"{indent}<{button.Text}>{(button.Enabled ? string.Empty : " (disabled)")}"); break;
                    case ComboBox comboBox: Print($"{indent}{(comboBox.Text.Length > 0 ? comboBox.Text : "(none)")} of: {string.Join(" | ", comboBox.Items.Cast<object>().Select(comboBox.GetItemText))}"); break;
                    case TreeView tree:
                        foreach (TreeNode node in Nodes(tree.Nodes))
                            Print($"{indent}{new string(' ', 2 * node.Level)}[{(node.Checked ? "x" : " ")}] {node.Text}");
                        break;
                    case StatusStrip status: Print($"{indent}{string.Join(" ", status.Items.Cast<ToolStripItem>().Select(x => x.Text).Where(x => !string.IsNullOrEmpty(x)))}"); break;
                    default:
                        if (control.Text.Length > 0)
                            Print(indent + control.Text.TrimEnd());
                        break;
                }
            }
        }

        #endregion

        #region Model lookups

        internal Project FindProject(string name) => Solution.AllProjects.FirstOrDefault(x => x.Name == name) ?? throw new ArgumentException($"The solution has no project {name}.");

        internal ProjectItem FindItem(string fileName) => Solution.AllProjects.Where(x => x.Vc != null).SelectMany(x => x.Vc.AllFiles)
            .FirstOrDefault(x => string.Equals(x.FullPath, Solution.VsPath(fileName), StringComparison.OrdinalIgnoreCase))?.Item;

        internal Document FindDocument(string fileName) => fileName == null ? null : Documents.FirstOrDefault(x => string.Equals(x.FullName, Solution.VsPath(fileName), StringComparison.OrdinalIgnoreCase));

        /// <summary>The document of the file, opened in the editor and activated.</summary>
        internal Document OpenDocument(string fileName)
        {
            Document document = FindDocument(fileName);
            if (document == null)
            {
                document = new Document(this, Solution.VsPath(fileName));
                Documents.Add(document);
                Print($"Opened {document.FullName}.");
                Events.DocumentEvents.RaiseDocumentOpened(document);
            }
            ActivateWindow(document.Window);
            return document;
        }

        internal void ActivateWindow(Window window)
        {
            if (ActiveWindow != window)
            {
                Window lost = ActiveWindow;
                ActiveWindow = window;
                Events.WindowEvents.RaiseWindowActivated(window, lost);
            }
        }

        private CommandEntry FindCommand(string name) => commands.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(x.Text, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"The menu has no {name}.");

        /// <summary>A command of the command table, found in its package's command service.</summary>
        private class CommandEntry
        {
            public string Name;
            public Guid Group;
            public int Id;
            public int ListId;
            public string Text;
            public string Kind;
            public Package Package;

            public OleMenuCommand Find(int id)
            {
                var service = (OleMenuCommandService)((IServiceProvider)Package).GetService(typeof(IMenuCommandService));
                return service.FindCommand(Group, id) ?? (id == Id ? throw new InvalidOperationException($"{Name} is not registered.") : null);
            }
        }

        /// <summary>Creates a C++ project, as File > New > Project does; its user names it.</summary>
        internal void NewProject()
        {
            string name = Ask("New Project dialog: the name of the new C++ project?");
            if (string.IsNullOrWhiteSpace(name))
                return;
            bool newSolution = !Solution.IsOpen;
            string folder = Path.Combine(newSolution ? Environment.CurrentDirectory : Path.GetDirectoryName(Solution.FileName), name);
            Directory.CreateDirectory(folder);
            Dte.StatusBar.Text = $"Creating project '{name}'...";
            File.WriteAllText(Path.Combine(folder, name + ".cpp"), "int main()\n{\n    return 0;\n}\n");
            File.WriteAllText(Path.Combine(folder, name + ".vcxproj"), string.Format(ProjectTemplate, name));
            if (newSolution)
            {
                File.WriteAllText(Path.Combine(folder, name + ".sln"), "Global\n\tGlobalSection(SolutionConfigurationPlatforms) = preSolution\n\t\tDebug|x86 = Debug|x86\n\t\tDebug|x64 = Debug|x64\n\tEndGlobalSection\nEndGlobal\n");
                OpenSolution(Path.Combine(folder, name + ".sln"));
            }
            var project = new Project(this, name, "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}", Path.Combine(folder, name + ".vcxproj"),
                Path.Combine(newSolution ? string.Empty : name, name + ".vcxproj").Replace('/', '\\')) { Guid = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}" };
            Solution.Add(project);
            Dte.StatusBar.Text = $"Creating project '{name}'... project creation successful.";
            Print($"Created the project {name} in {folder}.");
            Events.SolutionEvents.RaiseProjectAdded(project);
        }

        private const string ProjectTemplate = @"<?xml version=""1.0"" encoding=""utf-8""?>
<Project DefaultTargets=""Build"" xmlns=""http://schemas.microsoft.com/developer/msbuild/2003"">
  <ItemGroup Label=""ProjectConfigurations"">
    <ProjectConfiguration Include=""Debug|Win32""><Configuration>Debug</Configuration><Platform>Win32</Platform></ProjectConfiguration>
    <ProjectConfiguration Include=""Debug|x64""><Configuration>Debug</Configuration><Platform>x64</Platform></ProjectConfiguration>
  </ItemGroup>
  <ItemDefinitionGroup Condition=""'$(Configuration)|$(Platform)'=='Debug|Win32'"">
    <ClCompile><PreprocessorDefinitions>WIN32;_DEBUG;_CONSOLE;%(PreprocessorDefinitions)</PreprocessorDefinitions></ClCompile>
  </ItemDefinitionGroup>
  <ItemDefinitionGroup Condition=""'$(Configuration)|$(Platform)'=='Debug|x64'"">
    <ClCompile><PreprocessorDefinitions>_DEBUG;_CONSOLE;%(PreprocessorDefinitions)</PreprocessorDefinitions></ClCompile>
  </ItemDefinitionGroup>
  <ItemGroup>
    <ClCompile Include=""{0}.cpp"" />
  </ItemGroup>
</Project>
";

        #endregion
    }

    /// <summary>The automation root (DTE2).</summary>
    [StandsFor("EnvDTE.DTE", "EnvDTE80.DTE2")]
    public class Dte : Automation
    {
        private readonly VisualStudio vs;

        internal Dte(VisualStudio vs)
        {
            this.vs = vs;
            MainWindow = new Window(vs, null);
            ItemOperations = new ItemOperations(vs);
        }

        /// <summary>
        /// Version is fixed at 15.0 here, whereas Visual Studio reports the version of the instance
        /// that is running.
        /// </summary>
        public string Version => "15.0";
        public Solution Solution => vs.Solution;
        public Events Events => vs.Events;
        public Window MainWindow { get; }
        public StatusBar StatusBar { get; } = new StatusBar();
        public ItemOperations ItemOperations { get; }
        public ToolWindows ToolWindows => new ToolWindows(vs);
        public Document ActiveDocument => vs.ActiveWindow?.Document;
        /// <summary>
        /// Windows holds only the windows of open documents here, whereas in Visual Studio it also
        /// holds tool windows such as the Solution Explorer.
        /// </summary>
        public Items Windows => new Items(vs.Documents.Select(x => x.Window));
        public Items SelectedItems => new Items(vs.Selection.Cast<UIHierarchyItem>().Select(x => new SelectedItem(x.Object)));

        /// <summary>
        /// Only File.NewProject is carried out and commandArgs is ignored; any other name throws a
        /// COMException, while Visual Studio runs any of its named commands with the given
        /// arguments.
        /// </summary>
        public void ExecuteCommand(string commandName, string commandArgs)
        {
            if (commandName != "File.NewProject")
                throw new COMException($"Unknown command {commandName}.");
            vs.NewProject();
        }

        public void Quit() => vs.Quit();
    }

    /// <summary>A collection of automation objects (Windows, SelectedItems, ...).</summary>
    [StandsFor("EnvDTE.Projects", "EnvDTE.SelectedItems", "EnvDTE.SolutionConfigurations", "EnvDTE.Windows")]
    public class Items : Automation, IEnumerable
    {
        private readonly object[] items;

        internal Items(IEnumerable<object> items)
        {
            this.items = items.ToArray();
        }

        /// <summary>
        /// These collections offer only Count and enumeration; the EnvDTE collections also have an
        /// Item method that takes an index and, for some of them, a name.
        /// </summary>
        public int Count => items.Length;
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    [StandsFor("EnvDTE.StatusBar")]
    public class StatusBar : Automation
    {
        public string Text { get; set; } = "Ready";
    }

    [StandsFor("EnvDTE80.ToolWindows")]
    public class ToolWindows : Automation
    {
        internal ToolWindows(VisualStudio vs)
        {
            SolutionExplorer = new UIHierarchy(vs);
        }

        public UIHierarchy SolutionExplorer { get; }
    }

    [StandsFor("EnvDTE.UIHierarchy")]
    public class UIHierarchy : Automation
    {
        private readonly VisualStudio vs;

        internal UIHierarchy(VisualStudio vs)
        {
            this.vs = vs;
        }

        public object SelectedItems => vs.Selection.ToArray();
    }

    [StandsFor("EnvDTE.UIHierarchyItem")]
    public class UIHierarchyItem : Automation
    {
        internal UIHierarchyItem(object item)
        {
            Object = item;
        }

        public object Object { get; }
    }

    [StandsFor("EnvDTE.SelectedItem")]
    public class SelectedItem : Automation
    {
        internal SelectedItem(object item)
        {
            ProjectItem = item as ProjectItem;
            Project = item as Project;
        }

        public ProjectItem ProjectItem { get; }
        public Project Project { get; }
    }

    /// <summary>The output window: its panes' text goes to Output.</summary>
    [StandsFor("Microsoft.VisualStudio.Shell.Interop.IVsOutputWindow")]
    public class OutputWindow : Automation
    {
        private const int E_FAIL = unchecked((int)0x80004005);
        private readonly VisualStudio vs;
        private readonly Dictionary<Guid, OutputWindowPane> panes = new Dictionary<Guid, OutputWindowPane>();

        internal OutputWindow(VisualStudio vs)
        {
            this.vs = vs;
        }

        /// <summary>
        /// A pane exists here only after CreatePane has made it, so GetPane fails even for panes
        /// Visual Studio provides itself, such as the Build pane.
        /// </summary>
        public int GetPane(ref Guid pane, out object windowPane)
        {
            windowPane = panes.TryGetValue(pane, out OutputWindowPane found) ? found : null;
            return found != null ? 0 : E_FAIL;
        }

        /// <summary>
        /// The visible and clearWithSolution flags are ignored, so the pane is never cleared when a
        /// solution closes, as Visual Studio does for a nonzero clearWithSolution.
        /// </summary>
        public int CreatePane(ref Guid pane, string name, int visible, int clearWithSolution)
        {
            panes[pane] = new OutputWindowPane(vs, name);
            return 0;
        }
    }

    [StandsFor("Microsoft.VisualStudio.Shell.Interop.IVsOutputWindowPane")]
    public class OutputWindowPane : Automation
    {
        private readonly VisualStudio vs;
        private readonly string name;

        internal OutputWindowPane(VisualStudio vs, string name)
        {
            this.vs = vs;
            this.name = name;
        }

        /// <summary>
        /// Activate does nothing here; in Visual Studio it brings the pane to the front of the
        /// Output window.
        /// </summary>
        public int Activate() => 0;

        /// <summary>
        /// Instead of appending the text to a pane, this writes each line to Output with the pane's
        /// name in brackets and drops the line ends; an empty string still prints one line holding
        /// only the prefix, whereas Visual Studio would add nothing.
        /// </summary>
        public int OutputStringThreadSafe(string text)
        {
            foreach (string line in text.TrimEnd('\n').Split('\n'))
                vs.Print($"[{name}] {line.TrimEnd('\r')}");
            return 0;
        }
    }

    /// <summary>The shell's message box: Visual Studio's user answers it.</summary>
    [StandsFor("Microsoft.VisualStudio.Shell.Interop.IVsUIShell")]
    public class UIShell : Automation
    {
        private readonly VisualStudio vs;

        internal UIShell(VisualStudio vs)
        {
            this.vs = vs;
        }

        /// <summary>
        /// The arguments compRole, clsidComp, helpFile, helpContextId and sysAlert are ignored, and
        /// no window appears: the answer comes from the replies queued by Answer, or from the
        /// default button once input ends, where Visual Studio shows a modal message box.
        /// </summary>
        public int ShowMessageBox(uint compRole, ref Guid clsidComp, string title, string text, string helpFile, uint helpContextId,
            OLEMSGBUTTON buttons, OLEMSGDEFBUTTON defaultButton, OLEMSGICON icon, int sysAlert, out int result)
        {
            result = vs.ShowMessageBox(title, text, buttons, defaultButton, icon);
            return 0;
        }
    }
}
