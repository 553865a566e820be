/*
 * Extension methods that read a Moo message's body as a JSON object and build JSON replies for a
 * request context.
 */
using Base;
using Zalsabex.Moo;
using System;

namespace Eldelin
{
    public static class MooJSONExtensions
    {
        /// <summary>
        /// Requires the ContentType to be exactly "application/json", then decodes the body. Each
        /// failure is rethrown as a plain Exception with the cause as its inner exception, and a
        /// parse failure includes the raw text. A body whose top-level JSON value is not an object
        /// fails the cast and is reported the same way.
        /// </summary>
        public static JDictionary GetJDictionaryContent(this MooMessage msg)
        {
            if (msg.ContentType != "application/json")
                throw new Exception(string.Format("invalid content type {0}", msg.ContentType ?? "NULL"));

            string jsonText;

            try
            {
                jsonText = msg.Content.AsString();
            }
            catch (Exception e)
            {
                throw new Exception("could not get content from moo message", e);
            }

            try
            {
                return (JDictionary)JSON.JsonDecode(jsonText);
            }
            catch(Exception e)
            {
                throw new Exception(string.Format("could not parse content into a JSON object: {0}", jsonText), e);
            }
        }

        public static void Complete(this MooRequestContext rcx, string name, JDictionary jd = null)
        {
            rcx.Complete(MakeResponse(name, jd));
        }
        public static void Continue(this MooRequestContext rcx, string name, JDictionary jd = null)
        {
            rcx.Continue(MakeResponse(name, jd));
        }

        /// <summary>
        /// A null jd gives a message with only the name and no content type; otherwise the
        /// dictionary is serialized on one line as the JSON content.
        /// </summary>
        private static MooMessage MakeResponse(string name, JDictionary jd = null)
        {
            var msg = new MooMessage() { Name = name };
            if (jd != null)
            {
                msg.ContentType = "application/json";
                msg.Content.Set(jd.ToOneLine());
            }
            return msg;
        }
    }
}
