using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Runtime.CompilerServices;
using XMLManager;

[assembly: InternalsVisibleTo("LansaZo.Tests")]

namespace DataAccessLayer
{
    /// <summary>
    /// Background worker that stores a profile's findings records in the database of dbinfo.dat.
    /// The records are the lines of the *.exch files in
    /// &lt;program folder&gt;\DDCModule\ExchCache\&lt;profile name&gt;\Success, one line per item:
    /// &lt;ps&gt;&lt;mp&gt;folder&lt;/mp&gt;&lt;lmdt&gt;reported&lt;/lmdt&gt;&lt;lat&gt;received&lt;/lat&gt;&lt;srv&gt;server&lt;/srv&gt;&lt;pr&gt;profile id&lt;/pr&gt;
    /// &lt;sub&gt;subject&lt;/sub&gt;&lt;mbn&gt;mailbox&lt;/mbn&gt;&lt;guid&gt;id&lt;/guid&gt;&lt;p&gt;&lt;n&gt;pattern&lt;/n&gt;&lt;v&gt;match&lt;/v&gt;&lt;/p&gt;...&lt;/ps&gt;.
    /// Each finding becomes one row of ExchangeFindings (Schema.sql); a file is removed once all
    /// its rows are stored. When the database cannot be reached the files stay and the error is
    /// logged. The worker polls every few seconds and ends when the profile's
    /// SQLInstanceRunning.txt is gone (StopExchangeOTF removes it).
    /// </summary>
    public class SQLInsertion
    {
        private const int PollMilliseconds = 5000;

        private const string InsertSql = "INSERT INTO ExchangeFindings (Component, ProfileID, ProfileName, MailboxName, FolderPath, Subject, ItemGuid, Server, ReportedTime, ReceivedTime, PatternName, MatchedValue) " +
            "VALUES (@Component, @ProfileID, @ProfileName, @MailboxName, @FolderPath, @Subject, @ItemGuid, @Server, @ReportedTime, @ReceivedTime, @PatternName, @MatchedValue)";

        private static readonly Dictionary<string, string> HeaderColumns = new Dictionary<string, string>
        {
            { "MailboxName", "mbn" }, { "FolderPath", "mp" }, { "Subject", "sub" }, { "ItemGuid", "guid" },
            { "Server", "srv" }, { "ReportedTime", "lmdt" }, { "ReceivedTime", "lat" }
        };

        private static readonly Regex FindingRegex = new Regex("<p><n>(.*?)</n><v>(.*?)</v></p>");

        private readonly string m_strComponent;
        private readonly Profile m_Profile;
        private readonly string m_strProgramFolder;
        private readonly string m_strCacheFolder;

        public SQLInsertion(string component, Profile profile)
            : this(component, profile, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), true)
        {
        }

        /// <summary>programFolder holds dbinfo.dat, DDCModule\ExchCache and Logs. startWorker false
        /// leaves the polling to the caller (StoreFindings).</summary>
        public SQLInsertion(string component, Profile profile, string programFolder, bool startWorker)
        {
            m_strComponent = component;
            m_Profile = profile;
            m_strProgramFolder = programFolder;
            m_strCacheFolder = Path.Combine(Path.Combine(Path.Combine(programFolder, "DDCModule"), "ExchCache"), profile.Name);

            if (startWorker)
            {
                Thread worker = new Thread(Run);
                worker.IsBackground = true;
                worker.Name = "SQLInsertion " + profile.Name;
                worker.Start();
            }
        }

        /// <summary>Seconds to wait for the database server on each pass.</summary>
        public int ConnectTimeoutSeconds { get; set; } = 120;

        /// <summary>
        /// One pass: stores the records of every *.exch file of the Success folder and removes the
        /// file. Returns the number of files stored; files that could not be stored stay and the
        /// reason is logged.
        /// </summary>
        public int StoreFindings()
        {
            string successFolder = Path.Combine(m_strCacheFolder, "Success");
            if (!Directory.Exists(successFolder))
            {
                return 0;
            }
            string[] files = Directory.GetFiles(successFolder, "*.exch");
            if (files.Length == 0)
            {
                return 0;
            }

            int stored = 0;
            try
            {
                DatabaseInfo dbInfo = DatabaseInfo.Read(Path.Combine(m_strProgramFolder, "dbinfo.dat"));
                if (dbInfo == null)
                {
                    WriteLog("dbinfo.dat has too few lines; findings stay in " + successFolder);
                    return 0;
                }

                using (SqlConnection connection = new SqlConnection(dbInfo.GetConnectionString(ConnectTimeoutSeconds)))
                {
                    connection.Open();
                    foreach (string file in files)
                    {
                        if (StoreFile(connection, file))
                        {
                            stored++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog("Findings could not be stored, they stay in " + successFolder + " : " + ex.Message);
            }
            return stored;
        }

        private void Run()
        {
            string runningFile = Path.Combine(m_strCacheFolder, "SQLInstanceRunning.txt");
            // The caller creates the running file right after starting the worker, so it is
            // checked only after the first wait.
            while (true)
            {
                Thread.Sleep(PollMilliseconds);
                StoreFindings();
                if (!File.Exists(runningFile))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Stores the records of one file in one transaction, then empties and removes it. The file
        /// is held exclusively meanwhile; a file still being written is left for the next pass.
        /// </summary>
        private bool StoreFile(SqlConnection connection, string file)
        {
            FileStream stream;
            try
            {
                stream = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                return false;
            }

            using (stream)
            {
                string content = new StreamReader(stream, Encoding.UTF8, true).ReadToEnd();
                using (SqlTransaction transaction = connection.BeginTransaction())
                {
                    foreach (string line in content.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        InsertRecord(connection, transaction, line, file);
                    }
                    transaction.Commit();
                }
                stream.SetLength(0);
            }

            // A writer that appended between closing and this check keeps the file for the next pass.
            if (new FileInfo(file).Length == 0)
            {
                File.Delete(file);
            }
            return true;
        }

        private void InsertRecord(SqlConnection connection, SqlTransaction transaction, string line, string file)
        {
            List<Dictionary<string, object>> rows = ReadRecord(line);
            if (rows.Count == 0)
            {
                WriteLog("Skipped a line without findings in " + file + " : " + line);
            }

            foreach (Dictionary<string, object> row in rows)
            {
                using (SqlCommand command = new SqlCommand(InsertSql, connection, transaction))
                {
                    command.Parameters.Add("@Component", SqlDbType.NVarChar, 50).Value = m_strComponent ?? string.Empty;
                    command.Parameters.Add("@ProfileID", SqlDbType.Int).Value = m_Profile.ProfileID;
                    command.Parameters.Add("@ProfileName", SqlDbType.NVarChar, 256).Value = m_Profile.Name;
                    foreach (KeyValuePair<string, object> column in row)
                    {
                        command.Parameters.Add("@" + column.Key, SqlDbType.NVarChar, -1).Value = column.Value;
                    }
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// The rows of one record line: one per finding, column name to value (DBNull for a header
        /// field the line lacks). No rows for a line that is not a record or has no findings.
        /// </summary>
        internal static List<Dictionary<string, object>> ReadRecord(string line)
        {
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            if (!line.StartsWith("<ps>", StringComparison.Ordinal))
            {
                return rows;
            }

            foreach (Match finding in FindingRegex.Matches(line))
            {
                Dictionary<string, object> row = new Dictionary<string, object>();
                foreach (KeyValuePair<string, string> column in HeaderColumns)
                {
                    Match field = Regex.Match(line, "<" + column.Value + ">(.*?)</" + column.Value + ">");
                    row[column.Key] = field.Success ? (object)field.Groups[1].Value : DBNull.Value;
                }
                row["PatternName"] = WebUtility.HtmlDecode(finding.Groups[1].Value);
                row["MatchedValue"] = WebUtility.HtmlDecode(finding.Groups[2].Value);
                rows.Add(row);
            }
            return rows;
        }

        private void WriteLog(string message)
        {
            try
            {
                string logFolder = Path.Combine(m_strProgramFolder, "Logs");
                Directory.CreateDirectory(logFolder);
                File.AppendAllText(Path.Combine(logFolder, "DDC_SQLInsertion_" + m_Profile.Name + ".log"), DateTime.Now + "      " + message + Environment.NewLine);
            }
            catch
            {
            }
        }
    }
}
