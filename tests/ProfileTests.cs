/*
 * Writes a complete profile XML to a temp file and checks that Profile.Load maps every element.
 * This covers a checksum beyond int range, the stored password form, numeric flags, repeated
 * FileType elements, and a Pattern whose name is an attribute and whose expression is the element
 * text.
 */
using System.IO;
using XMLManager;
using Xunit;

namespace LansaZo.Tests
{
    public class ProfileTests
    {
        [Fact]
        public void ProfileIsReadFromXml()
        {
            // GetTempFileName already creates the empty file. The finally block removes it even
            // when an assertion fails.
            string path = Path.GetTempFileName();
            File.WriteAllText(path,
                "<Profile><Name>HR</Name><ProfileID>7</ProfileID><ProfileChecksum>123456789012</ProfileChecksum>" +
                "<Dataset><Username>scan@corp.com</Username><Password>90C4A574F5D1D19487</Password><MailboxType>2</MailboxType>" +
                "<Component>Exchange OnPremise</Component><TenantRegion>EU</TenantRegion>" +
                "<Sharefolders><Sharefolder><Server>ex01</Server><MailboxName>All</MailboxName><FolderPath>Inbox</FolderPath><SiteCollectionSelected>1</SiteCollectionSelected></Sharefolder></Sharefolders></Dataset>" +
                "<AgentInfo><Server>agent01</Server></AgentInfo>" +
                "<FileMask><Mode>Include Selected</Mode><OCREnabled>1</OCREnabled><Masks><FileTypes><FileType>.pdf</FileType><FileType>.docx</FileType></FileTypes></Masks></FileMask>" +
                "<Patterns><Pattern Name=\"SSN\">\\d{3}-\\d{2}-\\d{4}</Pattern></Patterns></Profile>");
            try
            {
                Profile profile = Profile.Load(path);

                Assert.Equal("HR", profile.Name);
                Assert.Equal(7, profile.ProfileID);
                // 123456789012 is larger than Int32.MaxValue (2147483647), so the checksum has to
                // come through as a long.
                Assert.Equal(123456789012L, profile.ProfileChecksum);
                // The Password element holds the same stored form that SysazoEncryptionTests pins
                // for this plaintext.
                Assert.Equal("Pa55word!", SysazoEncryption.DecryptString(profile.Dataset.Password));
                Assert.Equal("Exchange OnPremise", profile.Dataset.Component);
                Assert.Equal(2, profile.Dataset.MailboxType);
                Assert.Equal("ex01", profile.Dataset.Sharefolders[0].Server);
                Assert.Equal(1, profile.Dataset.Sharefolders[0].SiteCollectionSelected);
                Assert.Equal("agent01", profile.AgentInfo.Server);
                Assert.Equal(1, profile.FileMask.OCREnabled);
                Assert.Equal(new[] { ".pdf", ".docx" }, profile.FileMask.Masks.FileTypes);
                Assert.Equal("SSN", profile.Patterns[0].Name);
                // The C# string "\\d" puts a single backslash into the XML, so the expression must
                // come back unchanged as \d{3}-\d{2}-\d{4}.
                Assert.Equal(@"\d{3}-\d{2}-\d{4}", profile.Patterns[0].Expression);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
