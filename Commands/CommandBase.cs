using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Linq;
using System.Windows.Forms;

namespace IBM.Rhapsody.VisualStudioExtension.Commands
{
    /// <summary>
    /// Base class for menu commands. Gives access to the package services and the DTE.
    /// </summary>
    internal abstract class CommandBase
    {
        /// <summary>
        /// Kept private so that derived classes reach services only through ServiceProvider.
        /// </summary>
        private readonly Package package;
        protected readonly DTE2 dte2;
        protected readonly DTE dte;
        protected readonly UserNotification notification;
        /// <summary>
        /// Initializes a new instance of the <see cref="CommandBase"/> class.
        /// </summary>
        /// <param name="package">Owner package, not null.</param>
        /// <param name="notification">Notifications to users</param>
        public CommandBase(Package package, UserNotification notification)
        {
            if (package == null)
            {
                throw new ArgumentNullException("package");
            }
            this.package = package;
            this.notification = notification;

            // The same SDTE object is cast to both the DTE and DTE2 interfaces, so both fields
            // refer to one automation object.
            object serviceInstance = this.ServiceProvider.GetService(typeof(SDTE));
            dte = (DTE)serviceInstance;
            dte2 = (DTE2)serviceInstance;
        }
        /// <summary>
        /// Gets the service provider from the owner package.
        /// </summary>
        protected IServiceProvider ServiceProvider
        {
            get => this.package;
        }
    }
}
