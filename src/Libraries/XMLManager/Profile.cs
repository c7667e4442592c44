using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace XMLManager
{
    /// <summary>
    /// A classification profile: where to look (Dataset), which files (FileMask), which agent,
    /// and the patterns that DataDiscovery looks for. Stored as XML and read with XmlSerializer.
    /// </summary>
    public class Profile
    {
        public string Name { get; set; }
        public int ProfileID { get; set; }
        public long ProfileChecksum { get; set; }
        public Dataset Dataset { get; set; } = new Dataset();
        public AgentInfo AgentInfo { get; set; } = new AgentInfo();
        public FileMask FileMask { get; set; } = new FileMask();
        public List<Pattern> Patterns { get; set; } = new List<Pattern>();

        public static Profile Load(string path)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(Profile));
            using (FileStream stream = File.OpenRead(path))
            {
                return (Profile)serializer.Deserialize(stream);
            }
        }
    }

    public class Dataset
    {
        public string Username { get; set; }

        /// <summary>Stored in the SysazoEncryption form; callers decrypt it.</summary>
        public string Password { get; set; }

        public int MailboxType { get; set; }

        /// <summary>"Exchange Online" or "Exchange OnPremise".</summary>
        public string Component { get; set; }

        public string TenantRegion { get; set; }
        public List<Sharefolder> Sharefolders { get; set; } = new List<Sharefolder>();
    }

    public class Sharefolder
    {
        public string Server { get; set; }

        /// <summary>A mailbox address, or "All".</summary>
        public string MailboxName { get; set; }

        public string FolderPath { get; set; }
        public int SiteCollectionSelected { get; set; }
    }

    public class AgentInfo
    {
        public string Server { get; set; }
    }

    public class FileMask
    {
        /// <summary>"Include Selected", "Exclude Selected", or anything else for all files.</summary>
        public string Mode { get; set; }

        /// <summary>1 when images are read by OCR.</summary>
        public int OCREnabled { get; set; }

        public Masks Masks { get; set; } = new Masks();
    }

    public class Masks
    {
        [XmlArrayItem("FileType")]
        public List<string> FileTypes { get; set; } = new List<string>();
    }

    /// <summary>A kind of sensitive data: its name and the regular expression that finds it.</summary>
    public class Pattern
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlText]
        public string Expression { get; set; }
    }
}
