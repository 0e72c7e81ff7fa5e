/*
 * State the tasks share: active project name and selected Rhapsody configuration.
 */
using IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement;

namespace IBM.Rhapsody.VisualStudioExtension
{
	internal interface IRhapsodyExtensionForTasks
	{
		string ActiveProject { get; set; }

		Config RhapsodyConfiguration { get; set; }
	}
}
