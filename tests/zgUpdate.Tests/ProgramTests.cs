/*
 * Runs the built zgUpdate.exe under mono against throwaway app folders and checks the files it
 * leaves behind. make_app builds a folder with a tiny compiled program and an update package. run
 * starts the updater with its own temp folder and a time limit, and answers whether it ended in
 * time.
 */
namespace Jalmevik.Tests {
    using System;
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Threading;
    using g;
    using Microsoft.CSharp;
    using Xunit;

    public class ProgramTests {
        // an app folder holding lion.exe (it leaves "started" beside itself), sub/old.tmp, readme.txt and Update/lion.zip
        static string make_app() {
            // A fresh GUID folder per call keeps the tests apart, and its parent serves as the
            // updater's temp folder in run.
            string app = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "lion");
            Directory.CreateDirectory(Path.Combine(app, "sub"));
            Directory.CreateDirectory(Path.Combine(app, "Update"));
            CompilerParameters cp = new CompilerParameters();
            cp.GenerateExecutable = true;
            cp.OutputAssembly = Path.Combine(app, "lion.exe");
            // Compiling the program from source needs no prebuilt test binary, and any compiler
            // error fails the test at the next assertion.
            CompilerResults cr = new CSharpCodeProvider().CompileAssemblyFromSource(cp,
                "class P { static void Main() { System.IO.File.WriteAllText(System.AppDomain.CurrentDomain.BaseDirectory + \"/started\", \"\"); } }");
            Assert.Empty(cr.Errors);
            File.WriteAllText(Path.Combine(app, "sub", "old.tmp"), "old");
            File.WriteAllText(Path.Combine(app, "readme.txt"), "old");
            using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile()) {
                zip.AddEntry("readme.txt", "new");
                zip.AddEntry("data/conf.ini", "[conf]");
                zip.Save(Path.Combine(app, "Update", "lion.zip"));
            }
            return app;
        }

        static bool run(string tmp, int wait, params string[] args) {
            ProcessStartInfo si = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zgUpdate.exe") + "\" \"" + string.Join("\" \"", args) + "\"");
            si.UseShellExecute = false;
            // MONO_IOMAP=all makes mono match paths case-insensitively. TMPDIR sets the child's
            // Path.GetTempPath, and so where xlocker's lock file lives.
            si.EnvironmentVariables["MONO_IOMAP"] = "all";
            si.EnvironmentVariables["TMPDIR"] = tmp;
            Process p = Process.Start(si);
            // On timeout the process is killed and run answers false, so false means the updater
            // was still waiting.
            bool ended = p.WaitForExit(wait);
            if (!ended)
                p.Kill();
            return ended;
        }

        [Theory]
        [InlineData(null)]
        [InlineData("LionSvc")]
        public void ApplyUpdatePackage(string service) {
            string app = make_app();
            string exe = Path.Combine(app, "lion.exe");
            if (service == null)
                Assert.True(run(Path.GetDirectoryName(app), 60000, exe));
            else
                Assert.True(run(Path.GetDirectoryName(app), 60000, exe, service));

            Assert.Equal("new", File.ReadAllText(Path.Combine(app, "readme.txt")));
            Assert.Equal("[conf]", File.ReadAllText(Path.Combine(app, "data", "conf.ini")));
            // sub/old.tmp, which the package does not hold, must be gone, and Update must be empty
            // afterwards.
            Assert.False(File.Exists(Path.Combine(app, "sub", "old.tmp")));
            Assert.Empty(Directory.GetFiles(Path.Combine(app, "Update")));
            string started = Path.Combine(app, "started");
            // Waits up to about ten seconds, 50 polls of 200 ms, for the relaunched program.
            for (int i = 0; i < 50 && !File.Exists(started); i++)
                Thread.Sleep(200);
            Assert.Equal(service == null, File.Exists(started));
        }

        [Fact]
        public void MissingPackageFails() {
            string app = make_app();
            File.Delete(Path.Combine(app, "Update", "lion.zip"));
            // ApplicationRun is private and static, so it is found by reflection, and Invoke wraps
            // whatever it throws in TargetInvocationException.
            MethodInfo apply = typeof(NoName).Assembly.GetType("Jalmevik.Space.Program").GetMethod("ApplicationRun", BindingFlags.NonPublic | BindingFlags.Static);
            TargetInvocationException ex = Assert.Throws<TargetInvocationException>(() => apply.Invoke(null, new object[] { new string[] { Path.Combine(app, "lion.exe") } }));
            // The expected message says the update package file does not exist.
            Assert.Equal("升级文件包不存在。", ex.InnerException.Message);
        }

        [Fact]
        public void UpgradeAsksForTheLastListedProgram() {
            string app = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "RegisterMac");
            Directory.CreateDirectory(app);
            // a listed program gets the question "是否下载并安装RegisterMac?", which waits; an unlisted one ends at once
            Assert.False(run(Path.GetDirectoryName(app), 5000, Path.Combine(app, "RegisterMac.exe"), "upgrade"));
        }

        [Fact]
        public void OneUpdaterAtATime() {
            // The test process takes the lock first, so a second get in the same process fails on
            // the static field.
            Assert.True(new xlocker().get());
            Assert.False(new xlocker().get());

            // another process is refused too and leaves the package alone
            string app = make_app();
            // Passing the real temp folder puts the child on the same lock file, so it is refused
            // and exits within the limit.
            Assert.True(run(Path.GetTempPath(), 60000, Path.Combine(app, "lion.exe")));
            Assert.True(File.Exists(Path.Combine(app, "Update", "lion.zip")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(app, "readme.txt")));
        }
    }
}
