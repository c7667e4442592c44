/*
 * Pins the stored form of a known password and checks that DecryptString turns it back into the
 * plaintext.
 */
using LansaZo;
using Xunit;

namespace LansaZo.Tests
{
    public class SysazoEncryptionTests
    {
        [Fact]
        public void PasswordTurnsIntoItsStoredFormAndBack()
        {
            string stored = SysazoEncryption.EncryptString("Pa55word!");

            Assert.Equal("90C4A574F5D1D19487", stored);
            Assert.Equal("Pa55word!", SysazoEncryption.DecryptString(stored));
        }
    }
}
