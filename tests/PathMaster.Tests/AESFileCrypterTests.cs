/*
 * Checks AESFileCrypter against the platform's AES: its output must decrypt by CBC with zero
 * padding under the same key and IV, and a 16-byte key is refused. A missing source returns -1 and
 * writes nothing, and an existing destination is kept as a single .bak copy.
 */
using System.Security.Cryptography;
using PathMaster;
using Xunit;

namespace PathMaster.Tests
{
    public class AESFileCrypterTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own temporary folder,
        /// which Dispose deletes with its contents.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("pm_aes").FullName;
        static readonly byte[] Key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
        static readonly byte[] IV = Enumerable.Range(100, 16).Select(i => (byte)i).ToArray();

        public void Dispose() => Directory.Delete(dir, true);

        [Fact]
        public void EncryptedFileDecryptsWithTheSameKey()
        {
            string src = Path.Combine(dir, "a.txt"), dst = Path.Combine(dir, "a.bin");
            byte[] plain = System.Text.Encoding.ASCII.GetBytes("G01 X10 Y20 F300 ; thirty-three bytes");
            File.WriteAllBytes(src, plain);

            Assert.Equal(0, new AESFileCrypter(Key, IV).Encrypt(src, dst));

            byte[] enc = File.ReadAllBytes(dst);
            // The text is 37 bytes: two full 16-byte blocks plus 5 bytes. Zero padding rounds it
            // up to 48 and leaves 11 zero bytes after the text, which the checks below confirm.
            Assert.Equal(48, enc.Length);
            using var aes = Aes.Create();
            aes.Key = Key;
            byte[] dec = aes.DecryptCbc(enc, IV, PaddingMode.Zeros);
            Assert.Equal(plain, dec[..plain.Length]);
            Assert.All(dec[plain.Length..], b => Assert.Equal(0, b));

            Assert.Throws<ArgumentException>(() => new AESFileCrypter(Key[..16], IV));
        }

        [Fact]
        public void MissingSourceFailsAndExistingDestinationIsBackedUp()
        {
            string src = Path.Combine(dir, "b.txt"), dst = Path.Combine(dir, "b.bin");
            var crypter = new AESFileCrypter(Key, IV);
            Assert.Equal(-1, crypter.Encrypt(src, dst));
            Assert.False(File.Exists(dst));

            File.WriteAllText(src, "new");
            File.WriteAllText(dst, "old");
            Assert.Equal(0, crypter.Encrypt(src, dst));
            string backup = Assert.Single(Directory.GetFiles(dir, "b.bin.*.bak"));
            Assert.Equal("old", File.ReadAllText(backup));
            // The 3-byte text "new" fills one padded 16-byte block.
            Assert.Equal(16, new FileInfo(dst).Length);
        }
    }
}
