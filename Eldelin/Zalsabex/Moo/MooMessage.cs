using System;
using System.Text;

namespace Zalsabex.Moo
{
    public class MooContent
    {
        public byte[] Data { get; set; } = Array.Empty<byte>();

        public string AsString()
        {
            return Encoding.UTF8.GetString(Data);
        }

        public void Set(string text)
        {
            Data = Encoding.UTF8.GetBytes(text);
        }
    }

    /// <summary>
    /// A request or response: a name, and content of a given type.
    /// </summary>
    public class MooMessage
    {
        public string Name { get; set; }
        public string ContentType { get; set; }
        public MooContent Content { get; } = new MooContent();

        /// <summary>
        /// A message carrying JSON text, or no content when json is null.
        /// </summary>
        public static MooMessage FromJson(string name, string json)
        {
            var msg = new MooMessage { Name = name };
            if (json != null)
            {
                msg.ContentType = "application/json";
                msg.Content.Set(json);
            }
            return msg;
        }
    }

    /// <summary>
    /// Answers one received request: any number of Continue, then one Complete.
    /// </summary>
    public class MooRequestContext
    {
        readonly MooConnection _connection;
        readonly long _id;

        internal MooRequestContext(MooConnection connection, long id)
        {
            _connection = connection;
            _id = id;
        }

        public void Complete(MooMessage msg)
        {
            _connection.Send("COMPLETE", _id, msg);
        }

        public void Continue(MooMessage msg)
        {
            _connection.Send("CONTINUE", _id, msg);
        }
    }
}
