// Stand-in for Visual Studio's editor: documents are real files, opened in windows, with a text
// selection; Save writes them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StandIns;

namespace VisualStudioStandIn
{
    [StandsFor("EnvDTE.Document")]
    public class Document : Automation
    {
        private readonly VisualStudio vs;
        internal string Text;

        internal Document(VisualStudio vs, string fullName)
        {
            this.vs = vs;
            FullName = fullName;
            Text = File.Exists(fullName) ? File.ReadAllText(fullName) : string.Empty;
            Window = new Window(vs, this);
            Selection = new TextSelection(this);
            Windows = new DocumentWindows(this);
        }

        public string FullName { get; }
        public bool Saved { get; internal set; } = true;
        public TextSelection Selection { get; }
        public DocumentWindows Windows { get; }
        internal Window Window { get; }
        public ProjectItem ProjectItem => vs.FindItem(FullName);

        public void Activate() => Window.Activate();

        /// <summary>
        /// The file name is ignored and the text always goes to FullName, unlike Visual Studio,
        /// which saves the document under the name given.
        /// </summary>
        public EnvDTE.vsSaveStatus Save(string fileName)
        {
            File.WriteAllText(FullName, Text);
            Saved = true;
            vs.Print($"Saved {FullName}.");
            vs.Events.DocumentEvents.RaiseDocumentSaved(this);
            return EnvDTE.vsSaveStatus.vsSaveSucceeded;
        }
    }

    [StandsFor("EnvDTE.Windows")]
    public class DocumentWindows : Automation
    {
        private readonly Document document;

        internal DocumentWindows(Document document)
        {
            this.document = document;
        }

        public Window Item(object index) => document.Window;
    }

    /// <summary>The window of a document, or the main window.</summary>
    [StandsFor("EnvDTE.Window")]
    public class Window : Automation
    {
        private readonly VisualStudio vs;

        internal Window(VisualStudio vs, Document document)
        {
            this.vs = vs;
            Document = document;
        }

        public Document Document { get; }
        public Project Project => Document?.ProjectItem?.ContainingProject;
        public IntPtr HWnd => vs.MainForm.Handle;

        public void Activate() => vs.ActivateWindow(this);
    }

    [StandsFor("EnvDTE.TextSelection")]
    public class TextSelection : Automation
    {
        private readonly Document document;
        private bool all;

        internal TextSelection(Document document)
        {
            this.document = document;
        }

        public int CurrentLine { get; internal set; } = 1;

        public string Text
        {
            get => all ? document.Text : Line;
            // Unless SelectAll came first, the value is dropped though Saved still turns false,
            // unlike Visual Studio, where setting Text replaces the selection with it.
            set
            {
                document.Text = all ? value : document.Text;
                document.Saved = false;
            }
        }

        private string Line => document.Text.Split('\n').ElementAtOrDefault(CurrentLine - 1) ?? string.Empty;

        public void SelectAll() => all = true;

        public void StartOfLine(EnvDTE.vsStartOfLineOptions where, bool extend) => all = false;

        public void MoveTo(int line, int column, bool extend)
        {
            all = false;
            CurrentLine = Math.Max(1, line);
        }

        public void SelectLine() => all = false;
    }

    [StandsFor("EnvDTE.ItemOperations")]
    public class ItemOperations : Automation
    {
        private readonly VisualStudio vs;

        internal ItemOperations(VisualStudio vs)
        {
            this.vs = vs;
        }

        public Window OpenFile(string fileName, string viewKind) => vs.OpenDocument(fileName).Window;
    }
}
