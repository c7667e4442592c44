using System;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using LansaZo;

namespace DataAccessLayer
{
    /// <summary>Where the findings database is, as written in dbinfo.dat.</summary>
    public class DatabaseInfo
    {
        public string ServerName { get; set; }
        public bool WindowsAuthentication { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string DatabaseName { get; set; }

        /// <summary>
        /// Reads dbinfo.dat (UTF-16 lines: [1] server, [2] 0 for SQL Server authentication,
        /// [3] user, [4] password in the SysazoEncryption form, [5] database), or returns null when
        /// it has fewer than six lines.
        /// </summary>
        public static DatabaseInfo Read(string path)
        {
            string[] lines = File.ReadAllLines(path, Encoding.Unicode);
            if (lines.Length <= 5)
            {
                return null;
            }

            DatabaseInfo info = new DatabaseInfo();
            info.ServerName = lines[1];
            info.WindowsAuthentication = true;
            if (Int32.Parse(lines[2]) == 0)
            {
                info.WindowsAuthentication = false;
                info.UserName = lines[3];
                info.Password = SysazoEncryption.DecryptString(lines[4]);
            }
            info.DatabaseName = lines[5];
            return info;
        }

        /// <summary>The connection string that the back end uses (it waits 120 s to connect).</summary>
        public string GetConnectionString(int connectTimeoutSeconds)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.InitialCatalog = DatabaseName;
            builder.DataSource = ServerName;
            builder.ConnectTimeout = connectTimeoutSeconds;
            if (WindowsAuthentication)
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.UserID = UserName;
                builder.Password = Password;
            }

            string connection = builder.ConnectionString;
            if (WindowsAuthentication)
            {
                connection = connection.Replace("Integrated Security=True", "Integrated Security=SSPI");
            }
            return connection;
        }
    }
}
