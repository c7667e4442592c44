/*
 * Writes the class's text logs, turns an Exchange processing error into one delimited record,
 * pulls plain text out of zipped office documents, and shuts the listener down. Both log writers
 * append a line to a per-profile file in m_LogFolderpath, then delete every .log file in that
 * folder that is over 3 MB, measured with GetFileSizeInMB. Each ParseDataFor method opens the
 * caller's stream as a zip archive, reads one or more XML entries through an XmlTextReader, and
 * joins the text of the chosen elements. On failure a parser puts the message in strError, logs it
 * and returns whatever text it had built. The parsers that loop over entries check
 * m_bIsThreadRunning between entries, and StopExchangeOTF clears that flag first, so those loops
 * end early before it stops the monitor timer, closes connections and drops subscriptions.
 */
using System;
using System.Windows.Forms;
using System.Timers;
using System.Collections.Generic;
using Microsoft.Exchange.WebServices.Data;
using System.Xml;
using System.IO;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Linq;
using System.IO.Compression;
using System.Xml.Linq;


namespace LansaZo
{
    public partial class DDCExchangeOTF : IDisposable
    {
        #region "Function"

        /// <summary>
        /// Each line is "&lt;time&gt;      &lt;message&gt; :: &lt;line&gt;", where the line number
        /// comes from the caller's stack frame; index 1 skips this method's own frame. The number
        /// is 0 when no debug symbols are available. Every exception is swallowed, including one
        /// for a missing folder, so logging never throws back to the caller.
        /// </summary>
        public void WriteErrorLog(string Error)
        {
            try
            {
                StackFrame stackFrame = new StackFrame(1, true);
                File.AppendAllText(m_LogFolderpath + "\\DDC_Exch_OTF_" + m_ProfileName + ".log", DateTime.Now + "      " + Error + " :: " + stackFrame.GetFileLineNumber() + Environment.NewLine);
                // The size check covers every .log file in the folder, not just this one, so the
                // alert log and other profiles' logs are also deleted once they pass 3 MB.
                // AppendAllText creates the file again on the next write.
                var files = Directory.EnumerateFiles(m_LogFolderpath, "*.log");

                foreach (var currentFile in files)
                {
                    // A file can vanish between enumeration and this point, and the check skips it
                    // in that case.
                    if (File.Exists(currentFile))
                    {
                        if (GetFileSizeInMB(currentFile) > 3)
                        {
                            File.Delete(currentFile);
                        }
                    }

                }
            }
            catch { }
        }


        /// <summary>
        /// Uses the same 3 MB rotation as WriteErrorLog, but writes to the ExchangeAlert_ file and
        /// adds no caller line number.
        /// </summary>
        public void WriteErrorLogForAlert(string Error)
        {
            try
            {
                File.AppendAllText(m_LogFolderpath + "\\ExchangeAlert_" + m_ProfileName + ".log", DateTime.Now + "      " + Error + Environment.NewLine);
                var files = Directory.EnumerateFiles(m_LogFolderpath, "*.log");

                foreach (var currentFile in files)
                {
                    if (File.Exists(currentFile))
                    {
                        if (GetFileSizeInMB(currentFile) > 3)
                        {
                            File.Delete(currentFile);
                        }
                    }

                }
            }
            catch { }
        }

        #region "Extract Data and Log"

        /// <summary>
        /// Joins twelve fields with "&lt;LEP_SEP&gt;" in a fixed order and ends the record with a
        /// line break, then passes it to CommitToFileFailed with ".txt" and the profile name.
        /// Adding, removing or reordering a field changes the record layout.
        /// </summary>
        private void DumpExchError(string ClassifierType, string AgentServer, string MailPath, string ErrorMessage, DateTime ErrorTime,
            string Criticality, string ExchangeServer, int ProfileId, string ItemGUID, string Subject, string MailboxName, string ReceivedTime)
        {
            try
            {
                // The pattern is yyyy_MM_dd_HH_mm_ss_tt, so 14:05:09 ends in "_14_05_09_PM" under
                // an English culture. tt depends on the current culture and can be empty in some
                // cultures.
                string strTimeStamp = ErrorTime.ToString("yyyy") + "_" + ErrorTime.ToString("MM") + "_" + ErrorTime.ToString("dd") + "_" + ErrorTime.ToString("HH") + "_" + ErrorTime.ToString("mm") + "_" + ErrorTime.ToString("ss") + "_" + ErrorTime.ToString("tt");
                // Only an empty string is replaced by the error timestamp; a null ReceivedTime is
                // left as it is and concatenates as nothing.
                if (ReceivedTime == "")
                {
                    ReceivedTime = strTimeStamp;
                }
                string strErrorRecord = ClassifierType + "<LEP_SEP>" + AgentServer + "<LEP_SEP>" + MailPath + "<LEP_SEP>" + ErrorMessage + "<LEP_SEP>" + strTimeStamp + "<LEP_SEP>" +
                    Criticality + "<LEP_SEP>" + ExchangeServer + "<LEP_SEP>" + ProfileId.ToString() + "<LEP_SEP>" + ItemGUID + "<LEP_SEP>" +
                    Subject + "<LEP_SEP>" + MailboxName + "<LEP_SEP>" + ReceivedTime + Environment.NewLine;
                CommitToFileFailed(strErrorRecord, ".txt", m_ObjProfile.Name);
            }
            catch (Exception Ex)
            {
                WriteErrorLog("Function Name : InsertExchFailedDataInTable , Error :" + Ex.Message);

            }



        }

        /// <summary>
        /// Reads the one archive entry whose full name equals loc and returns the text of every ODF
        /// text:p element in it. When no entry or more than one entry matches, it returns an empty
        /// string and leaves strError untouched.
        /// </summary>
        private string ParseDataForODS(Stream stream, string filePath, string loc, ref string strError)
        {
            string strMessage = "";
            try
            {
                // Update mode needs a stream that can read, write and seek. A read-only stream
                // throws here, and the catch reports that through strError.
                ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Update);

                // The match is exact and case-sensitive.
                var files =
                        from f in archive.Entries
                        where f.FullName == loc
                        select f;

                if (files.Count() == 1)
                {
                    stream = files.First().Open();

                    XmlTextReader xtr = new XmlTextReader(stream);
                    // With the resolver cleared, the reader does not fetch external DTDs or
                    // entities that the entry refers to.
                    xtr.XmlResolver = null;
                    using (xtr)
                    {
                        XDocument xDoc = XDocument.Load(xtr, LoadOptions.SetBaseUri);
                        XNamespace w = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
                        var paragraphs =
                            from p in xDoc.Descendants(w + "p")
                            select (Environment.NewLine + p.Value);

                        // Each paragraph already starts with a line break and Join adds another,
                        // so paragraphs "A" and "B" become NewLine+"A"+NewLine+NewLine+"B". The
                        // result has a leading break and a blank line between paragraphs.
                        strMessage = string.Join(Environment.NewLine, paragraphs.ToArray().Select(p => p.ToString()));

                        stream.Dispose();
                        if (stream != null)
                            stream = null;
                    }
                }

            }
            catch (Exception Ex)
            {

                // strError is written only here, so on success it keeps whatever value the caller
                // passed in.
                strError = Ex.Message;
                WriteErrorLog("Failed : Function ParseDataForODS due to  : " + strError);
            }

            return strMessage;
        }

        /// <summary>
        /// Follows the same steps and uses the same ODF text namespace as ParseDataForODS; only the
        /// log label differs.
        /// </summary>
        private string ParseDataForVorAndWps(Stream stream, string filePath, string loc, ref string strError)
        {
            string strMessage = "";
            try
            {
                ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Update);

                var files =
                        from f in archive.Entries
                        where f.FullName == loc
                        select f;

                if (files.Count() == 1)
                {
                    stream = files.First().Open();

                    XmlTextReader xtr = new XmlTextReader(stream);
                    xtr.XmlResolver = null;
                    using (xtr)
                    {
                        XDocument xDoc = XDocument.Load(xtr, LoadOptions.SetBaseUri);
                        XNamespace w = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
                        var paragraphs =
                            from p in xDoc.Descendants(w + "p")
                            select (Environment.NewLine + p.Value);

                        strMessage = string.Join(Environment.NewLine, paragraphs.ToArray().Select(p => p.ToString()));

                        stream.Dispose();
                        if (stream != null)
                            stream = null;
                    }
                }

            }
            catch (Exception Ex)
            {

                strError = Ex.Message;
                WriteErrorLog("Failed : Function ParseDataForVorAndWps due to  : " + strError);
            }

            return strMessage;
        }

        private string ParseDataForSdcAll(Stream stream, string filePath, string loc, ref string strError)
        {
            string strMessage = "";
            try
            {
                ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Update);

                var files =
                        from f in archive.Entries
                        where f.FullName == loc
                        select f;

                if (files.Count() == 1)
                {
                    stream = files.First().Open();

                    XmlTextReader xtr = new XmlTextReader(stream);
                    xtr.XmlResolver = null;
                    using (xtr)
                    {
                        XDocument xDoc = XDocument.Load(xtr, LoadOptions.SetBaseUri);
                        XNamespace w = "http://openoffice.org/2000/text";
                        var paragraphs =
                            from p in xDoc.Descendants(w + "p")
                            select (Environment.NewLine + p.Value);

                        strMessage = string.Join(Environment.NewLine, paragraphs.ToArray().Select(p => p.ToString()));

                        stream.Dispose();
                        if (stream != null)
                            stream = null;
                    }
                }

            }
            catch (Exception Ex)
            {

                strError = Ex.Message;
                WriteErrorLog("Failed : Function ParseDataForSdcAll due to  : " + strError);
            }

            return strMessage;
        }

        /// <summary>
        /// Works in two passes: cell values from the first entry ending in ".xml", then t texts
        /// from the entry named by loc.
        /// </summary>
        private string ParseDataForXlsb(Stream stream, string filePath, string loc, ref string strError)
        {
            string strMessage = "";

            try
            {

                ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Update);

                var files =
                    from f in archive.Entries
                    where f.FullName.EndsWith(".xml")
                    select f;

                // The loop breaks after its first iteration, so only the first matching entry in
                // archive order is read. If m_bIsThreadRunning is already false, no entry is read
                // at all.
                foreach (var file in files)
                {
                    if (!m_bIsThreadRunning)
                        break;

                    stream = file.Open();
                    XmlTextReader xtr = new XmlTextReader(stream);
                    xtr.XmlResolver = null;
                    using (xtr)
                    {
                        XDocument xDoc = XDocument.Load(xtr, LoadOptions.SetBaseUri);
                        // The namespace is taken from the root element, so the lookup matches
                        // whatever default namespace the entry declares.
                        XNamespace ns = xDoc.Root.Name.Namespace;

                        // Keeps v elements whose parent has no t attribute. In SpreadsheetML a t
                        // attribute marks the cell type, such as t="s" for a shared-string index,
                        // so those indexes are dropped and untyped numeric values remain.
                        var paragraphs =
                            from p in xDoc.Descendants(ns + "v")
                            where p.Parent.Attribute("t") == null
                            select (Environment.NewLine + p.Value);

                        strMessage = string.Join(Environment.NewLine, paragraphs.ToArray().Select(p => p.ToString()));

                        stream.Dispose();
                        if (stream != null)
                            stream = null;

                        break;
                    }
                }



                // The text from the entry named by loc, when exactly one exists, is added after the
                // cell text gathered above.
                var filesWbXml =
                        from f in archive.Entries
                        where f.FullName == loc
                        select f;

                if (filesWbXml.Count() == 1)
                {
                    stream = filesWbXml.First().Open();
                    XmlTextReader xtr = new XmlTextReader(stream);
                    xtr.XmlResolver = null;
                    using (xtr)
                    {
                        XDocument xDoc = XDocument.Load(xtr, LoadOptions.SetBaseUri);
                        XNamespace ns = xDoc.Root.Name.Namespace;
                        var paragraphs =
                            from p in xDoc.Descendants(ns + "t")
                            select (Environment.NewLine + p.Value);

                        // The t texts each carry a leading line break, so the appended part starts
                        // on a new line after the cell text.
                        strMessage += string.Join(Environment.NewLine, paragraphs.ToArray().Select(p => p.ToString()));

                        stream.Dispose();
                        stream.Close();

                    }
                }

            }
            catch (Exception Ex)
            {

                strError = Ex.Message;
                WriteErrorLog("Failed : Function ParseDataForXlsb due to  : " + strError);
            }

            return strMessage;



        }


        /// <summary>
        /// Follows the same steps as ParseDataForODS: one exact entry and ODF text:p paragraphs.
        /// </summary>
        private string ParseDataForODTAndODS(Stream stream, string filePath, string loc, ref string strError)
        {
            string strMessage = "";
            try
            {
                ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Update);

                var files =
                        from f in archive.Entries
                        where f.FullName == loc
                        select f;

                if (files.Count() == 1)
                {
                    stream = files.First().Open();

                    XmlTextReader xtr = new XmlTextReader(stream);
                    xtr.XmlResolver = null;
                    using (xtr)
                    {
                        XDocument xDoc = XDocument.Load(xtr, LoadOptions.SetBaseUri);
                        XNamespace w = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
                        var paragraphs =
                            from p in xDoc.Descendants(w + "p")
                            select (Environment.NewLine + p.Value);

                        strMessage = string.Join(Environment.NewLine, paragraphs.ToArray().Select(p => p.ToString()));

                        stream.Dispose();
                        if (stream != null)
                            stream = null;
                    }
                }

            }
            catch (Exception Ex)
            {

                strError = Ex.Message;
                WriteErrorLog("Failed : Function ParseDataForODTAndODS due to  : " + strError);
            }

            return strMessage;
        }

        /// <summary>
        /// Reads only the first entry under xl/worksheets that ends in ".xml", then the t texts of
        /// the entry named by loc. Relationship files under that path end in ".rels" and are not
        /// matched.
        /// </summary>
        private string ParseDataForExcel(Stream stream, string filePath, string loc, ref string strError)
        {
            string strMessage = "";

            try
            {

                ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Update);

                var files =
                    from f in archive.Entries
                    where f.FullName.Contains("xl/worksheets") && f.FullName.EndsWith(".xml")
                    select f;

                foreach (var file in files)
                {
                    if (!m_bIsThreadRunning)
                        break;

                    stream = file.Open();
                    XmlTextReader xtr = new XmlTextReader(stream);
                    xtr.XmlResolver = null;
                    using (xtr)
                    {
                        XDocument xDoc = XDocument.Load(xtr, LoadOptions.SetBaseUri);
                        XNamespace ns = xDoc.Root.Name.Namespace;

                        var paragraphs =
                            from p in xDoc.Descendants(ns + "v")
                            where p.Parent.Attribute("t") == null
                            select (Environment.NewLine + p.Value);

                        // Plain assignment is enough because the loop reads a single sheet before
                        // it breaks.
                        strMessage = string.Join(Environment.NewLine, paragraphs.ToArray().Select(p => p.ToString()));

                        stream.Dispose();
                        if (stream != null)
                            stream = null;

                        break;
                    }
                }



                // As in ParseDataForXlsb, this text is added after the worksheet text read above
                // whenever exactly one entry matches loc.
                var filesWbXml =
                        from f in archive.Entries
                        where f.FullName == loc
                        select f;

                if (filesWbXml.Count() == 1)
                {
                    stream = filesWbXml.First().Open();
                    XmlTextReader xtr = new XmlTextReader(stream);
                    xtr.XmlResolver = null;
                    using (xtr)
                    {
                        XDocument xDoc = XDocument.Load(xtr, LoadOptions.SetBaseUri);
                        XNamespace ns = xDoc.Root.Name.Namespace;
                        var paragraphs =
                            from p in xDoc.Descendants(ns + "t")
                            select (Environment.NewLine + p.Value);

                        strMessage += string.Join(Environment.NewLine, paragraphs.ToArray().Select(p => p.ToString()));

                        stream.Dispose();
                        if (stream != null)
                            stream = null;
                        // Forces a blocking collection before the method returns; the returned
                        // text does not depend on it.
                        GC.Collect();
                    }
                }

            }
            catch (Exception Ex)
            {

                strError = Ex.Message;
                WriteErrorLog("Failed : Function ParseDataForExcel due to  : " + strError);
            }

            return strMessage;
        }

        /// <summary>
        /// Reads every entry containing "ppt/slides" and ending in ".xml", in archive order, and
        /// collects DrawingML a:t text from each one. "ppt/slideLayouts" entries do not contain
        /// that substring, and slide relationship files end in ".rels", so neither is read.
        /// </summary>
        private string ParseDataForPptx(Stream stream, string filePath, string loc, ref string strError)
        {
            string strMessage = "";

            try
            {


                ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Update);

                var files =
                    from f in archive.Entries
                    where f.FullName.Contains("ppt/slides") && f.FullName.EndsWith(".xml")
                    select f;

                foreach (var file in files)
                {
                    // Once the flag is cleared, the text from the slides already read is returned
                    // with no error.
                    if (!m_bIsThreadRunning)
                        break;

                    stream = file.Open();
                    XmlTextReader xtr = new XmlTextReader(stream);
                    xtr.XmlResolver = null;
                    using (xtr)
                    {
                        XDocument xDoc = XDocument.Load(xtr, LoadOptions.SetBaseUri);
                        XNamespace w = "http://schemas.openxmlformats.org/drawingml/2006/main";
                        var paragraphs =
                            from p in xDoc.Descendants(w + "t")
                            select (Environment.NewLine + p.Value);

                        // Text accumulates across slides. Each slide's part begins with a line
                        // break from its first a:t, and a slide with no text adds nothing.
                        strMessage += string.Join(Environment.NewLine, paragraphs.ToArray().Select(p => p.ToString()));

                        stream.Dispose();
                        if (stream != null)
                            stream = null;
                    }
                }

                // Collect, wait for finalizers, then collect again, so that the second pass
                // reclaims objects whose finalizers ran during the wait.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();

            }
            catch (Exception Ex)
            {

                strError = Ex.Message;
                WriteErrorLog("Failed : Function ParseDataForPptx due to  : " + strError);
            }

            return strMessage;


        }

        /// <summary>
        /// Splits loc on dots and matches entries by its first piece as a prefix and its last piece
        /// as a suffix. For example, "word/document.xml" gives "word/document" and "xml", which
        /// matches that entry but would also match "word/document2.xml". A second match makes the
        /// count 2 and the result empty. A loc with no dot uses the whole string as both prefix and
        /// suffix.
        /// </summary>
        private string ParseDataForMsDocx(Stream stream, string filePath, string loc, ref string strError)
        {
            string strMessage = "";
            try
            {
                ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Update);
                string[] FilePart = loc.Split('.');

                var files =
                        from f in archive.Entries
                        where f.FullName.StartsWith(FilePart.FirstOrDefault()) && f.FullName.EndsWith(FilePart.LastOrDefault())
                        select f;

                if (files.Count() == 1)
                {
                    stream = files.First().Open();

                    XmlTextReader xtr = new XmlTextReader(stream);
                    xtr.XmlResolver = null;
                    XDocument xDoc = XDocument.Load(xtr, LoadOptions.SetBaseUri);
                    // Takes the namespace from the root, then reads p elements in it. Value joins
                    // the text of all descendants, so every run in a paragraph comes out as one
                    // string.
                    XNamespace w1 = xDoc.Root.Name.Namespace; ;
                    var paragraphs =
                        from p in xDoc.Descendants(w1 + "p")
                        select (Environment.NewLine + p.Value);

                    strMessage = string.Join(Environment.NewLine, paragraphs.ToArray().Select(p => p.ToString()));

                    // There is no using block here, so the stream and the reader are disposed
                    // explicitly once the text has been built.
                    stream.Dispose();
                    xtr.Dispose();
                }

            }
            catch (Exception Ex)
            {

                strError = Ex.Message;
                WriteErrorLog("Failed : Function ParseDataForMsDocx due to  : " + strError);
            }

            return strMessage;

        }

        #endregion

        /// <summary>
        /// Returns the size in MB as bytes / 1024 / 1024; for example, 3,500,000 bytes gives about
        /// 3.34, which is over the log limit of 3. On error it logs and returns 0, so a file it
        /// cannot measure is never deleted by the rotation.
        /// </summary>
        private double GetFileSizeInMB(string str_FilePath)
        {
            double flSizeInMB = 0;
            try
            {
                FileInfo fileInfo = new FileInfo(str_FilePath);
                long size = fileInfo.Length;
                flSizeInMB = size / 1024.0F / 1024.0F;

            }
            catch (Exception Ex)
            {
                WriteErrorLog("Faile : Function Name GetFileSizeInMB due to  :" + Ex.Message);
            }

            return flSizeInMB;


        }
        #region "Stop"




        /// <summary>
        /// Connections that are not open are skipped, so calling this again after a stop closes
        /// nothing twice.
        /// </summary>
        private void CloseConnections()
        {

            // Runs on stop, after m_bIsThreadRunning is cleared, so it closes every open connection.
            foreach (var connection in _connections.Values)
            {
                if (connection.IsOpen)
                {
                    connection.Close();
                }
            }
        }


        private void UnsubscribeAll()
        {
            // Unsubscribe
            if (_subscriptions == null)
                return;

            // Walks the keys from last to first because each pass removes its key from
            // _subscriptions, so counting down keeps the remaining indexes valid. It runs on stop,
            // after m_bIsThreadRunning is cleared, so every subscription is unsubscribed.
            for (int i = _subscriptions.Keys.Count - 1; i >= 0; i--)
            {
                var key = _subscriptions.Keys.ElementAt(i);
                var sub = _subscriptions[key];
                try
                {
                    sub.Unsubscribe();  // this could result in an exception if connection closed
                }
                catch (Exception ex)
                {
                    // The failure is logged and the loop goes on, so one failing subscription does
                    // not leave the remaining ones subscribed.
                    _logger.Log(string.Format("Error when unsubscribing {0}: {1}", key, ex.Message), "", false);
                }
                // The key is removed whether Unsubscribe succeeded or threw, so _subscriptions
                // ends up empty.
                _subscriptions.Remove(key);
            }
        }



        /// <summary>
        /// Stops in a fixed order: clear the running flag, stop the monitor timer, close
        /// connections, unsubscribe, clear _reconnect, and mark the listener stopped last.
        /// </summary>
        public void StopExchangeOTF()
        {
            try
            {
                // This is cleared before anything else so that the parser loops, which test it
                // between entries, quit at their next check.
                m_bIsThreadRunning = false;


                WriteErrorLog("Stop Exchange OTF : ");

                // The timer may be null, so it is stopped only when it exists.
                if (timerMonitorConnections != null)
                    timerMonitorConnections.Stop();

                // Connections are closed before unsubscribing, so Unsubscribe may throw for a
                // closed connection; UnsubscribeAll logs and carries on in that case.
                CloseConnections();
                UnsubscribeAll();
                _reconnect = false;

                // This is set only after the cleanup steps above have run.
                m_bToStopOTF = true;
            }
            catch (Exception Ex)
            {
                WriteErrorLog("Stop Exchange OTF error: " + Ex.Message);

                // Both flags are set again here so that the object still ends up marked as
                // stopped. Any steps after the one that threw, including clearing _reconnect, are
                // skipped.
                m_bIsThreadRunning = false;
                m_bToStopOTF = true;


            }


        }

        #endregion


        /// <summary>
        /// When disposing is true, component is released; when it is false, no managed object is
        /// touched. The disposed flag turns every later call into a no-op.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    component.Dispose();
                }

                // Note that this is not thread safe.
                // Another thread could start disposing the object
                // after the managed resources are disposed,
                // but before the disposed flag is set to true.
                // If thread safety is necessary, it must be
                // implemented by the client.

                disposed = true;
            }
        }

        #endregion
    }
}
