using Microsoft.VisualStudio.Shell;
using System;

namespace IBM.Rhapsody.VisualStudioExtension.Commands
{
    /// <summary>
    /// A dynamic menu command that matches a range (instead matching an exact command ID)
    /// </summary>
    class DynamicItemMenuCommand : OleMenuCommand
    {
        /// <summary>
        /// Decides which command IDs belong to this list; it is required, and null is rejected.
        /// </summary>
        private Predicate<int> matches;
        /// <summary>
        /// Initializes a new instance of the<see cref="OleMenuCommand"/> class.
        /// </summary>
        /// <param name="invokeHandler">
        /// A <see cref="System.EventHandler"/> that handles the
        /// invocation of the menu item.
        /// </param>
        /// <param name="beforeQueryStatusHandler">
        /// A <see cref="System.EventHandler"/> that handles the
        /// BeforeQueryStatus event.
        /// </param>
        /// <param name="rootId">
        /// A CommandID object that describes the command
        /// and menu ID.  This CommandID determines
        /// the root of the dynamic items.
        /// </param>
        public DynamicItemMenuCommand(System.ComponentModel.Design.CommandID rootId, Predicate<int> matches, EventHandler invokeHandler, EventHandler beforeQueryStatusHandler)
            : base(invokeHandler, null, beforeQueryStatusHandler, rootId)
        {
            if (matches == null)
                throw new ArgumentNullException(nameof(matches));

            this.matches = matches;
        }
        /// <summary>
        /// Checks if an command ID is matched by this dynamic menu command
        /// </summary>
        /// <param name="cmdId">Command ID</param>
        /// <returns>Is ID matched and item handled</returns>
        public override bool DynamicItemMatch(int cmdId)
        {
            if (matches(cmdId))
            {
                MatchedCommandId = cmdId;
                return true;
            }

            // Zero means the root item, which the handlers treat as index 0.
            MatchedCommandId = 0;
            return false;
        }
    }
}
