/*
 * Runs a local capture proxy. Startup opens a listener on the loopback address, and one background
 * thread accepts clients. Each client gets its own background thread, which reads a request into a
 * Session, sends it on and writes the answer back. Plain requests go through Execute. A CONNECT is
 * either answered and then decrypted with a host certificate from CertMaker when
 * CONFIG.bMITM_HTTPS is set, or relayed byte for byte to its server. BeforeRequest and
 * BeforeResponse handlers run on the client's thread before the request is sent and before the
 * answer goes back. Startup can also point the current user's system proxy at the listener, and
 * Shutdown puts the earlier values back.
 */
namespace Fiddler{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Security.Authentication;
    using System.Threading;
    using Microsoft.Win32;

    /// <summary>
    /// Process-wide switches read by the proxy and the archive writer. Startup sets bMITM_HTTPS;
    /// the others stay false unless a caller sets them.
    /// </summary>
    public static class CONFIG
    {
        public static bool bUseAESForSAZ;
        public static bool bMITM_HTTPS;
        /// <summary>
        /// When true, ValidateServerCertificate accepts a server certificate with any policy error,
        /// unless an OverrideServerCertificateValidation handler decides first.
        /// </summary>
        public static bool IgnoreServerCertErrors;
    }

    /// <summary>
    /// The capture proxy: a listener on 127.0.0.1 whose clients are served on background threads, one session a request
    /// </summary>
    public static class FiddlerApplication
    {
        private const string sProxyKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        private static readonly string[] arrProxyValues = { "ProxyEnable", "ProxyServer" };
        private static TcpListener oListener;
        /// <summary>
        /// Holds the ProxyEnable and ProxyServer values Startup found, in arrProxyValues order. A
        /// null item means that value was absent, and a null array means the registry was not
        /// changed, so Shutdown restores nothing.
        /// </summary>
        private static object[] arrPriorProxy;

        public static event SessionStateHandler BeforeRequest;
        public static event SessionStateHandler BeforeResponse;

        /// <summary>
        /// Raised when a server's certificate is checked: a handler that returns TRUE decides by bTreatCertificateAsValid
        /// </summary>
        public static event OverrideCertificatePolicyHandler OverrideServerCertificateValidation;

        public static string GetVersionString()
        {
            return "FiddlerCore v" + typeof(FiddlerApplication).Assembly.GetName().Version;
        }

        /// <summary>
        /// The listener is started before the registry is changed, so clients sent to the proxy
        /// find it listening. The accept thread is a background thread, so it does not keep the
        /// process alive.
        /// </summary>
        public static void Startup(int iListenPort, bool bRegisterAsSystemProxy, bool bDecryptSSL)
        {
            CONFIG.bMITM_HTTPS = bDecryptSSL;
            oListener = new TcpListener(IPAddress.Loopback, iListenPort);
            oListener.Start();
            new Thread(AcceptClients) { IsBackground = true }.Start(oListener);
            if (!bRegisterAsSystemProxy) return;
            using (RegistryKey oKey = Registry.CurrentUser.CreateSubKey(sProxyKey))
            {
                // The prior values are read before being overwritten; GetValue gives null for a
                // value that does not exist, which Shutdown later turns into a delete.
                arrPriorProxy = new[] { oKey.GetValue(arrProxyValues[0]), oKey.GetValue(arrProxyValues[1]) };
                oKey.SetValue(arrProxyValues[0], 1);
                oKey.SetValue(arrProxyValues[1], "127.0.0.1:" + iListenPort);
            }
        }

        /// <summary>Stops listening, and puts back the system proxy settings that Startup found</summary>
        public static void Shutdown()
        {
            // Stopping the listener makes the blocked AcceptTcpClient throw, which ends the accept
            // thread. Clients already being served keep running on their own threads.
            if (null != oListener) oListener.Stop();
            oListener = null;
            if (null == arrPriorProxy) return;
            using (RegistryKey oKey = Registry.CurrentUser.CreateSubKey(sProxyKey))
            {
                for (int i = 0; i < arrProxyValues.Length; i++)
                {
                    // A value that was absent before Startup is deleted rather than set; the false
                    // argument means no exception is thrown if it is already gone.
                    if (null == arrPriorProxy[i]) oKey.DeleteValue(arrProxyValues[i], false); else oKey.SetValue(arrProxyValues[i], arrPriorProxy[i]);
                }
            }
            // Clearing the array makes a second Shutdown leave the registry alone.
            arrPriorProxy = null;
        }

        /// <summary>
        /// Hands each accepted TcpClient to a new background thread. The loop ends only when an
        /// exception leaves AcceptTcpClient or Thread.Start, after which no more clients are
        /// accepted.
        /// </summary>
        private static void AcceptClients(object oListening)
        {
            try
            {
                while (true) new Thread(ServeClient) { IsBackground = true }.Start(((TcpListener)oListening).AcceptTcpClient());
            }
            catch (Exception) { } // the listener was stopped
        }

        /// <summary>
        /// Serves one connection and one request; the TcpClient is disposed on leaving, so no
        /// connection is kept alive. If anything throws, a session not yet finished is marked
        /// Aborted and a trace line is written.
        /// </summary>
        private static void ServeClient(object oClient)
        {
            Session oS = null;
            try
            {
                using (var oTcp = (TcpClient)oClient)
                {
                    Stream oStream = oTcp.GetStream();
                    // Null means the client closed the connection before sending a first line.
                    oS = Session.ReadRequest(oStream, "http");
                    if (null == oS) return;
                    if (!oS.isTunnel)
                    {
                        Execute(oS, oStream);
                        return;
                    }
                    TcpClient oServer = null;
                    // BeforeRequest is raised for the CONNECT itself here; a decrypted inner
                    // request raises it again in Execute.
                    Raise(BeforeRequest, oS);
                    try
                    {
                        // With decryption on, no server is contacted for the tunnel, so oServer
                        // stays null, which later selects the TLS branch. A CONNECT's PathAndQuery
                        // is its target, for example "example.com:443".
                        if (!CONFIG.bMITM_HTTPS) oServer = Connect(oS.PathAndQuery, 443);
                        oS.oResponse.headers = new HTTPResponseHeaders { HTTPResponseStatus = "200 Connection Established" };
                    }
                    catch (Exception eX) { Fail(oS, eX); }
                    Respond(oS, oStream);
                    // Only a 200 opens the tunnel. A 502 set by Fail after Connect threw, or any
                    // other status a BeforeResponse handler set, ends the connection here.
                    if (oS.responseCode != 200) return;
                    if (null == oServer)
                    {
                        var oSsl = new SslStream(oStream);
                        // The client is shown a certificate made for the host part of the target,
                        // for example "example.com" from "example.com:443". Only TLS 1.2 is
                        // offered, and no client certificate is asked for.
                        oSsl.AuthenticateAsServer(CertMaker.FindCert(oS.PathAndQuery.Split(':')[0]), false, SslProtocols.Tls12, false);
                        // One request is read from the decrypted stream with scheme https, so
                        // Execute reaches the server over TLS on port 443 unless the Host header
                        // names a port.
                        oS = Session.ReadRequest(oSsl, "https");
                        if (null != oS) Execute(oS, oSsl);
                        return;
                    }
                    using (oServer)
                    {
                        Stream oUpstream = oServer.GetStream();
                        // Client-to-server bytes are copied on a second background thread while
                        // this thread copies server-to-client. When the client side ends, that
                        // thread closes oServer, which stops the copy here; leaving the using
                        // block closes it from this side.
                        new Thread(() => { try { oStream.CopyTo(oUpstream); } catch (Exception) { } oServer.Close(); }) { IsBackground = true }.Start();
                        oUpstream.CopyTo(oStream);
                    }
                }
            }
            catch (Exception eX)
            {
                // Only a session before Done is marked Aborted, because the enum orders Done
                // before Aborted; a session already answered stays Done.
                if (null != oS && oS.state < SessionStates.Done) oS.state = SessionStates.Aborted;
                Trace.WriteLine("Session aborted: " + eX.Message);
            }
        }

        /// <summary>
        /// Sends the request to its server (unless a BeforeRequest handler answered it), reads the whole response and returns it to the client
        /// </summary>
        private static void Execute(Session oS, Stream oClient)
        {
            // A handler may call utilCreateResponseAndBypassServer to answer the request itself;
            // the server is then skipped and that response goes straight to Respond.
            Raise(BeforeRequest, oS);
            if (!oS.isFlagSet(SessionFlags.ResponseGeneratedByFiddler))
            {
                HTTPRequestHeaders oHeaders = oS.oRequest.headers;
                try
                {
                    oS.state = SessionStates.SendingRequest;
                    // The scheme comes from an absolute https URL in the request line, or from a
                    // request read inside a decrypted tunnel.
                    bool bHTTPS = "https" == oHeaders.UriScheme;
                    using (TcpClient oServer = Connect(oS.host, bHTTPS ? 443 : 80))
                    {
                        Stream oStream = oServer.GetStream();
                        if (bHTTPS)
                        {
                            string sHostname = oS.host.Split(':')[0];
                            // The certificate check gets the host name without its port, so
                            // handlers see, for example, "example.com".
                            var oSsl = new SslStream(oStream, false, (o, oCert, oChain, oErrors) => ValidateServerCertificate(sHostname, oCert, oChain, oErrors));
                            oSsl.AuthenticateAsClient(sHostname);
                            oStream = oSsl;
                        }
                        // The proxy-only and Expect headers are dropped and Connection: close is
                        // forced, so the server ends the connection after one response and a body
                        // without a length can be read to the end of the stream.
                        oHeaders.Remove("Proxy-Connection");
                        oHeaders.Remove("Expect");
                        oHeaders["Connection"] = "close";
                        // The request line carries only the path, because includeProtocolInPath is
                        // false; a null body adds nothing.
                        byte[] arrRequest = Utilities.Concat(oHeaders.ToByteArray(true, true, false), oS.requestBodyBytes);
                        oStream.Write(arrRequest, 0, arrRequest.Length);
                        oS.state = SessionStates.ReadingResponse;
                        oS.oResponse.headers = HTTPResponseHeaders.Read(oStream);
                        int iCode = oS.responseCode;
                        // No body is read for HEAD, 1xx, 204 or 304; a 304 gets an empty array
                        // even if it sends Content-Length. Otherwise chunking or Content-Length
                        // decides, or the body is read until the server closes. A chunked body is
                        // stored unchunked.
                        oS.responseBodyBytes = ("HEAD" == oHeaders.HTTPMethod || iCode < 200 || iCode == 204 || iCode == 304) ? new byte[0] : Utilities.ReadBody(oStream, oS.oResponse.headers, true);
                    }
                }
                catch (Exception eX) { Fail(oS, eX); }
            }
            Respond(oS, oClient);
        }

        /// <summary>
        /// Splits "host:port" at the colon. "example.com" uses iDefaultPort, while
        /// "example.com:8080" uses 8080.
        /// </summary>
        private static TcpClient Connect(string sHostAndPort, int iDefaultPort)
        {
            string[] arrHost = sHostAndPort.Split(':');
            return new TcpClient(arrHost[0], arrHost.Length > 1 ? int.Parse(arrHost[1]) : iDefaultPort);
        }

        /// <summary>
        /// If there is no handler, or the handler returns false, the default applies: the
        /// certificate is valid only with no policy errors or when CONFIG.IgnoreServerCertErrors is
        /// set.
        /// </summary>
        private static bool ValidateServerCertificate(string sExpectedCN, System.Security.Cryptography.X509Certificates.X509Certificate oCert, System.Security.Cryptography.X509Certificates.X509Chain oChain, SslPolicyErrors oErrors)
        {
            bool bTreatCertificateAsValid;
            // The event is copied to a local so the null check and the call use the same delegate
            // even if handlers are added or removed meanwhile.
            OverrideCertificatePolicyHandler oHandler = OverrideServerCertificateValidation;
            if (null != oHandler && oHandler(sExpectedCN, oCert, oChain, oErrors, out bTreatCertificateAsValid)) return bTreatCertificateAsValid;
            return SslPolicyErrors.None == oErrors || CONFIG.IgnoreServerCertErrors;
        }

        /// <summary>The server could not be reached or refused: the client gets a 502 that says why</summary>
        private static void Fail(Session oS, Exception eX)
        {
            // Any response already read is replaced, so a server that failed partway still gives a
            // 502 whose body is the exception's message.
            oS.utilCreateResponseAndBypassServer();
            oS.oResponse.headers.HTTPResponseStatus = "502 Fiddler - Connection Failed";
            oS.oResponse.headers.Add("Content-Type", "text/plain; charset=UTF-8");
            oS.utilSetResponseBody("[Fiddler] The connection to '" + oS.host + "' failed.\n" + eX.Message);
        }

        private static void Respond(Session oS, Stream oClient)
        {
            // This time is stamped for every response, including those made without a server.
            oS.Timers.ServerDoneResponse = DateTime.Now;
            Raise(BeforeResponse, oS);
            HTTPResponseHeaders oHeaders = oS.oResponse.headers;
            // For other requests, Content-Length is set from the stored, possibly unchunked, body
            // and Connection: close is set. A CONNECT's status line goes out without these.
            if (!oS.isTunnel)
            {
                oHeaders["Content-Length"] = oS.responseBodyBytes.Length.ToString();
                oHeaders["Connection"] = "close";
            }
            // Headers and body are sent in one write; a tunnel's 200 has a null body, which Concat
            // treats as empty.
            byte[] arrResponse = Utilities.Concat(oHeaders.ToByteArray(true, true), oS.responseBodyBytes);
            oClient.Write(arrResponse, 0, arrResponse.Length);
            oS.state = SessionStates.Done;
        }

        /// <summary>
        /// Raises the event on the calling thread; an exception from a handler propagates up to
        /// ServeClient, which marks the session Aborted.
        /// </summary>
        private static void Raise(SessionStateHandler oEvent, Session oS)
        {
            if (null != oEvent) oEvent(oS);
        }
    }
}
