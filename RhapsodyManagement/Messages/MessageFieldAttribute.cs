/*
 * Tags a message field with its key in the incoming data and an Optional flag, which is false
 * unless set, as LocateMessage does.
 */
using System;

namespace IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement.Messages
{
    [AttributeUsage(AttributeTargets.Field)]
    class MessageFieldAttribute : Attribute
    {
        public string Name
        {
            get; set;
        }

        public bool Optional
        {
            get; set;
        }

        public MessageFieldAttribute(string name)
        {
            Name = name;
            Optional = false;
        }
    }
}
