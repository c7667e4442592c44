using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DDCSharedFiles;
using XMLManager;
using Xunit;

namespace LansaZo.Tests
{
    /// <summary>The back end as the start runs it, over a store of the Exchange stand-in that each test makes.</summary>
    public class ExchangeOTFTests
    {
        private const string Alice = "alice@corp.test";
        /// <summary>
        /// The record assertions show these values are found by the profile's CreditCard and SSN
        /// patterns.
        /// </summary>
        private const string Card = "4111-1111-1111-1111";
        private const string Ssn = "123-45-6789";

        /// <summary>
        /// Makes a named attachment from UTF-8 text; the extension of the name decides which
        /// attachment types a profile filter lets through.
        /// </summary>
        private static KeyValuePair<string, byte[]> Attachment(string name, string text)
        {
            return new KeyValuePair<string, byte[]>(name, Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// Reads a non-public instance field by name through reflection; a wrong name makes
        /// GetField return null and the call throw, and a wrong T fails the cast.
        /// </summary>
        private static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(target);
        }

        private static string Properties(string item)
        {
            string path = Path.Combine(item, "properties.txt");
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        /// <summary>
        /// Two mails land in the Inbox and only the one holding the card number may produce a
        /// record and get tags.
        /// </summary>
        [Fact]
        public void NewMailWithAMatchIsRecordedAndTaggedButOneWithoutIsNot()
        {
            using (var store = new ExchangeTestStore(Alice))
            using (var run = new RunningOTF(ExchangeTestStore.MakeProfile()))
            {
                string plain = store.AddMail(store.Folder(Alice, "Inbox"), "Lunch", "See you at noon.");
                string hit = store.AddMail(store.Folder(Alice, "Inbox"), "Payment", "Please charge card " + Card + " today.");

                ExchangeTestStore.WaitFor(() => run.Records().Length > 0, 60, "a findings record");
                // The record and the item's tags are waited for separately, because either may
                // show up before the other.
                ExchangeTestStore.WaitFor(() => Properties(hit).Contains("lp_ddc"), 20, "the item's tags");
                // This pause gives the scanner time to record the plain mail too if it wrongly
                // would, so that Single() below catches a second record.
                Thread.Sleep(3000);

                string record = run.Records().Single();
                Assert.Contains("<sub>Payment</sub>", record);
                Assert.Contains("<mp>" + Alice + "\\Inbox</mp>", record);
                Assert.Contains("<n>CreditCard</n><v>" + Card + "</v>", record);
                // The tag line has three tab-separated fields: the property name, its MAPI type
                // and the names of the patterns found.
                Assert.Contains("lp_compliance\tString\tCreditCard", Properties(hit));
                Assert.DoesNotContain("lp_ddc", Properties(plain));
            }
        }

        /// <summary>
        /// Stopping the run must move its .exch records from the cache into TempFileServer under
        /// the profile's name, close every streaming connection, drop all subscriptions, empty the
        /// cache's Success folder and remove SQLInstanceRunning.txt.
        /// </summary>
        [Fact]
        public void RecordsAreMovedToTempFileServerOnStop()
        {
            Profile profile = ExchangeTestStore.MakeProfile();
            using (var store = new ExchangeTestStore(Alice))
            {
                // The run is declared outside its using block so that its private fields can still
                // be read after it has been disposed.
                RunningOTF run;
                using (run = new RunningOTF(profile))
                {
                    store.AddMail(store.Folder(Alice, "Inbox"), "Payroll", "SSN " + Ssn);
                    ExchangeTestStore.WaitFor(() => run.Records().Length > 0, 60, "a findings record");
                }

                string moved = Path.Combine(ExchangeTestStore.ProgramFolder, "DDCModule", "ExchCache", "TempFileServer", profile.Name, "Success");
                Assert.Contains(Ssn, File.ReadAllText(Directory.GetFiles(moved, "*.exch").Single()));
                // The reflection lookups read the scanner's own _connections and _subscriptions
                // fields after the stop: no connection may stay open and the subscription map must
                // be empty.
                Assert.DoesNotContain(Field<Dictionary<string, Microsoft.Exchange.WebServices.Data.StreamingSubscriptionConnection>>(run.OTF, "_connections").Values, c => c.IsOpen);
                Assert.Empty(Field<Dictionary<string, Microsoft.Exchange.WebServices.Data.StreamingSubscription>>(run.OTF, "_subscriptions"));
                Assert.Empty(Directory.GetFiles(Path.Combine(ExchangeTestStore.CacheFolder(profile), "Success")));
                Assert.False(File.Exists(Path.Combine(ExchangeTestStore.CacheFolder(profile), "SQLInstanceRunning.txt")));
            }
        }

        /// <summary>
        /// An Exchange Online profile logs on as a tenant administrator and still watches Alice's
        /// mailbox; the record names localhost as the server.
        /// </summary>
        [Fact]
        public void OnlineProfileIsWatchedThroughTheTenant()
        {
            Profile profile = ExchangeTestStore.MakeProfile("Exchange Online");
            profile.Dataset.Username = "admin@corp.test";
            using (var store = new ExchangeTestStore(Alice))
            {
                File.AppendAllText(Path.Combine(store.Root, "accounts.txt"), "admin@corp.test\t" + ExchangeTestStore.Password + "\tadmin@corp.test\n");
                using (var run = new RunningOTF(profile))
                {
                    store.AddMail(store.Folder(Alice, "Inbox"), "Card", "Card " + Card);
                    ExchangeTestStore.WaitFor(() => run.Records().Length > 0, 60, "a findings record");
                    Assert.Contains("<srv>localhost</srv>", run.Records()[0]);
                }
            }
        }

        /// <summary>
        /// The profile filters attachments by the .txt extension. With Include Selected only
        /// ssn.txt is read, so the SSN is found and the card is not; with Exclude Selected only
        /// card.csv is read, which reverses the outcome.
        /// </summary>
        [Theory]
        [InlineData("Include Selected", Ssn, Card)]
        [InlineData("Exclude Selected", Card, Ssn)]
        public void OnlyAttachmentsOfTheChosenTypesAreRead(string mode, string found, string notFound)
        {
            using (var store = new ExchangeTestStore(Alice))
            using (var run = new RunningOTF(ExchangeTestStore.MakeProfile("Exchange OnPremise", mode, ".txt")))
            {
                store.AddMail(store.Folder(Alice, "Inbox"), "Files", "Two files attached.",
                    Attachment("ssn.txt", "employee " + Ssn), Attachment("card.csv", "card," + Card));

                ExchangeTestStore.WaitFor(() => run.Records().Length > 0, 60, "a findings record");
                string record = run.Records().Single();
                Assert.Contains(found, record);
                Assert.DoesNotContain(notFound, record);
            }
        }

        /// <summary>
        /// Mails made outside the mailbox appear all at once when their folder is moved into it,
        /// and they must be scanned in every attachment mode; they have no attachments, so the .txt
        /// filter does not hide their bodies.
        /// </summary>
        [Theory]
        [InlineData("All")]
        [InlineData("Include Selected")]
        [InlineData("Exclude Selected")]
        public void ItemsOfAFolderMovedInAreScanned(string mode)
        {
            using (var store = new ExchangeTestStore(Alice))
            using (var run = new RunningOTF(ExchangeTestStore.MakeProfile("Exchange OnPremise", mode, ".txt")))
            {
                string outside = Path.Combine(store.Root, "outside");
                store.AddMail(outside, "Old", "Old card " + Card);
                string draft = Path.Combine(store.AddMail(outside, "Draft", "Draft SSN " + Ssn), "message.txt");
                // Removing the Message-Id header line means one of the moved items has no message
                // id at all.
                File.WriteAllLines(draft, File.ReadAllLines(draft).Where(line => !line.StartsWith("Message-Id:")));
                Directory.Move(outside, store.Folder(Alice, "Archive"));

                // Both findings may arrive in one record or in two, so the check runs over all
                // records joined together.
                ExchangeTestStore.WaitFor(() => string.Concat(run.Records()).Contains(Card) && string.Concat(run.Records()).Contains(Ssn), 60, "the findings of both mails");
                string records = string.Concat(run.Records());
                Assert.Contains("<mp>" + Alice + "\\Archive</mp>", records);
                Assert.Contains("<sub>Draft</sub>", records);
            }
        }

        [Fact]
        public void DocxAttachmentIsRead()
        {
            var docx = new MemoryStream();
            // The package has only word/document.xml; leaveOpen keeps the MemoryStream usable
            // after the archive is disposed, and disposing the archive is what completes the zip
            // data in the stream.
            using (var zip = new ZipArchive(docx, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
            {
                writer.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>SSN " + Ssn + "</w:t></w:r></w:p></w:body></w:document>");
            }

            using (var store = new ExchangeTestStore(Alice))
            using (var run = new RunningOTF(ExchangeTestStore.MakeProfile()))
            {
                store.AddMail(store.Folder(Alice, "Inbox"), "Report", "See the report.", new KeyValuePair<string, byte[]>("report.docx", docx.ToArray()));

                ExchangeTestStore.WaitFor(() => run.Records().Length > 0, 60, "a findings record");
                Assert.Contains("<n>SSN</n><v>" + Ssn + "</v>", run.Records().Single());
            }
        }

        /// <summary>
        /// The workbook's cell A1 is a shared string, index 0, which is "SSN 123-45-6789", and B1
        /// holds the number 123456789. Finding both names shows that shared strings are resolved
        /// and that numeric cells are read too.
        /// </summary>
        [Fact]
        public void NumbersOfAWorkbookAreReadWithItsText()
        {
            var xlsx = new MemoryStream();
            using (var zip = new ZipArchive(xlsx, ZipArchiveMode.Create, true))
            {
                using (var writer = new StreamWriter(zip.CreateEntry("xl/worksheets/sheet1.xml").Open()))
                {
                    writer.Write("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData><row r=\"1\"><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"B1\"><v>123456789</v></c></row></sheetData></worksheet>");
                }
                using (var writer = new StreamWriter(zip.CreateEntry("xl/sharedStrings.xml").Open()))
                {
                    writer.Write("<sst xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><si><t>SSN " + Ssn + "</t></si></sst>");
                }
            }
            Profile profile = ExchangeTestStore.MakeProfile();
            // The pattern \b\d{9}\b matches the nine-digit number in B1 and not the SSN, because
            // the hyphens break that number into 3, 2 and 4 digits.
            profile.Patterns.Add(new Pattern { Name = "Account", Expression = @"\b\d{9}\b" });

            using (var store = new ExchangeTestStore(Alice))
            using (var run = new RunningOTF(profile))
            {
                store.AddMail(store.Folder(Alice, "Inbox"), "Staff", "See the sheet.", new KeyValuePair<string, byte[]>("staff.xlsx", xlsx.ToArray()));

                ExchangeTestStore.WaitFor(() => run.Records().Length > 0, 60, "a findings record");
                string record = run.Records().Single();
                Assert.Contains("<n>SSN</n><v>" + Ssn + "</v>", record);
                Assert.Contains("<n>Account</n><v>123456789</v>", record);
            }
        }

        /// <summary>
        /// With OCREnabled set to 1, text drawn into a PNG by OCRTests.MakePng must be read and
        /// scanned like any other text.
        /// </summary>
        [Fact]
        public void TextOfAnImageAttachmentIsReadWhenOCRIsEnabled()
        {
            Profile profile = ExchangeTestStore.MakeProfile();
            profile.FileMask.OCREnabled = 1;
            using (var store = new ExchangeTestStore(Alice))
            using (var run = new RunningOTF(profile))
            {
                store.AddMail(store.Folder(Alice, "Inbox"), "Scan", "The scan is attached.",
                    new KeyValuePair<string, byte[]>("scan.png", OCRTests.MakePng("SSN " + Ssn, 500, 80)));

                ExchangeTestStore.WaitFor(() => run.Records().Length > 0, 60, "a findings record");
                Assert.Contains("<n>SSN</n><v>" + Ssn + "</v>", run.Records().Single());
            }
        }

        /// <summary>
        /// An attachment named .docx that is not a zip package cannot be read. It leaves an error
        /// record as a .txt file in the cache's Failed folder, and that record names the
        /// attachment.
        /// </summary>
        [Fact]
        public void AttachmentThatCannotBeReadGivesAnErrorRecordNamingIt()
        {
            Profile profile = ExchangeTestStore.MakeProfile();
            string failed = Path.Combine(ExchangeTestStore.CacheFolder(profile), "Failed");
            using (var store = new ExchangeTestStore(Alice))
            using (var run = new RunningOTF(profile))
            {
                store.AddMail(store.Folder(Alice, "Inbox"), "Broken", "See the file.", Attachment("broken.docx", "this is no zip package"));

                ExchangeTestStore.WaitFor(() => Directory.Exists(failed) && Directory.GetFiles(failed, "*.txt").Length > 0, 60, "an error record");
                string record = File.ReadAllText(Directory.GetFiles(failed, "*.txt").Single());
                Assert.Contains("Attachment Name : broken.docx", record);
                // The record joins its fields with <LEP_SEP>, so the subject "Broken" and then
                // "alice" appear between separators.
                Assert.Contains("<LEP_SEP>Broken<LEP_SEP>alice<LEP_SEP>", record);
            }
        }

        [Fact]
        public void AlertSettingsWrittenWhileRunningSendTheAlertEmail()
        {
            // Port 0 lets the system pick a free loopback port, which is read back from
            // LocalEndpoint when the alert settings are written.
            var smtp = new TcpListener(IPAddress.Loopback, 0);
            smtp.Start();
            string received = null;
            var server = new Thread(() => received = ServeOneMail(smtp));
            server.Start();
            // The alert settings file is shared by the whole program folder, so the finally block
            // below deletes it even when the test fails.
            string alertFile = Path.Combine(ExchangeTestStore.ProgramFolder, "EmailAlertInfo.dat");
            try
            {
                using (var store = new ExchangeTestStore(Alice))
                using (var run = new RunningOTF(ExchangeTestStore.MakeProfile()))
                {
                    // The settings are written only after the run has started, so the scanner must
                    // pick up alert settings that appear while it runs.
                    File.WriteAllText(alertFile, string.Join("\r\r\n", "<ALERT_FLAG>true</ALERT_FLAG>", "<EMAIL_ACCOUNT>", "<SENDER>dlp@corp.test</SENDER>",
                        "<LOGIN></LOGIN>", "<PWD></PWD>", "<SERVER>127.0.0.1</SERVER>", "<SSL_FLAG>false</SSL_FLAG>",
                        "<PORT>" + ((IPEndPoint)smtp.LocalEndpoint).Port + "</PORT>", "<RCPT>security@corp.test</RCPT>", "<ALERTTYPE>Email</ALERTTYPE>",
                        "<ACTION>Notify</ACTION>", "<BODY>Sensitive data was found.</BODY>", "</EMAIL_ACCOUNT>", ""));
                    store.AddMail(store.Folder(Alice, "Inbox"), "Payment", "Card " + Card);
                    // Join returns once ServeOneMail has taken a full conversation; if no mail
                    // arrives within 60 seconds the test fails here.
                    Assert.True(server.Join(TimeSpan.FromSeconds(60)), "no alert e-mail arrived");
                }
            }
            finally
            {
                // Stopping the listener also ends a server thread that is still waiting in
                // AcceptTcpClient.
                File.Delete(alertFile);
                smtp.Stop();
            }

            Assert.Contains("RCPT TO:<security@corp.test>", received);
            Assert.Contains("MAIL FROM:<dlp@corp.test>", received);
            Assert.Contains("Sensitive data was found.", received);
            Assert.Contains("Mailbox: " + Alice, received);
            Assert.Contains("Subject: Payment", received);
            Assert.Contains("Found: CreditCard", received);
        }

        /// <summary>Takes one e-mail over SMTP and returns the whole conversation the client sent.</summary>
        private static string ServeOneMail(TcpListener listener)
        {
            var conversation = new StringBuilder();
            using (TcpClient client = listener.AcceptTcpClient())
            using (var reader = new StreamReader(client.GetStream(), Encoding.ASCII))
            using (var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
            {
                writer.WriteLine("220 test SMTP");
                bool inData = false;
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    conversation.AppendLine(line);
                    if (inData)
                    {
                        // Inside DATA only a line with a single dot ends the message; every other
                        // line there is recorded with no reply.
                        if (line == ".")
                        {
                            inData = false;
                            writer.WriteLine("250 queued");
                        }
                    }
                    else if (line.StartsWith("DATA", StringComparison.OrdinalIgnoreCase))
                    {
                        inData = true;
                        writer.WriteLine("354 go on");
                    }
                    else if (line.StartsWith("QUIT", StringComparison.OrdinalIgnoreCase))
                    {
                        writer.WriteLine("221 bye");
                        break;
                    }
                    else
                    {
                        writer.WriteLine("250 OK");
                    }
                }
            }
            return conversation.ToString();
        }

        /// <summary>
        /// A wrong password fails with a logon message on premises and with "(401) Unauthorized"
        /// online. The right password with no share folders fails with "out of range". In every
        /// case the start returns false and the message is kept in the profile's .err file.
        /// </summary>
        [Theory]
        [InlineData("Exchange OnPremise", "wrong", true, "The user name or password is incorrect")]
        [InlineData("Exchange Online", "wrong", true, "(401) Unauthorized")]
        [InlineData("Exchange OnPremise", ExchangeTestStore.Password, false, "out of range")]
        public void StartThatFailsReturnsFalseAndKeepsTheErrorForTheProfile(string component, string password, bool withShareFolder, string error)
        {
            Profile profile = ExchangeTestStore.MakeProfile(component);
            // The profile stores the password encrypted, so the test encrypts it the same way
            // before starting.
            profile.Dataset.Password = SysazoEncryption.EncryptString(password);
            if (!withShareFolder)
            {
                profile.Dataset.Sharefolders.Clear();
            }
            string errorFile = Path.Combine(ExchangeTestStore.ProgramFolder, "Profiles", profile.ProfileID + ".err");
            string dbInfo = Path.Combine(ExchangeTestStore.ProgramFolder, "dbinfo.dat");
            // dbinfo.dat is written in UTF-16 for the start to read, and the finally block deletes
            // it together with the error file.
            File.WriteAllLines(dbInfo, new[] { "DBINFO", "127.0.0.1", "1", "", "", "Findings" }, Encoding.Unicode);
            try
            {
                // The store is made without mailboxes, which is enough for the logon step.
                using (new ExchangeTestStore())
                {
                    Assert.False(new DDCExchangeOTF().StartExchangeOTF(profile));
                }
                Assert.Contains(error, File.ReadAllText(errorFile));
            }
            finally
            {
                File.Delete(dbInfo);
                File.Delete(errorFile);
            }
        }

        /// <summary>
        /// WriteTempFiles is replaced by a plain file so that creating the directory fails and the
        /// constructor throws an IOException; the finally block brings the directory back for the
        /// other tests.
        /// </summary>
        [Fact]
        public void ConstructionFailsWhenItsFoldersCannotBeMade()
        {
            string tempFiles = Path.Combine(ExchangeTestStore.ProgramFolder, "WriteTempFiles");
            if (Directory.Exists(tempFiles))
            {
                Directory.Delete(tempFiles, true);
            }
            File.WriteAllText(tempFiles, "");
            try
            {
                Assert.ThrowsAny<IOException>(() => new DDCExchangeOTF());
            }
            finally
            {
                File.Delete(tempFiles);
                Directory.CreateDirectory(tempFiles);
            }
        }

        /// <summary>
        /// Bob's mailbox is moved to another server name, so Alice and Bob form two groups with one
        /// connection each. Emptying accounts.txt makes both connections drop, and restoring it
        /// must reopen both. Mail then reaches both mailboxes again.
        /// </summary>
        [Fact]
        public void EveryGroupIsReconnectedWhenTheServerAnswersAgain()
        {
            const string Bob = "bob@corp.test";
            using (var store = new ExchangeTestStore(Alice, Bob))
            {
                string bobInfo = Path.Combine(store.Root, "mailboxes", Bob, "mailbox.txt");
                File.WriteAllText(bobInfo, File.ReadAllText(bobInfo).Replace("EXCH01", "EXCH02"));
                using (var run = new RunningOTF(ExchangeTestStore.MakeProfile()))
                {
                    string log = Path.Combine(ExchangeTestStore.ProgramFolder, "Logs", "DDC_Exch_OTF_" + run.Profile.Name + ".log");
                    // Counts the occurrences of a text in the log: splitting on it gives one more
                    // piece than there are occurrences, so a log holding the text twice splits
                    // into 3 pieces and counts 2.
                    Func<string, int> count = text => File.ReadAllText(log).Split(new[] { text }, StringSplitOptions.None).Length - 1;
                    string accounts = Path.Combine(store.Root, "accounts.txt");
                    string account = File.ReadAllText(accounts);
                    File.WriteAllText(accounts, "");
                    ExchangeTestStore.WaitFor(() => count("OnDisconnection received") == 2, 30, "both connections to drop");
                    File.WriteAllText(accounts, account);
                    ExchangeTestStore.WaitFor(() => count("Re-opened connection") == 2, 60, "both connections to reopen");

                    store.AddMail(store.Folder(Alice, "Inbox"), "Card", "Card " + Card);
                    store.AddMail(store.Folder(Bob, "Inbox"), "Payroll", "SSN " + Ssn);
                    ExchangeTestStore.WaitFor(() => run.Records().Length == 2, 60, "the findings of both mailboxes");
                    Assert.Contains("<mp>" + Bob + "\\Inbox</mp>", string.Concat(run.Records()));
                }
            }
        }

        /// <summary>
        /// ValidateExchange returns true for the right administrator password and false for a wrong
        /// one, and then fills error with the logon message.
        /// </summary>
        [Fact]
        public void ValidateExchangeAcceptsTheRightPasswordOnly()
        {
            using (new ExchangeTestStore())
            {
                var otf = new DDCExchangeOTF();
                string error = "";
                Assert.True(otf.ValidateExchange(ExchangeTestStore.Admin, ExchangeTestStore.Password, "localhost", false, ref error), error);

                Assert.False(otf.ValidateExchange(ExchangeTestStore.Admin, "wrong", "localhost", false, ref error));
                Assert.Contains("password is incorrect", error);
            }
        }

        /// <summary>
        /// Lists every folder of the mailbox, nested ones included, each as the mailbox address and
        /// a backslash path. The folder marked hidden by its properties.txt is left out, and none
        /// of the 31 extra folders may be lost.
        /// </summary>
        [Fact]
        public void GetAllFoldersListsTheMailFoldersButNotHiddenOnes()
        {
            using (var store = new ExchangeTestStore())
            {
                string mailbox = Path.Combine(store.Root, "mailboxes", "admin@corp.test");
                Directory.CreateDirectory(Path.Combine(mailbox, "Projects", "2026"));
                Directory.CreateDirectory(Path.Combine(mailbox, "Secret"));
                string[] more = Enumerable.Range(0, 31).Select(i => "Folder" + i.ToString("00")).ToArray();
                foreach (string folder in more)
                {
                    Directory.CreateDirectory(Path.Combine(mailbox, folder));
                }
                // The Boolean True tag in Secret's properties.txt is what keeps that folder out of
                // the list below.
                File.WriteAllText(Path.Combine(mailbox, "Secret", "properties.txt"), "tag:4340\tBoolean\tTrue\n");
                var logon = new ServiceDialog();
                logon.OnstartLogon(ExchangeTestStore.Admin, ExchangeTestStore.Password, "localhost", 4);

                string error = "";
                var folders = new DDCExchangeOTF().GetAllFolders(logon.CurrentService, "admin@corp.test", "admin", ref error);

                // Both sides are sorted before comparing, so the order in which folders are listed
                // does not matter.
                Assert.Equal(new[] { "Inbox", "Projects", "Projects\\2026" }.Concat(more).Select(p => "admin@corp.test\\" + p).OrderBy(p => p).ToArray(),
                    folders.Select(f => f.FolderPath).OrderBy(p => p).ToArray());
            }
        }

        /// <summary>
        /// A mailbox path leads to its folder by display name. A path with no folder returns an
        /// empty list and the error "could not be found", and error is not reset before the next
        /// call.
        /// </summary>
        [Fact]
        public void GetAllFoldersForDeClassifyFindsTheFolderOfAPathOrFailsWhenThereIsNone()
        {
            using (var store = new ExchangeTestStore())
            {
                Directory.CreateDirectory(Path.Combine(store.Root, "mailboxes", "admin@corp.test", "Projects", "2026"));
                var logon = new ServiceDialog();
                logon.OnstartLogon(ExchangeTestStore.Admin, ExchangeTestStore.Password, "localhost", 4);
                var otf = new DDCExchangeOTF();

                string error = "";
                var folders = otf.GetAllFoldersForDeClassify(logon.CurrentService, "admin@corp.test", "admin", "admin@corp.test\\Projects\\2026", ref error);
                Assert.Equal("2026", folders.Single().folder.DisplayName);
                Assert.Equal("", error);

                folders = otf.GetAllFoldersForDeClassify(logon.CurrentService, "admin@corp.test", "admin", "admin@corp.test\\Missing", ref error);
                Assert.Empty(folders);
                Assert.Contains("could not be found", error);

                // Sixty Box folders each get a Reports child, so that many folders share the
                // display name that the path ends in.
                for (int i = 0; i < 60; i++)
                {
                    Directory.CreateDirectory(Path.Combine(store.Root, "mailboxes", "admin@corp.test", "Box" + i, "Reports"));
                }
                // The search runs on a background thread with a 60-second limit, so a search that
                // never ends fails the test instead of blocking the test run.
                var search = new Thread(() => folders = otf.GetAllFoldersForDeClassify(logon.CurrentService, "admin@corp.test", "admin", "admin@corp.test\\Box7\\Reports", ref error)) { IsBackground = true };
                search.Start();
                Assert.True(search.Join(TimeSpan.FromSeconds(60)), "the search did not end");
                // Sixty distinct folder ids come back, one for each Reports folder made above,
                // with no duplicates.
                Assert.Equal(60, folders.Select(f => f.folder.Id.UniqueId).Distinct().Count());
                Assert.Equal(60, folders.Count);
            }
        }
    }
}
