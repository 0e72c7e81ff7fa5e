// Stand-in for the Visual Studio SDK's managed package framework (MPF): the base classes and
// helpers the extension uses, with the members it calls. Visual Studio's own MPF needs WPF and
// Visual Studio's private assemblies, which do not run here.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudio.Shell
{
    /// <summary>
    /// A package: sited by its host, it gives its own command service and every other service
    /// from the site.
    /// </summary>
    public abstract class Package : IServiceProvider, IDisposable
    {
        private IServiceProvider site;
        private OleMenuCommandService commandService;
        private readonly Dictionary<Type, DialogPage> pages = new Dictionary<Type, DialogPage>();

        /// <summary>Sites the package in its host and initializes it, as IVsPackage.SetSite does.</summary>
        public void SetSite(IServiceProvider site)
        {
            this.site = site;
            commandService = new OleMenuCommandService(this);
            Initialize();
        }

        protected virtual void Initialize()
        {
        }

        protected object GetService(Type serviceType) => ((IServiceProvider)this).GetService(serviceType);

        object IServiceProvider.GetService(Type serviceType)
        {
            if (serviceType == typeof(IMenuCommandService) || serviceType == typeof(OleMenuCommandService))
                return commandService;
            return site?.GetService(serviceType);
        }

        /// <summary>The page, created once and loaded from the user's settings.</summary>
        protected DialogPage GetDialogPage(Type dialogPageType)
        {
            if (!pages.TryGetValue(dialogPageType, out DialogPage page))
            {
                page = (DialogPage)Activator.CreateInstance(dialogPageType);
                page.LoadSettingsFromStorage();
                pages.Add(dialogPageType, page);
            }
            return page;
        }

        /// <summary>
        /// The options page registered as "category.page" (ProvideOptionPageAttribute), as
        /// IVsPackage.GetAutomationObject gives it to the host.
        /// </summary>
        public object GetAutomationObject(string propertyName)
        {
            var registration = GetType().GetCustomAttributes(typeof(ProvideOptionPageAttribute), true).Cast<ProvideOptionPageAttribute>()
                .FirstOrDefault(x => x.CategoryName + "." + x.PageName == propertyName);
            return registration == null ? null : GetDialogPage(registration.PageType);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    /// <summary>
    /// An options page. Its public properties are the options; they are kept per user in a file of
    /// SettingsFolder, as Visual Studio keeps them in the registry.
    /// </summary>
    public class DialogPage : Component
    {
        /// <summary>Where the host keeps the user's settings; none are kept while it is null.</summary>
        public static string SettingsFolder;

        private string SettingsFile => SettingsFolder == null ? null : Path.Combine(SettingsFolder, GetType().FullName + ".txt");

        private IEnumerable<PropertyDescriptor> Options => TypeDescriptor.GetProperties(this).Cast<PropertyDescriptor>()
            .Where(x => !x.IsReadOnly && x.ComponentType != typeof(DialogPage) && x.ComponentType != typeof(Component));

        public virtual void LoadSettingsFromStorage()
        {
            if (File.Exists(SettingsFile))
            {
                foreach (string line in File.ReadAllLines(SettingsFile))
                {
                    int separator = line.IndexOf('=');
                    PropertyDescriptor option = Options.FirstOrDefault(x => x.Name == line.Substring(0, Math.Max(separator, 0)));
                    option?.SetValue(this, option.Converter.ConvertFromInvariantString(line.Substring(separator + 1)));
                }
            }
        }

        public virtual void SaveSettingsToStorage()
        {
            if (SettingsFile != null)
            {
                Directory.CreateDirectory(SettingsFolder);
                File.WriteAllLines(SettingsFile, Options.Select(x => x.Name + "=" + x.Converter.ConvertToInvariantString(x.GetValue(this))));
            }
        }
    }

    /// <summary>
    /// A command that Visual Studio asks for its state before it shows it, and that can stand for
    /// a range of dynamic items.
    /// </summary>
    public class OleMenuCommand : MenuCommand
    {
        private readonly EventHandler invokeHandler;

        public OleMenuCommand(EventHandler invokeHandler, CommandID id) : base(null, id)
        {
            this.invokeHandler = invokeHandler;
        }

        public OleMenuCommand(EventHandler invokeHandler, EventHandler changeHandler, EventHandler beforeQueryStatus, CommandID id) : this(invokeHandler, id)
        {
            if (changeHandler != null)
                CommandChanged += changeHandler;
            if (beforeQueryStatus != null)
                BeforeQueryStatus += beforeQueryStatus;
        }

        public event EventHandler BeforeQueryStatus;

        public string Text { get; set; }

        public int MatchedCommandId { get; set; }

        public virtual bool DynamicItemMatch(int cmdId) => false;

        /// <summary>The state, after BeforeQueryStatus has updated it.</summary>
        public override int OleStatus
        {
            get
            {
                BeforeQueryStatus?.Invoke(this, EventArgs.Empty);
                return base.OleStatus;
            }
        }

        public override void Invoke(object inArg) => Invoke(inArg, IntPtr.Zero);

        /// <summary>Runs the command; a combo takes its input and returns its output here.</summary>
        public virtual void Invoke(object inArg, IntPtr outArg) => invokeHandler?.Invoke(this, new OleMenuCmdEventArgs(inArg, outArg));
    }

    public class OleMenuCmdEventArgs : EventArgs
    {
        public OleMenuCmdEventArgs(object inParam, IntPtr outParam)
        {
            InValue = inParam;
            OutValue = outParam;
        }

        public object InValue { get; }
        public IntPtr OutValue { get; }
    }

    public class OleMenuCommandService : MenuCommandService
    {
        public OleMenuCommandService(IServiceProvider serviceProvider) : base(serviceProvider)
        {
        }

        /// <summary>
        /// The command of the id, or the dynamic command whose range holds it, as Visual Studio
        /// looks a command up.
        /// </summary>
        public OleMenuCommand FindCommand(Guid group, int id)
        {
            if (FindCommand(new CommandID(group, id)) is OleMenuCommand command)
            {
                command.MatchedCommandId = 0;
                return command;
            }
            return GetCommandList(group)?.OfType<OleMenuCommand>().FirstOrDefault(x => x.DynamicItemMatch(id));
        }
    }

    public static class VsShellUtilities
    {
        /// <summary>Shows the message box of the shell (SVsUIShell) and returns the button pressed.</summary>
        public static int ShowMessageBox(IServiceProvider serviceProvider, string message, string title, OLEMSGICON icon, OLEMSGBUTTON msgButton, OLEMSGDEFBUTTON defaultButton)
        {
            var shell = (IVsUIShell)serviceProvider.GetService(typeof(SVsUIShell));
            Guid clsid = Guid.Empty;
            shell.ShowMessageBox(0, ref clsid, title, message, string.Empty, 0, msgButton, defaultButton, icon, 0, out int result);
            return result;
        }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class PackageRegistrationAttribute : Attribute
    {
        public bool UseManagedResourcesOnly { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class InstalledProductRegistrationAttribute : Attribute
    {
        public InstalledProductRegistrationAttribute(string productName, string productDetails, string productId)
        {
        }

        public int IconResourceID { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class ProvideMenuResourceAttribute : Attribute
    {
        public ProvideMenuResourceAttribute(string resourceID, int version)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class ProvideOptionPageAttribute : Attribute
    {
        public ProvideOptionPageAttribute(Type pageType, string categoryName, string pageName, short categoryResourceID, short pageNameResourceID, bool supportsAutomation)
        {
            PageType = pageType;
            CategoryName = categoryName;
            PageName = pageName;
        }

        public Type PageType { get; }
        public string CategoryName { get; }
        public string PageName { get; }
    }
}
