/*
 * Holds one captured exchange: the request and response headers with their bodies, a state that
 * moves through SessionStates, bit flags and string flags. The proxy makes sessions with
 * ReadRequest as it reads from a client, and the public constructor rebuilds a finished session
 * from raw bytes. Each session takes its id from a shared counter, incremented atomically so that
 * threads serving clients at once get distinct ids.
 */
namespace Fiddler{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;

    public delegate void SessionStateHandler(Session oSession);

    /// <summary>
    /// The steps of a session, in their order: a session at Done or after it is finished
    /// </summary>
    public enum SessionStates
    {
        ReadingRequest,
        SendingRequest,
        ReadingResponse,
        Done,
        Aborted
    }

    [Flags]
    public enum SessionFlags
    {
        None = 0,
        RequestGeneratedByFiddler = 1,
        ResponseGeneratedByFiddler = 2,
        ImportedFromOtherTool = 4,
        ServedFromCache = 8
    }

    public class SessionTimers
    {
        public DateTime ServerDoneResponse;
    }

    public class ClientChatter
    {
        public HTTPRequestHeaders headers;
    }

    public class ServerChatter
    {
        public HTTPResponseHeaders headers;
    }

    public class Session
    {
        private static int iLastID;
        /// <summary>
        /// Set by the constructor and by utilCreateResponseAndBypassServer, and read through
        /// isFlagSet.
        /// </summary>
        private SessionFlags BitFlags;

        public readonly int id = Interlocked.Increment(ref iLastID);
        public SessionStates state;
        public readonly SessionTimers Timers = new SessionTimers();
        public readonly ClientChatter oRequest = new ClientChatter();
        public readonly ServerChatter oResponse = new ServerChatter();
        public byte[] requestBodyBytes;
        public byte[] responseBodyBytes;
        /// <summary>
        /// Name-value flags that the archive writes into each entry's _m.xml; names are compared
        /// without regard to case.
        /// </summary>
        public readonly Dictionary<string, string> oFlags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public ListViewItem ViewItem;

        /// <summary>Reads a client's request, its headers and its body; null at the end of the stream</summary>
        internal static Session ReadRequest(Stream oStream, string sScheme)
        {
            var oS = new Session();
            oS.oRequest.headers = HTTPRequestHeaders.Read(oStream, sScheme);
            if (null == oS.oRequest.headers) return null;
            // For a client's request, a body with neither Content-Length nor chunking is taken as
            // empty rather than read to the end of the stream.
            oS.requestBodyBytes = Utilities.ReadBody(oStream, oS.oRequest.headers, false);
            return oS;
        }

        /// <summary>
        /// Used only by ReadRequest, which fills in the headers and body afterwards.
        /// </summary>
        private Session() { }

        /// <summary>
        /// A finished session from a raw request and a raw response, each its first line, headers, blank line and body
        /// </summary>
        public Session(byte[] arrRequest, byte[] arrResponse, SessionFlags oFlags)
        {
            BitFlags = oFlags;
            var oStream = new MemoryStream(arrRequest);
            oRequest.headers = HTTPRequestHeaders.Read(oStream, "http");
            // Here a body without a length runs to the end of the given bytes.
            requestBodyBytes = Utilities.ReadBody(oStream, oRequest.headers, true);
            oStream = new MemoryStream(arrResponse);
            oResponse.headers = HTTPResponseHeaders.Read(oStream);
            responseBodyBytes = Utilities.ReadBody(oStream, oResponse.headers, true);
            state = SessionStates.Done;
            Timers.ServerDoneResponse = DateTime.Now;
        }

        public bool isTunnel { get { return "CONNECT" == oRequest.headers.HTTPMethod; } }

        public string host { get { return oRequest.headers["Host"]; } }

        public string PathAndQuery { get { return oRequest.headers.RequestPath; } }

        /// <summary>
        /// Returns 0 until a response exists.
        /// </summary>
        public int responseCode { get { return null == oResponse.headers ? 0 : oResponse.headers.HTTPResponseCode; } }

        public bool uriContains(string sLookfor)
        {
            return (oRequest.headers.UriScheme + "://" + host + PathAndQuery).IndexOf(sLookfor, StringComparison.OrdinalIgnoreCase) > -1;
        }

        public bool isFlagSet(SessionFlags flagsTest)
        {
            // All the bits asked for must be set: with only 2 set, testing 2|1 is false, and
            // testing None is always true.
            return flagsTest == (BitFlags & flagsTest);
        }

        /// <summary>
        /// Gives the session an empty 200 response of its own, so that no server is asked
        /// </summary>
        public void utilCreateResponseAndBypassServer()
        {
            // Execute checks this flag to skip the server.
            BitFlags |= SessionFlags.ResponseGeneratedByFiddler;
            oResponse.headers = new HTTPResponseHeaders();
            responseBodyBytes = new byte[0];
        }

        public void utilSetResponseBody(string sString)
        {
            responseBodyBytes = Encoding.UTF8.GetBytes(sString);
        }
    }
}
