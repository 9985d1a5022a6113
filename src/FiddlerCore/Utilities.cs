namespace Fiddler{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Security;
    using System.Text;
    using System.Windows.Forms;
    using Ionic.Zip;

    public static class Utilities
    {
        /// <summary>Reads one line ended by LF (CR dropped); null at the end of the stream</summary>
        internal static string ReadLine(Stream oStream)
        {
            var sb = new StringBuilder();
            int iByte;
            // Each byte becomes one char, so a non-ASCII byte stays as a single char and is not
            // decoded as UTF-8.
            while ((iByte = oStream.ReadByte()) > -1 && iByte != '\n') { if (iByte != '\r') sb.Append((char)iByte); }
            // A blank line gives "", the end of the stream gives null; a last line with no LF is
            // still returned.
            return (iByte < 0 && sb.Length == 0) ? null : sb.ToString();
        }

        /// <summary>
        /// Reads a body as its headers give it: chunked (then unchunked), Content-Length, or, if bToEnd, up to the end of the stream
        /// </summary>
        internal static byte[] ReadBody(Stream oStream, HTTPHeaders oHeaders, bool bToEnd)
        {
            var oBody = new MemoryStream();
            if (oHeaders.ExistsAndContains("Transfer-Encoding", "chunked"))
            {
                int iSize;
                // The size is hex and any extension after ";" is ignored: "1a;x=1" gives 26. A
                // zero size ends the body.
                while ((iSize = Convert.ToInt32(ReadLine(oStream).Split(';')[0].Trim(), 16)) > 0)
                {
                    Copy(oStream, oBody, iSize);
                    // Skips the CRLF after the chunk's data.
                    ReadLine(oStream);
                }
                // Skips trailer headers up to the blank line.
                while (!String.IsNullOrEmpty(ReadLine(oStream))) { }
                oHeaders.Remove("Transfer-Encoding");
                // The body is now unchunked, so the headers must give its length instead.
                oHeaders["Content-Length"] = oBody.Length.ToString();
            }
            else if (oHeaders.Exists("Content-Length"))
            {
                Copy(oStream, oBody, long.Parse(oHeaders["Content-Length"]));
            }
            else if (bToEnd)
            {
                oStream.CopyTo(oBody);
            }
            return oBody.ToArray();
        }

        private static void Copy(Stream oFrom, Stream oTo, long cBytes)
        {
            var arrBuffer = new byte[8192];
            int iRead;
            // Stops early if the stream ends before cBytes arrive.
            while (cBytes > 0 && (iRead = oFrom.Read(arrBuffer, 0, (int)Math.Min(arrBuffer.Length, cBytes))) > 0)
            {
                oTo.Write(arrBuffer, 0, iRead);
                cBytes -= iRead;
            }
        }

        internal static byte[] Concat(byte[] arrHead, byte[] arrBody)
        {
            var oAll = new MemoryStream();
            oAll.Write(arrHead, 0, arrHead.Length);
            // A null body adds nothing.
            if (null != arrBody) oAll.Write(arrBody, 0, arrBody.Length);
            return oAll.ToArray();
        }

        /// <summary>
        /// Writes the sessions to a .saz file (a zip): raw/NN_c.txt the request, raw/NN_s.txt the response, raw/NN_m.xml the id and flags.
        /// With a password, each entry is encrypted (AES-256 if CONFIG.bUseAESForSAZ).
        /// </summary>
        /// <returns>TRUE if the file was written</returns>
        public static bool WriteSessionArchive(string sFilename, Session[] arrSessions, string sPassword, bool bVerboseDialogs)
        {
            try
            {
                using (var oZip = new ZipFile())
                {
                    if (!String.IsNullOrEmpty(sPassword))
                    {
                        oZip.Password = sPassword;
                        oZip.Encryption = CONFIG.bUseAESForSAZ ? EncryptionAlgorithm.WinZipAes256 : EncryptionAlgorithm.PkzipWeak;
                    }
                    // Pads numbers to the width of the count: 150 sessions give "000", so names
                    // run raw/001 to raw/150.
                    string sFormat = new string('0', arrSessions.Length.ToString().Length);
                    for (int i = 0; i < arrSessions.Length; i++)
                    {
                        Session oS = arrSessions[i];
                        string sName = "raw/" + (i + 1).ToString(sFormat);
                        oZip.AddEntry(sName + "_c.txt", Concat(oS.oRequest.headers.ToByteArray(true, true, true), oS.requestBodyBytes));
                        // A session with no response gets an empty _s.txt entry.
                        oZip.AddEntry(sName + "_s.txt", null == oS.oResponse.headers ? new byte[0] : Concat(oS.oResponse.headers.ToByteArray(true, true), oS.responseBodyBytes));
                        var sbXml = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<Session SID=\"" + oS.id + "\">\r\n<SessionFlags>\r\n");
                        // Flag names and values are escaped so that quotes and angle brackets
                        // cannot break the XML.
                        foreach (var oFlag in oS.oFlags) sbXml.AppendFormat("<SessionFlag N=\"{0}\" V=\"{1}\" />\r\n", SecurityElement.Escape(oFlag.Key), SecurityElement.Escape(oFlag.Value));
                        oZip.AddEntry(sName + "_m.xml", sbXml.Append("</SessionFlags>\r\n</Session>").ToString(), Encoding.UTF8);
                    }
                    oZip.Save(sFilename);
                }
                return true;
            }
            catch (Exception eX)
            {
                if (bVerboseDialogs) MessageBox.Show("Failed to save " + sFilename + "\n" + eX.Message, "Save Failed");
                return false;
            }
        }

        /// <summary>Opens the URL with the desktop's handler; where none can be started, says why in the trace output</summary>
        public static void LaunchHyperlink(string sURL)
        {
            try
            {
                // The using only releases the process handle; it does not wait for the process.
                using (Process.Start(sURL)) { }
            }
            catch (Exception eX)
            {
                Trace.WriteLine("Unable to launch " + sURL + ": " + eX.Message);
            }
        }
    }
}
