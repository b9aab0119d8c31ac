/*
 * Helpers that expand environment variables, append a named XML child element, and put this
 * library's assembly version into a web request's User-Agent.
 */
namespace Lanrora
{
    using System;
    using System.Net;
    using System.Xml;

    public static class Utils
    {
        public static string ExpandEnvironmentVariables(string text)
        {
            return Environment.ExpandEnvironmentVariables(text);
        }

        public static XmlElement AppendChild(XmlElement parent, string name)
        {
            // The element must come from the parent's own document, or appending it to the parent
            // throws.
            XmlElement child = parent.OwnerDocument.CreateElement(name);
            parent.AppendChild(child);
            return child;
        }

        /// <summary>
        /// Names this library in the request's User-Agent, after the one already set when
        /// keepExisting is true.
        /// </summary>
        public static void UpdateUserAgent(HttpWebRequest request, bool keepExisting)
        {
            string agent = "Lanrora.Streaming/" + typeof(Utils).Assembly.GetName().Version;
            // With keepExisting and an agent "X", it becomes "X Lanrora.Streaming/" plus the
            // version; an empty or unset agent is simply replaced.
            request.UserAgent = keepExisting && !String.IsNullOrEmpty(request.UserAgent) ? request.UserAgent + " " + agent : agent;
        }
    }
}
