/*
 * A task built on TaskBase for a Visual Studio manager whose own execution step does nothing.
 */
using IBM.Rhapsody.VisualStudioExtension.Tasks;
using IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement;

namespace IBM.Rhapsody.VisualStudioExtension
{
    class RefreshUITask : TaskBase
    {
        public RefreshUITask(IVisualStudioManager visualStudio)
            : base(visualStudio)
        {
        }

        protected override void doExecute()
        {
        }
    }
}
