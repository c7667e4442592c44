/*
 * Builds a temporary on-disk mail store for tests and publishes it through the EXCHANGE_STORE
 * environment variable until Dispose clears the variable and deletes the folder. The store holds
 * server.txt, accounts.txt and one folder per mailbox. MakeProfile builds a Profile that signs in
 * as the store's administrator and carries two search patterns. RunningOTF starts
 * DDCExchangeOTF.StartExchangeOTF on a background thread, blocks until its log reports connected
 * subscriptions, and reads the .exch records written under the profile's cache Success folder. The
 * environment variable and the program folder are shared by the whole process, so the assembly
 * attribute turns off parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using XMLManager;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LansaZo.Tests
{
    /// <summary>
    /// A store for the Exchange stand-in in a temporary folder (layout in README.md), named by EXCHANGE_STORE
    /// while the test runs, with one administrator account and the mailboxes the test adds.
    /// </summary>
    public sealed class ExchangeTestStore : IDisposable
    {
        /// <summary>
        /// Used by MakeProfile as the sign-in name, with the CORP\ prefix that the "admin" entry in
        /// accounts.txt does not carry.
        /// </summary>
        public const string Admin = "CORP\\admin";
        public const string Password = "Secret1!";

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so every instance gets its own
        /// folder and successive tests never share files.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "exchstore-" + Guid.NewGuid().ToString("N"));

        public ExchangeTestStore(params string[] mailboxes)
        {
            Directory.CreateDirectory(Path.Combine(Root, "mailboxes"));
            File.WriteAllText(Path.Combine(Root, "server.txt"), "Name=EXCH01\nVersion=Version 15.1 (Build 2507.6)\n");
            // One tab-separated line holds the user name, the plain password and the mail address.
            File.WriteAllText(Path.Combine(Root, "accounts.txt"), "admin\t" + Password + "\tadmin@corp.test\n");
            // The admin mailbox always comes first, followed by the given ones. A duplicate
            // address just rewrites the same folder and mailbox.txt.
            foreach (string mailbox in new[] { "admin@corp.test" }.Concat(mailboxes))
            {
                string folder = Path.Combine(Root, "mailboxes", mailbox);
                // The part before '@' becomes every name field. An address without '@' is used
                // whole, because Split then returns the whole string.
                string name = mailbox.Split('@')[0];
                Directory.CreateDirectory(Path.Combine(folder, "Inbox"));
                // ServerName matches the Name written to server.txt.
                File.WriteAllText(Path.Combine(folder, "mailbox.txt"), "Name=" + name + "\nDisplayName=" + name + "\nSamAccountName=" + name + "\nServerName=EXCH01\n");
            }
            // The variable is set only after the whole layout is on disk.
            Environment.SetEnvironmentVariable("EXCHANGE_STORE", Root);
        }

        /// <summary>The folder of a mail folder of a mailbox.</summary>
        public string Folder(string mailbox, string folderPath)
        {
            // Only combines the path. The folder is created only when it is an Inbox made by the
            // constructor.
            return Path.Combine(Root, "mailboxes", mailbox, folderPath);
        }

        /// <summary>Puts an item into a folder: attachments first, message.txt last.</summary>
        public string AddMail(string folder, string subject, string body, params KeyValuePair<string, byte[]>[] attachments)
        {
            // Each item is its own folder, named by a fresh GUID with an ".item" suffix.
            string item = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".item");
            Directory.CreateDirectory(item);
            // Attachments are written first, so that once message.txt exists every attachment file
            // is already in place. A repeated key overwrites the earlier bytes.
            foreach (var attachment in attachments)
            {
                File.WriteAllBytes(Path.Combine(item, attachment.Key), attachment.Value);
            }
            // Header lines, a blank line, then the body, all with \n line ends. The Message-Id is
            // new on each call, and Date uses the "R" (RFC 1123) pattern.
            File.WriteAllText(Path.Combine(item, "message.txt"),
                "Subject: " + subject + "\nFrom: Sender <sender@corp.test>\nTo: alice@corp.test\nMessage-Id: <" + Guid.NewGuid().ToString("N") + "@corp.test>\nDate: " + DateTime.Now.ToString("R") + "\n\n" + body + "\n");
            return item;
        }

        public void Dispose()
        {
            // The variable is cleared before deleting, so a failed delete never leaves later tests
            // pointing at this store. A file still held open makes Delete throw IOException, which
            // leaves the folder behind instead of failing the test.
            Environment.SetEnvironmentVariable("EXCHANGE_STORE", null);
            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>A profile over this store, with the patterns the tests look for.</summary>
        public static Profile MakeProfile(string component = "Exchange OnPremise", string mode = "All", params string[] fileTypes)
        {
            // The name is "P" plus 8 hex digits, so each profile gets its own cache folder and its
            // own log file, since both paths are built from profile.Name.
            Profile profile = new Profile { Name = "P" + Guid.NewGuid().ToString("N").Substring(0, 8), ProfileID = 7, ProfileChecksum = 1234 };
            profile.Dataset.Username = Admin;
            // Holds the encrypted form, which is what Profile.Load reads from XML in ProfileTests.
            profile.Dataset.Password = SysazoEncryption.EncryptString(Password);
            profile.Dataset.Component = component;
            profile.Dataset.TenantRegion = "localhost";
            profile.Dataset.Sharefolders.Add(new Sharefolder { Server = "localhost", MailboxName = "All", FolderPath = "", SiteCollectionSelected = 1 });
            profile.AgentInfo.Server = "agent01";
            profile.FileMask.Mode = mode;
            profile.FileMask.Masks.FileTypes.AddRange(fileTypes);
            // Matches four hyphenated groups of four digits starting with 4, such as
            // 4111-1111-1111-1111. The SSN pattern below matches 3-2-4 digit groups such as
            // 123-45-6789, and both patterns need word boundaries at their ends.
            profile.Patterns.Add(new Pattern { Name = "CreditCard", Expression = @"\b4\d{3}-\d{4}-\d{4}-\d{4}\b" });
            profile.Patterns.Add(new Pattern { Name = "SSN", Expression = @"\b\d{3}-\d{2}-\d{4}\b" });
            return profile;
        }

        public static string ProgramFolder
        {
            // The folder of the assembly that holds DDCExchangeOTF. The Logs and DDCModule folders
            // under it are shared by every test.
            get { return Path.GetDirectoryName(typeof(DDCExchangeOTF).Assembly.Location); }
        }

        public static string CacheFolder(Profile profile)
        {
            // For profile "P1a2b3c4d" this gives ProgramFolder\DDCModule\ExchCache\P1a2b3c4d.
            return Path.Combine(ProgramFolder, "DDCModule", "ExchCache", profile.Name);
        }

        /// <summary>Waits until the condition holds, or fails the test after the time given.</summary>
        public static void WaitFor(Func<bool> condition, int seconds, string what)
        {
            // Checks the condition before each 250 ms sleep and asserts only while it is still
            // false. A condition that turns true during the last sleep therefore still passes, and
            // 60 seconds allows about 240 checks.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out waiting for " + what);
                Thread.Sleep(250);
            }
        }
    }

    /// <summary>Runs StartExchangeOTF on its own thread, as the start does, until the test stops it.</summary>
    public sealed class RunningOTF : IDisposable
    {
        public readonly DDCExchangeOTF OTF = new DDCExchangeOTF();
        public readonly Profile Profile;
        /// <summary>
        /// Written by the background thread with StartExchangeOTF's return value, so it only means
        /// something once that call has returned.
        /// </summary>
        public bool Started;
        private readonly Thread m_thread;

        public RunningOTF(Profile profile)
        {
            Profile = profile;
            // StartExchangeOTF blocks until StopExchangeOTF is called, which is why it runs on its
            // own thread.
            m_thread = new Thread(() => Started = OTF.StartExchangeOTF(profile));
            m_thread.Start();
            // If the log line does not appear within 60 seconds, WaitFor fails the test from
            // inside this constructor.
            string log = Path.Combine(ExchangeTestStore.ProgramFolder, "Logs", "DDC_Exch_OTF_" + profile.Name + ".log");
            ExchangeTestStore.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("Connected to subscription(s)"), 60, "the subscriptions");
        }

        public string[] Records()
        {
            string success = Path.Combine(ExchangeTestStore.CacheFolder(Profile), "Success");
            // Reads each .exch file whole, in the order Directory.GetFiles returns them. Before
            // the Success folder exists it gives an empty array.
            return Directory.Exists(success) ? Directory.GetFiles(success, "*.exch").Select(File.ReadAllText).ToArray() : new string[0];
        }

        /// <summary>Stops the back end and waits for StartExchangeOTF to return.</summary>
        public void Dispose()
        {
            // Stops first so the thread can end, then waits at most 60 seconds. Join's result is
            // not checked.
            OTF.StopExchangeOTF();
            m_thread.Join(TimeSpan.FromSeconds(60));
        }
    }
}
