/*
 * Downloads a URL to a file with WebClient and reports success as a bool, so any exception, such
 * as an HTTP 404, becomes false.
 */
namespace g {
    using System.Net;

    public class n_httpobject {
        public static bool DownloadFile(string url, string filename) {
            try {
                using (WebClient client = new WebClient()) {
                    client.DownloadFile(url, filename);
                }
                return true;
            }
            catch {
                return false;
            }
        }
    }
}
