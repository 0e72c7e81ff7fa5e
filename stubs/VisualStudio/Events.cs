// Stand-in for Visual Studio's automation events: raised when its user, or the extension, acts.
using StandIns;

namespace VisualStudioStandIn
{
    [StandsFor("EnvDTE.Events", "EnvDTE80.Events2")]
    public class Events : Automation
    {
        public SolutionEvents SolutionEvents { get; } = new SolutionEvents();
        public ProjectItemsEvents ProjectItemsEvents { get; } = new ProjectItemsEvents();
        internal DocumentEvents DocumentEvents { get; } = new DocumentEvents();
        internal WindowEvents WindowEvents { get; } = new WindowEvents();
        internal VCProjectEngineEvents VCProjectEngineEvents { get; } = new VCProjectEngineEvents();

        /// <summary>
        /// The document is ignored, so handlers get the events of every document, unlike Visual
        /// Studio, which limits them to the document given.
        /// </summary>
        public DocumentEvents get_DocumentEvents(object document) => DocumentEvents;
        /// <summary>
        /// The window is ignored in the same way, so handlers hear of every window, unlike Visual
        /// Studio, which limits them to the window given.
        /// </summary>
        public WindowEvents get_WindowEvents(object window) => WindowEvents;
        public object GetObject(string name) => name == "VCProjectEngineEventsObject" ? VCProjectEngineEvents : null;

        internal static T As<T>(object value) => (T)Dispatcher.For(value);
    }

    [StandsFor("EnvDTE.SolutionEvents")]
    public class SolutionEvents : Automation
    {
        public event EnvDTE._dispSolutionEvents_OpenedEventHandler Opened;
        public event EnvDTE._dispSolutionEvents_AfterClosingEventHandler AfterClosing;
        public event EnvDTE._dispSolutionEvents_ProjectAddedEventHandler ProjectAdded;
        public event EnvDTE._dispSolutionEvents_ProjectRemovedEventHandler ProjectRemoved;
        public event EnvDTE._dispSolutionEvents_ProjectRenamedEventHandler ProjectRenamed;

        internal void RaiseOpened() => Opened?.Invoke();
        internal void RaiseAfterClosing() => AfterClosing?.Invoke();
        internal void RaiseProjectAdded(Project project) => ProjectAdded?.Invoke(Events.As<EnvDTE.Project>(project));
        internal void RaiseProjectRemoved(Project project) => ProjectRemoved?.Invoke(Events.As<EnvDTE.Project>(project));
        internal void RaiseProjectRenamed(Project project, string oldName) => ProjectRenamed?.Invoke(Events.As<EnvDTE.Project>(project), oldName);
    }

    [StandsFor("EnvDTE.DocumentEvents")]
    public class DocumentEvents : Automation
    {
        public event EnvDTE._dispDocumentEvents_DocumentSavedEventHandler DocumentSaved;
        public event EnvDTE._dispDocumentEvents_DocumentOpenedEventHandler DocumentOpened;
        public event EnvDTE._dispDocumentEvents_DocumentClosingEventHandler DocumentClosing;

        internal void RaiseDocumentSaved(Document document) => DocumentSaved?.Invoke(Events.As<EnvDTE.Document>(document));
        internal void RaiseDocumentOpened(Document document) => DocumentOpened?.Invoke(Events.As<EnvDTE.Document>(document));
        internal void RaiseDocumentClosing(Document document) => DocumentClosing?.Invoke(Events.As<EnvDTE.Document>(document));
    }

    [StandsFor("EnvDTE.WindowEvents")]
    public class WindowEvents : Automation
    {
        public event EnvDTE._dispWindowEvents_WindowActivatedEventHandler WindowActivated;

        internal void RaiseWindowActivated(Window gotFocus, Window lostFocus) => WindowActivated?.Invoke(Events.As<EnvDTE.Window>(gotFocus), Events.As<EnvDTE.Window>(lostFocus));
    }

    [StandsFor("EnvDTE.ProjectItemsEvents")]
    public class ProjectItemsEvents : Automation
    {
        public event EnvDTE._dispProjectItemsEvents_ItemAddedEventHandler ItemAdded;
        public event EnvDTE._dispProjectItemsEvents_ItemRemovedEventHandler ItemRemoved;
        /// <summary>
        /// Nothing in this stub raises ItemRenamed, unlike Visual Studio, which raises it when a
        /// project item is renamed.
        /// </summary>
        public event EnvDTE._dispProjectItemsEvents_ItemRenamedEventHandler ItemRenamed;

        internal void RaiseItemAdded(ProjectItem item) => ItemAdded?.Invoke(Events.As<EnvDTE.ProjectItem>(item));
        internal void RaiseItemRemoved(ProjectItem item) => ItemRemoved?.Invoke(Events.As<EnvDTE.ProjectItem>(item));
    }

    [StandsFor("Microsoft.VisualStudio.VCProjectEngine.VCProjectEngineEvents")]
    public class VCProjectEngineEvents : Automation
    {
        public event Microsoft.VisualStudio.VCProjectEngine._dispVCProjectEngineEvents_ItemRenamedEventHandler ItemRenamed;

        internal void RaiseItemRenamed(object item, object parent, string oldName) => ItemRenamed?.Invoke(item, parent, oldName);
    }
}
