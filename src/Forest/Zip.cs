/*
 * Unpacks a zip archive into a folder with DotNetZip, reading entry names in the system default
 * encoding and silently overwriting files already there.
 */
namespace Jalmevik.Forest {
    using System.Text;
    using Ionic.Zip;

    public class Zip {
        public static void Decompress(string zipfile, string folder) {
            Decompress(zipfile, folder, "");
        }

        public static void Decompress(string zipfile, string folder, string password) {
            using (ZipFile zip = new ZipFile(zipfile, Encoding.Default)) {
                // A null or empty password opens the archive without one, which is how the
                // two-argument overload behaves.
                if (!string.IsNullOrEmpty(password))
                    zip.Password = password;
                zip.ExtractAll(folder, ExtractExistingFileAction.OverwriteSilently);
            }
        }
    }
}
