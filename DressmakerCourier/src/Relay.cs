using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DressmakerCourier
{
    // One topic on an ntfy-style relay: a message is the body posted to <server>/<topic>, and
    // the topic's history comes back as one JSON object a line.
    public sealed class Relay
    {
        readonly string server;
        readonly string topic;

        public Relay(string server, string topic)
        {
            this.server = server;
            this.topic = topic;
        }

        public void Publish(string text)
        {
            Http.Send("POST", server + "/" + topic, text);
        }

        // Every message the relay still holds for the topic, from the start.
        public List<Message> Poll()
        {
            var messages = new List<Message>();
            foreach (string line in Http.Send("GET", server + "/" + topic + "/json?poll=1&since=all", null).Split('\n'))
                if (line.Trim().Length > 0) messages.Add(Json.Parse<Message>(line));
            return messages;
        }

        [DataContract]
        public sealed class Message
        {
            [DataMember(Name = "message")] public string Text;
        }
    }
}
