/*
 * Keeps HTTP headers as an ordered list of name-value pairs, reads them from a stream line by line
 * and writes them back as CRLF-ended UTF-8 text. The request and response subclasses add the first
 * line: their Read parses it after ReadHeaders has filled the list, and their ToByteArray puts it
 * back in front. Lookups are case-insensitive and return the first match. The indexer's setter
 * replaces every copy of a name with one new pair at the end.
 */
namespace Fiddler{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    /// <summary>
    /// The headers of a request or a response, in their order; names are case-insensitive
    /// </summary>
    public abstract class HTTPHeaders
    {
        /// <summary>
        /// A list rather than a dictionary, so duplicate names and their order survive a read and
        /// write.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> storage = new List<KeyValuePair<string, string>>();
        public string HTTPVersion = "HTTP/1.1";

        public string this[string sName]
        {
            get { foreach (var oH in storage) { if (String.Equals(oH.Key, sName, StringComparison.OrdinalIgnoreCase)) return oH.Value; } return null; }
            // Setting a header moves it to the end: with Host then Accept, setting Host gives
            // Accept then Host.
            set { Remove(sName); Add(sName, value); }
        }

        public void Add(string sName, string sValue) { storage.Add(new KeyValuePair<string, string>(sName, sValue)); }

        public void Remove(string sName) { storage.RemoveAll(oH => String.Equals(oH.Key, sName, StringComparison.OrdinalIgnoreCase)); }

        /// <summary>
        /// A header present with a null value counts as absent.
        /// </summary>
        public bool Exists(string sName) { return null != this[sName]; }

        public bool ExistsAndContains(string sName, string sValue)
        {
            string sHeader = this[sName];
            // This is a substring match, so "chunked" is found in "gzip, chunked".
            return null != sHeader && sHeader.IndexOf(sValue, StringComparison.OrdinalIgnoreCase) > -1;
        }

        protected byte[] ToByteArray(string sFirstLine, bool appendEmptyLine)
        {
            var sb = new StringBuilder();
            if (null != sFirstLine) sb.Append(sFirstLine).Append("\r\n");
            foreach (var oH in storage) sb.Append(oH.Key).Append(": ").Append(oH.Value).Append("\r\n");
            if (appendEmptyLine) sb.Append("\r\n");
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        /// <summary>Reads the first line and the headers up to the blank line; returns the first line's parts, or null at the end of the stream</summary>
        protected string[] ReadHeaders(Stream oStream)
        {
            string sFirst = Utilities.ReadLine(oStream), sLine;
            // An empty first line is treated like the end of the stream.
            if (String.IsNullOrEmpty(sFirst)) return null;
            while (!String.IsNullOrEmpty(sLine = Utilities.ReadLine(oStream)))
            {
                int ixColon = sLine.IndexOf(':');
                // Lines without a colon, or starting with one, are skipped. Name and value are
                // trimmed, so "Host:  a.com " gives Host = "a.com".
                if (ixColon > 0) Add(sLine.Substring(0, ixColon).Trim(), sLine.Substring(ixColon + 1).Trim());
            }
            // Splits into at most three parts so a reason phrase with spaces stays whole:
            // "HTTP/1.1 404 Not Found" gives "HTTP/1.1", "404" and "Not Found".
            return sFirst.Split(new[] { ' ' }, 3);
        }
    }

    public class HTTPRequestHeaders : HTTPHeaders
    {
        public string HTTPMethod = String.Empty;
        public string RequestPath = String.Empty;
        public string UriScheme = "http";

        public byte[] ToByteArray(bool prependVerbLine, bool appendEmptyLine, bool includeProtocolInPath)
        {
            return ToByteArray(prependVerbLine ? HTTPMethod + " " + (includeProtocolInPath && HTTPMethod != "CONNECT" ? UriScheme + "://" + this["Host"] : String.Empty) + RequestPath + " " + HTTPVersion : null, appendEmptyLine);
        }

        /// <summary>Reads a request's headers; an absolute URL gives the scheme and the Host, and leaves the path</summary>
        internal static HTTPRequestHeaders Read(Stream oStream, string sScheme)
        {
            var oHeaders = new HTTPRequestHeaders();
            string[] arrLine = oHeaders.ReadHeaders(oStream);
            if (null == arrLine) return null;
            oHeaders.HTTPMethod = arrLine[0];
            oHeaders.RequestPath = arrLine[1];
            // A request line with fewer than three parts throws here.
            oHeaders.HTTPVersion = arrLine[2];
            oHeaders.UriScheme = sScheme;
            if (!oHeaders.RequestPath.StartsWith("/") && oHeaders.HTTPMethod != "CONNECT")
            {
                var oUri = new Uri(oHeaders.RequestPath);
                oHeaders.UriScheme = oUri.Scheme;
                oHeaders["Host"] = oUri.Authority;
                oHeaders.RequestPath = oUri.PathAndQuery;
            }
            return oHeaders;
        }
    }

    public class HTTPResponseHeaders : HTTPHeaders
    {
        public string HTTPResponseStatus = "200 OK";

        /// <summary>
        /// Takes the first three characters of the status, for example 404 from "404 Not Found"; a
        /// shorter or non-numeric status throws.
        /// </summary>
        public int HTTPResponseCode { get { return int.Parse(HTTPResponseStatus.Substring(0, 3)); } }

        public byte[] ToByteArray(bool prependStatusLine, bool appendEmptyLine)
        {
            return ToByteArray(prependStatusLine ? HTTPVersion + " " + HTTPResponseStatus : null, appendEmptyLine);
        }

        internal static HTTPResponseHeaders Read(Stream oStream)
        {
            var oHeaders = new HTTPResponseHeaders();
            string[] arrLine = oHeaders.ReadHeaders(oStream);
            if (null == arrLine) throw new IOException("The server closed the connection without a response.");
            oHeaders.HTTPVersion = arrLine[0];
            // Rejoins the rest of the line, so "HTTP/1.1 200 OK" gives "200 OK".
            oHeaders.HTTPResponseStatus = String.Join(" ", arrLine, 1, arrLine.Length - 1);
            return oHeaders;
        }
    }
}
