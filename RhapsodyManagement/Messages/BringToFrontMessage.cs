/*
 * Message whose only field, ideProject, is read into ProjectPath; Validate accepts every message,
 * so the value is never checked.
 */
namespace IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement.Messages
{
    public class BringToFrontMessage : IRhapsodyMessage
    {
        const string FIELD_PROJECT = "ideProject";

        [MessageField(FIELD_PROJECT)]
        public readonly string ProjectPath;

        bool IRhapsodyMessage.Validate()
        {
            return true;
        }
    }
}
