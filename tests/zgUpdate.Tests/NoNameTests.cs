/*
 * Checks the public helpers of NoName: keyed encryption, string hashing, file encoding detection,
 * bracketed IDs, and the program's own name and folder.
 */
namespace Jalmevik.Tests {
    using System.IO;
    using System.Text;
    using Xunit;

    public class NoNameTests {
        [Fact]
        public void PublicHelpers() {
            string text = "自动更新 zgUpdate";
            string secret = NoName.SetEncrypt(19960901, text);
            Assert.NotEqual(text, secret);
            // Decrypting with the same key restores the text, and BYEEncrypt answers null for key
            // 1 and for empty text.
            Assert.Equal(text, NoName.DecEncrypt(19960901, secret));
            Assert.Null(NoName.BYEEncrypt(1, text));
            Assert.Null(NoName.BYEEncrypt(19960901, ""));

            Assert.Equal("ce1473cf80c6b3fda8e3dfc006adc315", NoName.MD5EncodeString("abc"));

            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, new byte[] { 0xef, 0xbb, 0xbf, 0x61 });
            // A leading EF BB BF byte order mark gives UTF8, and FF FE gives Unicode, which is
            // little-endian UTF-16.
            Assert.Equal(Encoding.UTF8, NoName.GetType(file));
            File.WriteAllBytes(file, new byte[] { 0xff, 0xfe, 0x61, 0x00 });
            Assert.Equal(Encoding.Unicode, NoName.GetType(file));
            File.WriteAllBytes(file, new byte[] { 0xe4, 0xb8, 0xad });
            Assert.True(NoName.IsUTF8Byte(file));
            // "中文" in GBK, and a text that ends in a lead byte
            File.WriteAllBytes(file, new byte[] { 0xd6, 0xd0, 0xce, 0xc4 });
            Assert.False(NoName.IsUTF8Byte(file));
            File.WriteAllBytes(file, new byte[] { 0x61, 0xd6 });
            // With no byte order mark and bytes that are not valid UTF-8, GetType falls back to
            // Encoding.Default.
            Assert.Equal(Encoding.Default, NoName.GetType(file));
            File.Delete(file);

            // The text inside the leading brackets is the ID, and text without brackets comes back
            // whole.
            Assert.Equal("12", NoName.GetQuoteID("[12]apple"));
            Assert.Equal("apple", NoName.GetQuoteID("apple"));

            Assert.Equal("zgUpdate", NoName.ModuleFileName);
            Assert.True(File.Exists(Path.Combine(NoName.ApplicationPath, "zgUpdate.exe")));
        }
    }
}
