// Stand-in for Rhapsody's external IDE registry: the two-way channel between Rhapsody and the IDE.
using System;
using System.Collections.Generic;
using System.Linq;
using rhapsody2;

namespace RhapsodyStandIn
{
    public class Registry : RPExternalIDERegistry
    {
        /// <summary>Separates the type and the fields of a text message.</summary>
        internal const string Separator = "&#^@";

        private readonly Application app;
        private readonly List<string> received = new List<string>();

        internal Registry(Application app)
        {
            this.app = app;
        }

        public event OnIDETextMessageHandler OnIDETextMessage;
        public event OnNotifyMessageHandler OnNotifyMessage;

        /// <summary>The text messages the IDE sent, oldest first.</summary>
        public string[] Received
        {
            get { lock (received) return received.ToArray(); }
        }

        /// <summary>A text message from the IDE: kept, and printed with its fields.</summary>
        public void SendIDETextMessage(ref string messageData)
        {
            lock (received)
                received.Add(messageData);
            app.Print("receives from the IDE: " + Decode(messageData));
        }

        internal void Send(string messageData)
        {
            app.Print("sends to the IDE: " + Decode(messageData));
            OnIDETextMessage?.Invoke(messageData);
        }

        internal void Notify(string type, string[] arguments)
        {
            app.Print($"notifies the IDE: {type} {string.Join(" ", arguments)}");
            OnNotifyMessage?.Invoke(type, new Collection(arguments), out RPCollection result);
        }

        /// <summary>A type and its fields (name=value), in the wire format.</summary>
        public static string Encode(string type, IEnumerable<string> fields)
        {
            return type + Separator + string.Concat(fields.Select(x => x.Contains("=") ? x.Substring(0, x.IndexOf('=')) + Separator + x.Substring(x.IndexOf('=') + 1) + Separator : x + Separator));
        }

        internal static string Decode(string messageData)
        {
            string[] records = messageData.Split(new[] { Separator }, StringSplitOptions.None);
            var fields = new List<string>();
            for (int i = 1; i + 1 < records.Length; i += 2)
                fields.Add(records[i] + "=" + records[i + 1]);
            return records[0] + (fields.Count > 0 ? " " + string.Join(" ", fields) : string.Empty);
        }
    }
}
