/*
 * Runs the updater for the programs listed here, in three modes chosen in Main from its arguments.
 * With no arguments, or with an executable path followed by "upgrade", GetUpdatePackage asks the
 * user, downloads that program's zip on a background thread while a splash dialog runs, kills the
 * program and extracts the zip. With other arguments, ApplicationRun kills listed processes,
 * clears leftover temporary files, checks for locked targets and extracts an existing package into
 * the program's folder. Afterwards, Main restarts either the Windows service named in the second
 * argument or the executable in the first. Any exception from ApplicationRun is caught in Main and
 * shown as a message, except in service mode.
 */
namespace Jalmevik.Space {
    using System;
    using System.IO;
    using System.Windows.Forms;
    using System.Runtime.InteropServices;
    using Jalmevik.Forest;
    using g;
    using System.ServiceProcess;
    using System.Diagnostics;
    using System.Threading;
    using System.Text.RegularExpressions;
    using System.Text;

    static class Program {
        /// <summary>
        /// Locale item identifiers passed to SetLocaleInfoA in Main.
        /// </summary>
        public const int LOCALE_SLONGDATE = 0x00000020;  //日期标记
        public const int LOCALE_SSHORTDATE = 0x0000001f;  //短日期格式
        public const int LOCALE_STIME = 0x00001003; //时间格式

        [DllImport("kernel32.dll", EntryPoint = "GetSystemDefaultLCID")]
        public static extern int GetSystemDefaultLCID();

        [DllImport("kernel32.dll", EntryPoint = "SetLocaleInfoA")]
        public static extern int SetLocaleInfo(int Locale, int LCType, string lpLCData);

        [STAThread]
        static void Main(string[] args) {
            int ii = 0;
            xlocker zg_lock = new xlocker();
            // If zg_lock.get() returns false, the program exits before looking at its arguments.
            if (!zg_lock.get())
                return;

            // "upgrade" is compared case-insensitively, and this path returns before the delay and
            // locale changes below.
            if (args != null && args.Length == 2 && args[1].ToLower() == "upgrade")
            {
                GetUpdatePackage(args[0]);
                return;
            }
          
            // Waits two seconds before any work when arguments are present.
            if (args != null && args.Length > 0) 
                Thread.Sleep(2000);

            if (args == null || args.Length == 0)
            {
                GetUpdatePackage("");
            }
            else
            {
                string ls_msg = null;
                try
                {
                    // Changes the system default locale's time format to HH:mm:ss and both date
                    // formats to yyyy-MM-dd. Any failure is ignored.
                    int nID = GetSystemDefaultLCID();
                    SetLocaleInfo(nID, LOCALE_STIME, "HH:mm:ss");
                    SetLocaleInfo(nID, LOCALE_SSHORTDATE, "yyyy-MM-dd");
                    SetLocaleInfo(nID, LOCALE_SLONGDATE, "yyyy-MM-dd");
                }
                catch { }
                Form wait_form = null;
                string serviceName = string.Empty;

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                if (args.Length == 2)
                {
                    // A second argument without a dot is taken as a service name and the service
                    // is stopped. With a dot, it is a package path, and a wait form is shown
                    // instead.
                    if (args[1].IndexOf(".") < 0) 
                    {
                        serviceName = args[1];
                        ServiceController sc = new ServiceController(serviceName);
                        try
                        {
                            sc.Stop();
                        }
                        catch { }
                    } 
                    else
                    {
                        wait_form = create_wait_form();
                    }
                }
                else
                {
                    wait_form = create_wait_form();
                }

                if (ls_msg == null)
                {
                    try
                    {
                        if (args != null && args.Length > 0)
                        {
                            // Always taken here, because the no-argument case was handled by the
                            // outer if.
                            ApplicationRun(args);
                        }
                        else
                        {
                            ApplicationAutoProcess();
                        }
                    }
                    catch (Exception ex)
                    {
                        ls_msg = ex.Message;
                    }
                }

                // In service mode no wait form exists, so it is closed only in the other modes.
                if (serviceName == string.Empty && wait_form != null)
                    wait_form.Close();

                if (ls_msg == null)
                {
                    if (serviceName != string.Empty && serviceName.IndexOf(".") < 0)
                    {
                        ServiceController sc = new ServiceController(serviceName);
                        // Start is called three times, 300 ms apart, whatever the result. Each
                        // exception, such as the one raised when the service is already running,
                        // is swallowed.
                        while (ii < 3)
                        {
                            //一开始可能会发生服务无法启动，其实是停止的太快，启动相当于没有执行
                            try
                            {
                                sc.Start();
                            }
                            catch { }
                            ii ++;
                            Thread.Sleep(300);
                        }
                    }
                    else
                    {
                        // When no service was named, the updated executable from the first
                        // argument is launched.
                        Process.Start(args[0]);
                    }
                }
                else
                {
                    // Failures are reported only when no service was named, so a service update
                    // fails without any message.
                    if (serviceName == string.Empty || serviceName.IndexOf(".") >=0) 
                        MessageBox.Show("程序自动更新失败。" + ls_msg, "自动更新", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
        }

        /// <summary>
        /// 输入的为exe全路径名则用该exe所在文件夹的appname作为安装对象名称
        /// 如果为空则取当前程序更新对象名称appname
        /// </summary>
        static void GetUpdatePackage(string appname="") 
        {
            string ApplicationPath = NoName.ApplicationPath;
            string path = string.Empty;
            string ls_appname = string.Empty;
            string ls_url = string.Empty;
            Boolean lb_return = false;
            string ls_target = string.Empty;

            // An executable path selects its own folder, and nothing happens if that folder is
            // missing. Without one, "zgUpdate" is removed from this program's folder path,
            // case-insensitively, so for example C:\Apps\Maxpos\zgUpdate\ becomes C:\Apps\Maxpos\.
            if (appname != string.Empty)
            {
                ApplicationPath = new FileInfo(appname).DirectoryName;
                if (!Directory.Exists(ApplicationPath)) return;
                path = ApplicationPath;
            }
            else
            {
                path = Regex.Replace(ApplicationPath, "zgUpdate", "", RegexOptions.IgnoreCase);
            }

            // Strips one trailing separator so the last split segment is the folder name and not
            // an empty string.
            if (path.EndsWith(Path.DirectorySeparatorChar.ToString())) 
                path = path.Substring(0, path.Length -1);

            string[] folders = path.Split(Path.DirectorySeparatorChar);

            ls_appname = folders[folders.Length -1];
            // The commas around both strings make this a whole-name match, case-insensitive, so
            // "pos" does not match "Maxpos". Any other folder name returns silently.
            if(",Maxmis,Maxvip,Maxpos,Maxsync,Shopex,SSPOS,WinPuma,zgScale,Corn,zgprint,tiger,puma,eagle,bankmis,Backup,DataMove,HeidiSQL,BackupMgr,ShopExchange,RegisterMac,".ToLower().IndexOf("," + ls_appname.ToLower() +",") <0)
                return;

            if (MessageBox.Show("是否下载并安装" + ls_appname + "?", "询问", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            ls_target = path + "\\Update\\";
            if (!Directory.Exists(ls_target))
                Directory.CreateDirectory(ls_target);

            ls_url = "http://www.jalmevik.example/zgUpdate/" + ls_appname + ".zip";
            // A stale zip from an earlier download is deleted so the download below writes a fresh
            // file.
            ls_target = path + "\\Update\\" + ls_appname + ".zip";
            if (File.Exists(ls_target))
                File.Delete(ls_target);
            
            // The background thread tries the first server and falls back to the second if the
            // first returns false or throws. Its result is left in lb_return, which is read only
            // after the splash dialog closes.
            Thread mytd = new Thread(() =>
            {
                string ls_url3 = @"http://dl.jalmevik.example:3000/downloads/UpgradeFiles/" + ls_appname + ".zip";

                try
                {
                    lb_return = n_httpobject.DownloadFile(ls_url3, ls_target);
                }
                catch
                {
                    lb_return = false;
                }

                if (!lb_return)
                {
                    lb_return = n_httpobject.DownloadFile(ls_url, ls_target);
                }
            });
            mytd.IsBackground = true;
            mytd.Start();

            w_splash window = new w_splash();
            window.sInfo = "正在下载安装文件,请稍候······";
            window.Text = "文件下载";
            // The splash window receives the download thread through its Tag.
            window.Tag = mytd;
            DialogResult li_return = window.ShowDialog();
            // Any dialog result other than OK is reported as a user cancel, and the zip is then
            // neither extracted nor deleted.
            if (li_return != DialogResult.OK)
            {
                MessageBox.Show("用户取消下载!", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                if (!lb_return)
                {
                    MessageBox.Show("文件下载失败!", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                else
                {
                    try
                    {
                        //kill ls_appname
                        string batfile = NoName.ApplicationPath + "\\kill-" + DateTime.Now.Ticks.ToString() + ".bat";
                        StringBuilder mb = new StringBuilder();
                        // The batch file force-kills the program's process and then deletes
                        // itself. It runs hidden, and the wait makes the process end before files
                        // are overwritten.
                        mb.AppendLine("taskkill /f /im " + ls_appname + ".exe /f");
                        mb.AppendLine("del " + batfile);
                        File.WriteAllText(batfile, mb.ToString());
                        Process p = new Process();
                        p.StartInfo.FileName = batfile;
                        p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        p.Start();
                        p.WaitForExit();
                    }
                    catch { }

                    // Recursively removes leftover .tmp and .PendingOverwrite files under the
                    // program folder, skipping paths of five characters or fewer.
                    if (path.Length > 5)
                    {
                        try
                        {
                            delete_files(path, "*.tmp");
                            delete_files(path, "*.PendingOverwrite");
                        }
                        catch { }
                    }

                    //Extract
                    try
                    {
                        // Extracts into the parent of the program folder, so entry paths in the
                        // zip are resolved from that parent. The finally block removes the zip
                        // whether or not extraction succeeded.
                        Zip.Decompress(ls_target, path + "\\..\\");
                        MessageBox.Show("程序下载安装成功!", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("程序安装失败:" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    finally
                    {
                        File.Delete(ls_target);
                    }
                    
                }
            }
        }

        /// <summary>
        /// Throws on a missing package or on a failed extraction that has locked-file details, and
        /// Main shows those messages. For tiger, puma, eagle and monkey, extraction failures are
        /// swallowed.
        /// </summary>
        static void ApplicationRun(string[] args) {
            string file = args[0];
            string packagefile;
            string ls_errmsg = string.Empty;
            zgFile zf = base_function.GetFileInfo(file);
            Thread.Sleep(2000);

            string package;

            // A second argument with a dot after its first character is used as the package path.
            // Otherwise the package is expected at <folder>\Update\<Name>.zip.
            if(args.Length >1)
            {
                if(args[1].IndexOf(".") >0)
                    package = args[1];
                else
                    package = zf.path + "\\Update\\" + zf.Name + ".zip";
            }
            else
            {
                package = zf.path + "\\Update\\" + zf.Name + ".zip";
            }

            // For these program names, taskkill runs three times in one cmd call, and the wait
            // makes them exit before files are replaced.
            switch (zf.Name.ToLower())
            {
                case "tiger":
                case "puma":
                case "lion":
                case "snake":
                case "eagle":
                case "backup":
                case "monkey":
                case "bankmis":
                    try
                    {
                        Process.Start("cmd.exe", string.Format(@"/c ""taskkill /f /im {0}.exe & taskkill /f /im {0}.exe & taskkill /f /im {0}.exe """, zf.Name)).WaitForExit();
                    }
                    catch { }
                    break;
            }

            // Recursively deletes leftover .tmp and .PendingOverwrite files. The first failure
            // ends the whole sweep, unlike delete_files, which keeps going past each file.
            try
            {
                string[] files = Directory.GetFiles(zf.path, "*.tmp", SearchOption.AllDirectories);
                foreach (string f in files)
                {
                    File.Delete(f);
                }
                files = Directory.GetFiles(zf.path, "*.PendingOverwrite", SearchOption.AllDirectories);
                foreach (string f in files)
                {
                    File.Delete(f);
                }
            }
            catch { }

            if (!File.Exists(package)) throw new Exception("升级文件包不存在。");
            try 
            { 
                // Records the first target file that cannot be opened exclusively, or null. If the
                // zip cannot be read, the package is deleted, and if that deletion succeeds the
                // File.Move below throws and Main reports it.
                ls_errmsg = is_any_file_be_used(zf.path, package);
            }
            catch
            {
                try
                {
                    File.Delete(package);
                }
                catch { }
            }

            // Renames, for example, Update\Maxpos.zip to Update\Maxpos.tmp, first deleting any
            // stale copy, since Move throws when the target exists. A copy left behind by an
            // interrupted run lies under the program folder and is removed by the next run's .tmp
            // sweep.
            packagefile = Path.ChangeExtension(package, ".tmp");
            if (File.Exists(packagefile))
                File.Delete(packagefile);

            File.Move(package, packagefile); 
            package = packagefile;

            

            try
            {
                try
                {
                    Zip.Decompress(package, zf.path, "");
                }
                catch
                {
                    // An extraction failure is raised only when a locked file was found
                    // beforehand, and never for these four names; otherwise it is ignored.
                    if (ls_errmsg != null && zf.Name.ToLower() !="tiger" && zf.Name.ToLower() !="puma" && zf.Name.ToLower() !="eagle" && zf.Name.ToLower() != "monkey")
                        throw new Exception("请退出所有正在运行的示例软件再重新打开程序。\r\n" + ls_errmsg);
                }
            }
            finally
            {
                try
                {
                    File.Delete(package);
                }
                catch { }
            }
        }

        static void ApplicationAutoProcess() 
        {
        }

        /// <summary>
        /// 创建一个等待窗口
        /// </summary>
        private static Form create_wait_form()
        {
            // A plain modeless window with a centred message and no minimise or maximise buttons.
            Form form = new Form();
            form.Text = "自动更新";
            form.Width = 400;
            form.Height = 100;
            form.StartPosition = FormStartPosition.CenterScreen;

            form.MinimizeBox = false;
            form.MaximizeBox = false;

            Label label = new Label();
            label.Dock = DockStyle.Fill;
            label.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            label.Text = "正在更新, 请稍候...";
            form.Controls.Add(label);

            // Update paints the form right away, because the caller goes on to blocking work
            // without running a message loop.
            form.Show();
            form.Update();

            return form;
        }

        /// <summary>
        /// 'check all file used 2014/07/08
        /// </summary>
        private static string is_any_file_be_used(string path, string package) 
        {
            // Entry names are read with Encoding.Default. Each file entry's target under path is
            // checked, and the first locked one ends the scan.
            using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile(package, Encoding.Default))
            {
                foreach (Ionic.Zip.ZipEntry entry in zip.Entries)
                {
                    if (entry.IsDirectory)
                        continue;
                    string ls_used = is_file_be_used(path + "\\" + entry.FileName);
                    if (ls_used != null) return ls_used;
                }
            }
            return null;
        }

        /// <summary>
        /// 'check file is use by other app,2014-07-12
        /// </summary>
        private static string is_file_be_used(string path) 
        {
            // A missing target is not in use, since extraction will simply create it.
            if (!File.Exists(path)) return null;
            try
            {
                // Opening with FileShare.None fails while any other handle to the file is open.
                // The exception message, prefixed with the path, is returned as the reason.
                FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None);
                stream.Close();
                return null;
            }
            catch (Exception ex)
            {
                return path + ": " + ex.Message;
            }
        }

        /// <summary>
        /// 'delete file 2015-11-19
        /// </summary>
        internal static void delete_files(string path, string filter)
        {
            // Files are searched only at this level; subfolders are covered by the recursion
            // below. A failure listing this folder throws to the caller.
            string[] files = Directory.GetFiles(path, filter);
            foreach (string file in files)
            {
                try
                {
                    // Clearing the attributes first lets read-only files be deleted. A file that
                    // still cannot be removed is skipped.
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                }
                catch { }
            }
            try
            {
                // A failure to list or descend into subfolders stops the recursion at this level
                // without raising an error.
                string[] paths = Directory.GetDirectories(path);
                foreach (string s in paths)
                {
                    delete_files(s, filter);
                }
            }
            catch { }
        }
    }
}
