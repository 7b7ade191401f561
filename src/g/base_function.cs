/*
 * Splits a file path into its folder and its file name without extension, so "dir/app.zip" gives
 * "dir" and "app".
 */
namespace g {
    using System.IO;

    public class zgFile {
        public string path;
        public string Name;
    }

    public class base_function {
        public static zgFile GetFileInfo(string file) {
            zgFile zf = new zgFile();
            zf.path = Path.GetDirectoryName(file);
            zf.Name = Path.GetFileNameWithoutExtension(file);
            return zf;
        }
    }
}
