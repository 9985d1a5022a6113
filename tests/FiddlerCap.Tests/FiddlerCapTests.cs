using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Fiddler;
using FiddlerCap2;
using Ionic.Zip;
using Microsoft.Win32;
using Xunit;

namespace FiddlerCap.Tests
{
    /// <summary>Drives frmMain as a user does: each dialog gets the next queued reply, or is closed (Cancel)</summary>
    public class FiddlerCapTests : IDisposable
    {
        /// <summary>
        /// Every Get and Click acts on this window unless another form is passed.
        /// </summary>
        private readonly frmMain oMain = new frmMain();
        /// <summary>
        /// A WinForms timer ticks only while a message loop runs on this thread, such as the one
        /// inside a modal dialog or in Application.DoEvents. That is why a dialog opened by a
        /// synchronous Click still gets answered.
        /// </summary>
        private readonly System.Windows.Forms.Timer oDialogs = new System.Windows.Forms.Timer { Interval = 50 };
        /// <summary>
        /// Each dialog the timer finds takes the next reply in order. When the queue is empty the
        /// dialog is closed instead, which the tests treat as Cancel.
        /// </summary>
        private readonly Queue<Action<Form>> qReplies = new Queue<Action<Form>>();
        /// <summary>
        /// Holds the title of each dialog the timer found, in order. A dialog still open after its
        /// reply is found and recorded again on the next tick.
        /// </summary>
        private readonly List<string> listAsked = new List<string>();
        /// <summary>
        /// Read during field initialisation, before the constructor body changes anything. A null
        /// entry means the value was absent, and Dispose deletes it again.
        /// </summary>
        private readonly object[] arrPriorProxy = { ProxyValue("ProxyEnable"), ProxyValue("ProxyServer") };
        /// <summary>
        /// Set by an origin server's background thread to the last request head and body it read.
        /// Tests read it after Through has returned the answer.
        /// </summary>
        private string sOriginRequest;

        public FiddlerCapTests()
        {
            oDialogs.Tick += (s, e) =>
            {
                // Copies OpenForms before searching, because a reply may close forms. The last
                // visible form other than the main window is taken, so a nested dialog is answered
                // before its parent.
                Form oDialog = Application.OpenForms.Cast<Form>().ToArray().LastOrDefault(f => f != oMain && f.Visible);
                // With no dialog open, no reply is used, so queued replies wait for their dialog.
                if (null == oDialog) return;
                listAsked.Add(oDialog.Text);
                if (qReplies.Count > 0) qReplies.Dequeue()(oDialog); else oDialog.Close();
            };
            oDialogs.Start();
            oMain.Show();
        }

        public void Dispose()
        {
            // Tests that already closed the window, through Exit or Close, skip this. For the
            // others, closing runs the window's own shutdown path.
            if (!oMain.IsDisposed) oMain.Close();
            oDialogs.Dispose();
            // Passing true writes the saved values back, and a null saved value deletes the entry.
            ProxyValue("ProxyEnable", arrPriorProxy[0], true);
            ProxyValue("ProxyServer", arrPriorProxy[1], true);
            // frmMain never takes its BeforeResponse handler off: a closed window's must not answer the next test's sessions
            typeof(FiddlerApplication).GetField("BeforeResponse", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        [Fact]
        public void WindowOpensReadyToStartWithNothingOverlapping()
        {
            Assert.True(Get<Button>("btnStartCapture").Enabled);
            Assert.False(Get<Button>("btnStopCapture").Enabled || Get<Button>("btnSave").Enabled || Get<Button>("btnClearCapture").Enabled || Get<Label>("lblCapCount").Visible);
            // A height of 0 means the details list starts hidden.
            Assert.Equal(0, lvSessions.Height);
            var pnlControls = Get<Panel>("pnlControls");
            foreach (Control oParent in pnlControls.Controls.Cast<Control>().Concat(new[] { pnlControls }))
            {
                // Compares every pair of siblings twice and skips a control paired with itself.
                // Only direct children of pnlControls and of each of its children are checked.
                foreach (Control oA in oParent.Controls) foreach (Control oB in oParent.Controls) Assert.True(oA == oB || !oA.Bounds.IntersectsWith(oB.Bounds), oA.Name + " overlaps " + oB.Name);
            }
        }

        [Fact]
        public void CaptureForwardsAndListsRequestsAndStopPutsTheProxyBack()
        {
            // One value exists and the other is absent, so Stop must restore a value and an
            // absence.
            ProxyValue("ProxyServer", "prior:1", true);
            ProxyValue("ProxyEnable", null, true);
            Click("btnStartCapture");
            Assert.Equal("127.0.0.1:8889", ProxyValue("ProxyServer"));
            // {0} becomes the origin's absolute URL. The origin's reply carries a 5-byte body, and
            // the request sends the 3-byte body x=1.
            Assert.EndsWith("\r\n\r\nhello", Fetch("Content-Length: 5\r\n\r\nhello", "POST {0}/a?b HTTP/1.1\r\nContent-Length: 3\r\n\r\nx=1"));
            // The origin must receive the path-only request line and the unchanged body.
            Assert.Matches(@"^POST /a\?b HTTP/1.1\r\n(.*\r\n)*\r\nx=1$", sOriginRequest);
            // Skip(1) drops the first column. The rest is result, protocol, host and URL, and the
            // host is compared with the Host header the origin received.
            Assert.Equal(new[] { "200", "HTTP", Regex.Match(sOriginRequest, "Host: (.*)\r").Groups[1].Value, "/a?b" }, Row(0).Skip(1));
            Assert.Equal("Captured: 1 sessions", Get<Label>("lblCapCount").Text);
            Click("btnStopCapture");
            Assert.Equal("prior:1", ProxyValue("ProxyServer"));
            Assert.Null(ProxyValue("ProxyEnable"));
            Assert.True(Get<Button>("btnSave").Enabled);
            // Once capture stops, nothing listens on 8889, so the connection is refused.
            Assert.Throws<SocketException>(() => Through("GET / HTTP/1.1\r\n\r\n"));
        }

        [Fact]
        public void WelcomePageIsAnsweredByTheProxyItself()
        {
            Click("btnStartCapture");
            // The welcome page is answered by the proxy itself, with no origin behind it, and it
            // still appears as row 0.
            Assert.Contains("FiddlerCap is capturing", Through("GET http://fiddlercap.fiddler:8889/WelcomePage.htm HTTP/1.1\r\n\r\n"));
            Assert.Equal("200", Row(0)[1]);
        }

        [Fact]
        public void ProxyUnchunksReadsToCloseAnswers502TunnelsAndClosingPutsTheProxyBack()
        {
            ProxyValue("ProxyServer", "prior:2", true);
            Click("btnStartCapture");
            // Chunks of 5 and 6 bytes must arrive joined, with a Content-Length of 5 + 6 = 11.
            Assert.Matches("\r\nContent-Length: 11\r\n(.*\r\n)*\r\nhello world$", Fetch("Transfer-Encoding: chunked\r\n\r\n5\r\nhello\r\n6\r\n world\r\n0\r\n\r\n"));
            // The "\r\n" prefix means the reply has no headers, so the body lasts until the origin
            // closes the connection.
            Assert.EndsWith("\r\n\r\nbye", Fetch("\r\nbye"));
            Assert.StartsWith("HTTP/1.1 502", Through("GET http://127.0.0.1:1/ HTTP/1.1\r\n\r\n"));
            // A CONNECT tunnel to a live origin, with a plain GET sent inside it.
            Assert.EndsWith("\r\n\r\ntunnelled", Through("GET / HTTP/1.1\r\n\r\n", "127.0.0.1:" + Origin("\r\ntunnelled")));
            Assert.Equal("502", Row(2)[1]);
            // Rows 0 to 3 follow the four requests above, so row 3 is the tunnel.
            Assert.Equal(new[] { "200", "HTTP", "CONNECT" }, Row(3).Skip(1).Take(3));
            // Close, not Stop, must also restore the prior proxy value.
            oMain.Close();
            Assert.Equal("prior:2", ProxyValue("ProxyServer"));
        }

        [Fact]
        public void DecryptHttpsListsEachRequestRefusesBadServerCertsAndClosingRemovesTheRoot()
        {
            // With no generated certificates, enabling decryption has to create the root. No reply
            // is queued, so its prompt is simply closed.
            CertMaker.removeFiddlerGeneratedCerts();
            Get<CheckBox>("cbDecryptHTTPS").Checked = true;
            Assert.Contains("Decrypting HTTPS Traffic", listAsked);
            Assert.True(CertMaker.rootCertIsTrusted());
            // The root is expected not to load from that file with that password.
            Assert.ThrowsAny<Exception>(() => new X509Certificate2(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/FiddlerCore/DO_NOT_TRUST_FiddlerRoot.pfx", "FiddlerCore"));
            using (var oSecondRun = new frmMain())
            {
                Get<CheckBox>("cbDecryptHTTPS", oSecondRun).Checked = true;
                // The flag records whether this window made the root, and a second window finds
                // the root already in place.
                Assert.False(Get<bool>("bCreatedRootCertificate", oSecondRun));
            }
            // sHost serves as both the CONNECT target and the Host header. The origin presents
            // CertMaker's localhost certificate.
            string sHost = "localhost:" + Origin("Content-Length: 6\r\n\r\nsecret", true), sRequest = "GET /s HTTP/1.1\r\nHost: " + sHost + "\r\n\r\n";
            // Marks the server certificate valid only when its CN is "localhost", and returns true
            // to say the decision is made here.
            OverrideCertificatePolicyHandler oAccept = (string sCN, X509Certificate oCert, X509Chain oChain, SslPolicyErrors oErrors, out bool bValid) => { bValid = "localhost" == sCN; return true; };
            FiddlerApplication.OverrideServerCertificateValidation += oAccept;
            Click("btnStartCapture");
            Assert.EndsWith("\r\n\r\nsecret", Through(sRequest, sHost, true));
            FiddlerApplication.OverrideServerCertificateValidation -= oAccept;
            // Row 0 is the CONNECT tunnel, so the decrypted request is row 1.
            Assert.Equal(new[] { "200", "HTTPS", sHost, "/s" }, Row(1).Skip(1));
            // Without the override, the origin's certificate is not accepted and the proxy answers
            // 502.
            Assert.StartsWith("HTTP/1.1 502", Through(sRequest, sHost, true));
            oMain.Close();
            Assert.False(CertMaker.rootCertExists());
        }

        [Fact]
        public void SaveMasksSecretsAndDropsBinaryBodies()
        {
            // Sends a cookie, an authorization header and a 7-byte body, and gets back a PNG body
            // and a Set-Cookie header.
            Capture("Content-Type: image/png\r\nSet-Cookie: s=1\r\nContent-Length: 4\r\n\r\nPNG!", "POST {0}/p HTTP/1.1\r\nCookie: c=1\r\nAuthorization: Basic eA==\r\nContent-Length: 7\r\n\r\nsecret!");
            Get<CheckBox>("cbStorePII").Checked = false;
            using (ZipFile oZip = Save(1))
            {
                // The masked headers are followed by a note giving the dropped request body's
                // length of 7.
                Assert.Matches("Cookie: <Removed by FiddlerCap>\r\nAuthorization: <Removed by FiddlerCap>\r\n(.*\r\n)*\r\nFiddlerCap removed body of length: 7$", Text(oZip, "raw/1_c.txt"));
                // The PNG body is dropped, so the response ends at its blank line.
                Assert.Matches("Set-Cookie: <Removed by FiddlerCap>\r\n(.*\r\n)*\r\n$", Text(oZip, "raw/1_s.txt"));
                Assert.Contains("N=\"log-drop-response-body\"", Text(oZip, "raw/1_m.xml"));
            }
        }

        [Fact]
        public void SaveKeepsWhatTheBoxesAskEncryptsWithAPasswordAndReportsAPathItCannotWrite()
        {
            Capture("Content-Type: image/png\r\nContent-Length: 4\r\n\r\nPNG!", "GET {0}/p HTTP/1.1\r\nCookie: c=1\r\n\r\n");
            // cbStorePII is left as it is, so the cookie is kept here.
            Get<CheckBox>("cbStoreBinaries").Checked = true;
            // Filter index 2 is the password format. Save queues a second reply that types "pw"
            // into the password prompt.
            using (ZipFile oZip = Save(2, "pw"))
            {
                Assert.Throws<BadPasswordException>(() => Text(oZip, "raw/1_s.txt"));
                oZip.Password = "pw";
                Assert.Contains("\r\nCookie: c=1\r\n", Text(oZip, "raw/1_c.txt"));
                Assert.EndsWith("\r\n\r\nPNG!", Text(oZip, "raw/1_s.txt"));
            }
            // Returns false when the folder does not exist. The third argument, the password, is
            // null.
            Assert.False(Utilities.WriteSessionArchive("/no/such/folder/x.saz", oMain.GetAllSessions(), null, false));
        }

        [Fact]
        public void CommentsAndScreenshotsAreListedAndSaved()
        {
            // Only the first flag prompt gets this reply. The second Click finds the queue empty,
            // so its prompt is closed and no row is added.
            qReplies.Enqueue(f => { f.Controls.OfType<TextBox>().First().Text = "it broke here"; f.AcceptButton.PerformClick(); });
            Click("btnFlag");
            Click("btnFlag");
            // Accepting an empty comment adds no row either, so the list has only the comment and
            // the screenshot.
            qReplies.Enqueue(f => f.AcceptButton.PerformClick());
            Click("btnFlag");
            // The queue is empty again, so the screenshot's dialog is closed, and the row is still
            // added.
            Click("btnAddScreenshot");
            Assert.Equal(2, lvSessions.Items.Count);
            Assert.Equal(new[] { "200", "HTTP", "USERCOMMENT", "/MARKER" }, Row(0).Skip(1));
            Assert.Matches(@"^localhost /Screenshot_.*\.jpg$", Row(1)[3] + " " + Row(1)[4]);
            // A start and stop cycle enables Save.
            Click("btnStartCapture");
            Click("btnStopCapture");
            using (ZipFile oZip = Save(1))
            {
                Assert.Contains("N=\"ui-comments\" V=\"it broke here\"", Text(oZip, "raw/1_m.xml"));
                // Decoding as UTF-8 turns bytes that are not valid UTF-8 into U+FFFD, so the check
                // matches the JPEG file header.
                Assert.Contains("\r\n\r\n\uFFFD\uFFFD\uFFFD\uFFFD\0\u0010JFIF", Text(oZip, "raw/2_s.txt"));
            }
        }

        [Fact]
        public void DeleteKeyShowDetailsAndClearCaptureActOnTheList()
        {
            for (int i = 0; i < 3; i++) Click("btnAddScreenshot");
            lvSessions.Items[0].Selected = true;
            // Calls the private key handler directly with the Delete key, since no key is actually
            // pressed.
            typeof(frmMain).GetMethod("lvSessions_KeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(oMain, new object[] { lvSessions, new KeyEventArgs(Keys.Delete) });
            Assert.Equal(2, lvSessions.Items.Count);
            int iHeight = oMain.Height;
            Get<CheckBox>("cbShowDetails").Checked = true;
            // Showing details makes the window exactly 250 pixels taller.
            Assert.Equal(iHeight + 250, oMain.Height);
            Get<CheckBox>("cbShowDetails").Checked = false;
            Assert.Equal(0, lvSessions.Height);
            Click("btnStartCapture");
            Click("btnClearCapture");
            Assert.Empty(lvSessions.Items);
        }

        [Fact]
        public void SessionsOlderThanTheMinutesAreDiscarded()
        {
            Click("btnAddScreenshot");
            Click("btnAddScreenshot");
            var oOld = (Session)lvSessions.Items[0].Tag;
            // Backdates the first screenshot by 6 minutes, so a 5-minute limit drops that one and
            // keeps the newer one.
            oOld.Timers.ServerDoneResponse = DateTime.Now.AddMinutes(-6);
            Get<NumericUpDown>("txtMinutes").Value = 5;
            Assert.Single(lvSessions.Items);
            Assert.NotSame(oOld, lvSessions.Items[0].Tag);
        }

        [Fact]
        public void ClearCookiesAndClearCacheEmptyOnlyTheirFolders()
        {
            // sStore is $HOME/.wininet/ under a new temporary HOME.
            string sHome = Environment.GetEnvironmentVariable("HOME"), sStore = Path.GetTempPath() + Guid.NewGuid() + "/.wininet/";
            Environment.SetEnvironmentVariable("HOME", Path.GetDirectoryName(sStore.TrimEnd('/')));
            // Puts the stubs folder first on PATH, so the rundll32.exe that WinINETCache starts by
            // name is found there. Cookies are cleared with argument 2 and files with argument 8.
            // Only HOME is restored afterwards.
            Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory + "/../../../../../stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
            try
            {
                // One file goes in each folder, so clearing one folder must leave the other's file
                // in place.
                foreach (string sFolder in new[] { "Cookies", "Cache" }) File.WriteAllText(Directory.CreateDirectory(sStore + sFolder).FullName + "/x", "x");
                Click("btnClearCookies");
                Assert.Equal("WinINET cookies cleared.", Get<ToolStripStatusLabel>("sblStatus").Text);
                Assert.Empty(Directory.GetFiles(sStore + "Cookies"));
                Assert.NotEmpty(Directory.GetFiles(sStore + "Cache"));
                Get<ToolStripMenuItem>("miToolsClearCache").PerformClick();
                Assert.Empty(Directory.GetFiles(sStore + "Cache"));
                // Only clicked to see that it runs, and nothing is asserted.
                Get<ToolStripMenuItem>("miToolsWinINETOptions").PerformClick();
            }
            finally { Environment.SetEnvironmentVariable("HOME", sHome); }
        }

        [Fact]
        public void HelpMenusOpenAndExitAsksToSaveUnsavedSessions()
        {
            Get<ToolStripMenuItem>("miHelpGetHelp").PerformClick();
            Get<ToolStripMenuItem>("miHelpAbout").PerformClick();
            Click("btnAddScreenshot");
            Get<ToolStripMenuItem>("miFileExit").PerformClick();
            // Get Help opens no dialog here. The Save prompt is closed without a reply, and the
            // window still exits.
            Assert.Equal(new[] { "About FiddlerCap", "Screenshot", "Save Capture?" }, listAsked);
            Assert.True(oMain.IsDisposed);
        }

        /// <summary>A value of the user's system proxy settings, after it is set to oValue (deleted if null) when bSet</summary>
        private static object ProxyValue(string sName, object oValue = null, bool bSet = false)
        {
            // Opens the key for writing, creating it if it is missing.
            using (RegistryKey oKey = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
            {
                // DeleteValue with false does not throw when the value is already absent.
                if (bSet && null == oValue) oKey.DeleteValue(sName, false); else if (bSet) oKey.SetValue(sName, oValue);
                return oKey.GetValue(sName);
            }
        }

        /// <summary>
        /// Reads a private instance field by name, from oMain when oForm is null.
        /// </summary>
        private T Get<T>(string sName, frmMain oForm = null) { return (T)typeof(frmMain).GetField(sName, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(oForm ?? oMain); }

        private void Click(string sButton) { Get<Button>(sButton).PerformClick(); }

        private ListView lvSessions { get { return Get<ListView>("lvSessions"); } }

        /// <summary>The row's texts, once its result is in</summary>
        private string[] Row(int iRow)
        {
            // Polls up to 500 times, 10 ms apart, which is about 5 seconds, and pumps messages
            // between polls. It stops once the row exists and column 1 holds a number, meaning the
            // status is in.
            for (int i = 0; i < 500 && !(lvSessions.Items.Count > iRow && int.TryParse(lvSessions.Items[iRow].SubItems[1].Text, out _)); i++) { Application.DoEvents(); Thread.Sleep(10); }
            return lvSessions.Items[iRow].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(o => o.Text).ToArray();
        }

        private static string ReadHead(Stream oStream)
        {
            var sb = new StringBuilder();
            int iByte;
            while (!sb.ToString().EndsWith("\r\n\r\n") && (iByte = oStream.ReadByte()) > -1) sb.Append((char)iByte);
            Match oLength = Regex.Match(sb.ToString(), @"Content-Length: (\d+)");
            // Reads exactly Content-Length more bytes, for example 3 for x=1. Chunked bodies are
            // not read.
            for (int i = oLength.Success ? int.Parse(oLength.Groups[1].Value) : 0; i > 0; i--) sb.Append((char)oStream.ReadByte());
            return sb.ToString();
        }

        private static void Write(Stream oStream, string sText) { byte[] arr = Encoding.UTF8.GetBytes(sText); oStream.Write(arr, 0, arr.Length); }

        /// <summary>A server on this machine that answers each request with 200 and sResponse, then closes; over TLS with CertMaker's localhost certificate if bTls</summary>
        private int Origin(string sResponse, bool bTls = false)
        {
            // Port 0 lets the OS choose a free port, and the chosen port is returned.
            var oListener = new TcpListener(IPAddress.Loopback, 0);
            oListener.Start();
            new Thread(() =>
            {
                // Accepts connections forever on a background thread. Each connection gets one
                // reply and is then closed by the using block, which ends bodies that have no
                // length.
                while (true) using (TcpClient oClient = oListener.AcceptTcpClient())
                {
                    Stream oStream = oClient.GetStream();
                    if (bTls) { var oSsl = new SslStream(oStream); oSsl.AuthenticateAsServer(CertMaker.FindCert("localhost")); oStream = oSsl; }
                    sOriginRequest = ReadHead(oStream);
                    // sResponse supplies the headers, the blank line and the body after the status
                    // line.
                    Write(oStream, "HTTP/1.1 200 OK\r\n" + sResponse);
                }
            }) { IsBackground = true }.Start();
            // This port forms the origin URL or the CONNECT target.
            return ((IPEndPoint)oListener.LocalEndpoint).Port;
        }

        /// <summary>Sends a request through the proxy, in a CONNECT tunnel to sTunnel if given, over TLS that FiddlerRoot signed if bTls</summary>
        private static string Through(string sRequest, string sTunnel = null, bool bTls = false)
        {
            // Always connects to the proxy's fixed port, and this throws SocketException when
            // nothing listens there.
            using (var oClient = new TcpClient("127.0.0.1", 8889))
            {
                Stream oStream = oClient.GetStream();
                // The proxy's reply to CONNECT is read and discarded before any tunnelled data is
                // sent.
                if (null != sTunnel) { Write(oStream, "CONNECT " + sTunnel + " HTTP/1.1\r\nHost: " + sTunnel + "\r\n\r\n"); ReadHead(oStream); }
                // Accepts only a server certificate whose issuer name contains the Fiddler root's
                // name, meaning one the proxy made.
                if (bTls) { var oSsl = new SslStream(oStream, false, (o, oCert, oChain, oErrors) => oCert.Issuer.Contains("DO_NOT_TRUST_FiddlerRoot")); oSsl.AuthenticateAsClient("localhost"); oStream = oSsl; }
                Write(oStream, sRequest);
                // Returns once the proxy closes the connection.
                return new StreamReader(oStream).ReadToEnd();
            }
        }

        /// <summary>sRequest, with {0} for the origin's URL, through the proxy to an origin that answers sResponse</summary>
        private string Fetch(string sResponse, string sRequest = "GET {0}/ HTTP/1.1\r\n\r\n")
        {
            return Through(String.Format(sRequest, "http://127.0.0.1:" + Origin(sResponse)));
        }

        private void Capture(string sResponse, string sRequest)
        {
            Click("btnStartCapture");
            Fetch(sResponse, sRequest);
            // Waits for the row's status before stopping, so the session is complete when it is
            // saved.
            Row(0);
            Click("btnStopCapture");
        }

        private ZipFile Save(int iFilterIndex, string sPassword = null)
        {
            string sFile = Path.GetTempPath() + Guid.NewGuid() + ".saz";
            // Set before Click, because the dialog reads the filter index when it opens.
            Get<SaveFileDialog>("dlgSaveZip").FilterIndex = iFilterIndex;
            // Finds the combo box whose text ends in .saz, which holds the file name, and replaces
            // that text with sFile.
            qReplies.Enqueue(f => { f.Controls.OfType<ComboBox>().First(o => o.Text.EndsWith(".saz")).Text = sFile; f.AcceptButton.PerformClick(); });
            if (null != sPassword) qReplies.Enqueue(f => { f.Controls.OfType<TextBox>().First().Text = sPassword; f.AcceptButton.PerformClick(); });
            Click("btnSave");
            Assert.Equal("Capture saved to " + sFile, Get<ToolStripStatusLabel>("sblStatus").Text);
            // The caller disposes the returned ZipFile.
            return ZipFile.Read(sFile);
        }

        private static string Text(ZipFile oZip, string sEntry)
        {
            var oBytes = new MemoryStream();
            // Throws BadPasswordException when the entry is encrypted and no password is set.
            oZip[sEntry].Extract(oBytes);
            return Encoding.UTF8.GetString(oBytes.ToArray());
        }
    }
}
