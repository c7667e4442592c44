/*
 * Tests SQLInsertion. ReadRecord must turn one record line into one row per <p> finding, with the
 * shared fields copied into each row. StoreFindings must leave the record file in place and write
 * a log line when the database cannot be reached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DataAccessLayer;
using XMLManager;
using Xunit;

namespace LansaZo.Tests
{
    public class SQLInsertionTests
    {
        [Fact]
        public void RecordLineGivesOneRowPerFinding()
        {
            // The shared elements map to columns: mbn to MailboxName, mp to FolderPath, sub to
            // Subject, guid to ItemGuid, srv to Server, lmdt to ReportedTime and lat to
            // ReceivedTime. Each <p> adds PatternName and MatchedValue from n and v, so two <p>
            // elements give two rows.
            List<Dictionary<string, object>> rows = SQLInsertion.ReadRecord(
                "<ps><mp>Inbox</mp><lmdt>2024_05_01_10_00_00_AM</lmdt><lat>r</lat><srv>ex01</srv><pr>7</pr><sub>Pay</sub><mbn>a@b.com</mbn><guid>g1</guid>" +
                "<p><n>SSN</n><v>123-45-6789</v></p><p><n>Tag</n><v>&lt;x&gt; 7</v></p></ps>");

            Assert.Equal(2, rows.Count);
            Assert.Equal("a@b.com", rows[0]["MailboxName"]);
            Assert.Equal("Inbox", rows[0]["FolderPath"]);
            Assert.Equal("Pay", rows[0]["Subject"]);
            Assert.Equal("g1", rows[0]["ItemGuid"]);
            Assert.Equal("ex01", rows[0]["Server"]);
            Assert.Equal("2024_05_01_10_00_00_AM", rows[0]["ReportedTime"]);
            Assert.Equal("r", rows[0]["ReceivedTime"]);
            Assert.Equal("SSN", rows[0]["PatternName"]);
            Assert.Equal("123-45-6789", rows[0]["MatchedValue"]);
            // The XML entities are decoded, so &lt;x&gt; 7 becomes "<x> 7".
            Assert.Equal("<x> 7", rows[1]["MatchedValue"]);
            // Text that is no record gives an empty list instead of an exception.
            Assert.Empty(SQLInsertion.ReadRecord("not a record"));
        }

        [Fact]
        public void FindingsStayAndTheFailureIsLoggedWhenTheDatabaseCannotBeReached()
        {
            // A private program folder with the same DDCModule\ExchCache\<profile>\Success layout
            // the back end uses, so this test touches no shared folder.
            string program = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string success = Path.Combine(program, "DDCModule", "ExchCache", "HR", "Success");
            Directory.CreateDirectory(success);
            // dbinfo.dat as the back end writes it: SQL Server authentication on a port where nothing listens.
            File.WriteAllLines(Path.Combine(program, "dbinfo.dat"),
                new[] { "[DB]", "127.0.0.1,1", "0", "sa", SysazoEncryption.EncryptString("Pa55word!"), "Findings" }, Encoding.Unicode);
            string record = Path.Combine(success, "1.exch");
            // A single record line ending in \r\n, holding one SSN finding.
            File.WriteAllText(record, "<ps><mp>Inbox</mp><lmdt>t</lmdt><lat>t</lat><srv>ex01</srv><pr>7</pr><sub>s</sub><mbn>a@b.com</mbn><guid>g</guid><p><n>SSN</n><v>123-45-6789</v></p></ps>\r\n");
            try
            {
                SQLInsertion insertion = new SQLInsertion("exchange", new Profile { Name = "HR", ProfileID = 7 }, program, false);
                // Two seconds keeps the failed connection attempt short.
                insertion.ConnectTimeoutSeconds = 2;

                // Nothing is stored, so the count is 0 and the record file must still exist.
                Assert.Equal(0, insertion.StoreFindings());
                Assert.True(File.Exists(record));
                // The log is written under the program folder passed to the constructor, named
                // after the profile.
                Assert.Contains("Findings could not be stored", File.ReadAllText(Path.Combine(program, "Logs", "DDC_SQLInsertion_HR.log")));
            }
            finally
            {
                Directory.Delete(program, true);
            }
        }
    }
}
