/*
 * Holds a lock file in the temp folder for the rest of the process so that only one updater works
 * at a time.
 */
namespace g {
    using System.IO;

    public class xlocker {
        /// <summary>
        /// The field is static, so the lock outlives the instance and a second get in the same
        /// process returns false.
        /// </summary>
        private static FileStream lock_file = null;

        /// <summary>
        /// 取得更新锁, 进程结束前一直保持; 已有别的更新程序持有时返回false
        /// </summary>
        public bool get() {
            if (lock_file != null)
                return false;
            FileStream fs = null;
            try {
                // FileShare.None makes the same open in another process throw, and the catch turns
                // that into false.
                fs = new FileStream(Path.Combine(Path.GetTempPath(), "zgUpdate.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                fs.Lock(0, 1);
                lock_file = fs;
                return true;
            }
            catch {
                if (fs != null)
                    fs.Close();
                return false;
            }
        }
    }
}
