/*
 * Integration tests for the uninstaller: most start Uninstall.exe under mono in a child process,
 * one calls UpdateUninstall directly, and each then checks the files, Applications.cfg and
 * registry entries that were left behind. xUnit builds a new instance for every test, so the
 * constructor and Dispose run around each one. The constructor makes a unique temp root holding
 * the app folder and writes Applications.cfg. Dispose restores or deletes that file, removes the
 * temp root, the test uninstall entries in both hives and the FennotraBIPath environment value.
 * The assembly attribute runs tests one at a time because they share that machine-wide file and
 * those registry keys.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Uninstall.Tests
{
    // Each test writes Applications.cfg, the registry entries and the folders it needs, and puts them back.
    public class UninstallTests : IDisposable
    {
        const string DISPLAY_NAME = "Fennotra EnterpriseBI";
        const string UNINSTALL_KEY = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
        const string ENVIRONMENT_KEY = "SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Environment";
        const string OTHER_APP = "Other=/opt/Other";

        /// <summary>
        /// Machine-wide path shared with any real installation, which is why its previous contents
        /// are kept in savedCfg.
        /// </summary>
        readonly string cfgPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Fennotra Software\\Applications.cfg");
        /// <summary>
        /// Stays null when no config existed before the test, so Dispose deletes the file instead
        /// of restoring it.
        /// </summary>
        readonly string savedCfg;
        /// <summary>
        /// The Guid keeps each test's folders apart; the space in "Enterprise BI" below also
        /// exercises argument quoting in RunUninstall.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "Uninstall.Tests-" + Guid.NewGuid());
        readonly string appDir;

        public UninstallTests()
        {
            appDir = Path.Combine(root, "Enterprise BI");
            Directory.CreateDirectory(appDir);
            if (File.Exists(cfgPath))
                savedCfg = File.ReadAllText(cfgPath);
            Directory.CreateDirectory(Path.GetDirectoryName(cfgPath));
            // The OTHER_APP line lets the uninstall test check that only the EnterpriseBI line is
            // dropped.
            File.WriteAllLines(cfgPath, new[] { OTHER_APP, "EnterpriseBI=" + appDir });
        }

        public void Dispose()
        {
            if (savedCfg != null)
                File.WriteAllText(cfgPath, savedCfg);
            else
                File.Delete(cfgPath);
            Directory.Delete(root, true);
            // The false argument means entries a test never created don't throw; the DISPLAY_NAME
            // key is the one UpdateVersion creates.
            foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                foreach (var name in new[] { "EBI-Test", "Other-Test", DISPLAY_NAME })
                    hive.DeleteSubKeyTree($"{UNINSTALL_KEY}\\{name}", false);
            }
            // CreateSubKey opens the key even if it is absent, and DeleteValue with false
            // tolerates a missing value.
            using (var key = Registry.LocalMachine.CreateSubKey(ENVIRONMENT_KEY))
                key.DeleteValue("FennotraBIPath", false);
        }

        [Fact]
        public void ClearTmpMovesPackagesIntoAppFolderAndCleansUp()
        {
            var tmpDir = Path.Combine(root, "~EBI~Tmp");
            var package = Path.Combine(tmpDir, "Packages", "Web");
            Write(Path.Combine(package, "EnterpriseBI.dll"), "new");
            // Files under Packages/Web are expected to land directly in appDir, so
            // Packages/Web/Web/index.html becomes appDir/Web/index.html.
            Write(Path.Combine(package, "Web", "index.html"), "new");
            Write(Path.Combine(appDir, "EnterpriseBI.dll"), "old");
            Write(Path.Combine(appDir, "Web", "old.html"), "old");
            Write(Path.Combine(appDir, "stale.txt"), "old");
            // Only files named in _repofiles.list are expected to survive, so stale.txt and
            // Web/old.html must be removed.
            File.WriteAllLines(Path.Combine(appDir, "_repofiles.list"), new[] { "EnterpriseBI.dll", Path.Combine("Web", "index.html") });
            var todayLog = Path.Combine(appDir, "Logs", DateTime.Now.ToString("yyyyMMdd") + ".log");
            // Dated one month and one day back; the asserts expect it deleted while today's log is
            // kept.
            var oldLog = Path.Combine(appDir, "Logs", DateTime.Now.AddMonths(-1).AddDays(-1).ToString("yyyyMMdd") + ".log");
            Write(todayLog, "today");
            Write(oldLog, "old");

            RunUninstall("/clear_tmp", tmpDir);

            Assert.Equal("new", File.ReadAllText(Path.Combine(appDir, "EnterpriseBI.dll")));
            Assert.True(File.Exists(Path.Combine(appDir, "Web", "index.html")));
            Assert.False(File.Exists(Path.Combine(appDir, "Web", "old.html")));
            Assert.False(Directory.Exists(tmpDir));
            Assert.False(File.Exists(Path.Combine(appDir, "stale.txt")));
            Assert.True(File.Exists(todayLog));
            Assert.False(File.Exists(oldLog));
        }

        [Fact]
        public void ClearTmpKeepsTmpDirWhenAPackageFolderCannotBeMoved()
        {
            var tmpDir = Path.Combine(root, "~EBI~Tmp");
            var newFile = Path.Combine(tmpDir, "Packages", "Web", "Web", "index.html");
            Write(newFile, "new");
            // A file sits where the package needs a Web folder, so the move fails and the temp
            // folder must keep the new file.
            Write(Path.Combine(appDir, "Web"), "a file where the package's folder goes");

            RunUninstall("/clear_tmp", tmpDir);

            Assert.True(File.Exists(newFile));
        }

        [Fact]
        public void UninstallRemovesAppFolderEntriesAndConfiguration()
        {
            Write(Path.Combine(appDir, "EnterpriseBI.dll"), "app");
            Write(Path.Combine(appDir, "Web", "index.html"), "app");
            Write(Path.Combine(appDir, "Uninstall.exe"), "app");
            // Entries are matched by DisplayName rather than key name: EBI-Test goes from both
            // hives while Other-Test stays.
            SetDisplayName(Registry.LocalMachine, "EBI-Test", DISPLAY_NAME);
            SetDisplayName(Registry.CurrentUser, "EBI-Test", DISPLAY_NAME);
            SetDisplayName(Registry.LocalMachine, "Other-Test", "Other");
            using (var key = Registry.LocalMachine.CreateSubKey(ENVIRONMENT_KEY))
                key.SetValue("FennotraBIPath", appDir);
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));

            RunUninstall();

            // Right after the process exits, only Uninstall.exe is left in the app folder.
            Assert.Equal(new[] { Path.Combine(appDir, "Uninstall.exe") }, Directory.GetFileSystemEntries(appDir));
            Assert.Equal(new[] { OTHER_APP }, File.ReadAllLines(cfgPath));
            Assert.False(HasEntry(Registry.LocalMachine, "EBI-Test"));
            Assert.False(HasEntry(Registry.CurrentUser, "EBI-Test"));
            Assert.True(HasEntry(Registry.LocalMachine, "Other-Test"));
            using (var key = Registry.LocalMachine.OpenSubKey(ENVIRONMENT_KEY))
                Assert.Null(key.GetValue("FennotraBIPath"));
            // Waits up to about ten seconds (100 polls of 100 ms) for Uninstall.exe to disappear
            // after the process has ended.
            for (var i = 0; i < 100 && File.Exists(Path.Combine(appDir, "Uninstall.exe")); i++)
                Thread.Sleep(100);
            Assert.Empty(Directory.GetFileSystemEntries(appDir));
        }

        [Fact]
        public void UpdateVersionRecordsTheVersionOfTheUpdate()
        {
            // The per-user entry is expected to be replaced by a machine-wide key named after
            // DISPLAY_NAME.
            SetDisplayName(Registry.CurrentUser, "EBI-Test", DISPLAY_NAME);
            var updateUninstall = new UpdateUninstall(DISPLAY_NAME, appDir);

            updateUninstall.UpdateVersion("1.2.3");
            using (var key = Registry.LocalMachine.OpenSubKey($"{UNINSTALL_KEY}\\{DISPLAY_NAME}"))
            {
                Assert.Equal("1.2.3", key.GetValue("DisplayVersion"));
                Assert.Equal(appDir, key.GetValue("InstallLocation"));
                Assert.Equal(appDir + "\\Uninstall.exe", key.GetValue("UninstallString"));
            }
            Assert.False(HasEntry(Registry.CurrentUser, "EBI-Test"));

            // A second call must overwrite DisplayVersion in the same key.
            updateUninstall.UpdateVersion("1.2.4");
            using (var key = Registry.LocalMachine.OpenSubKey($"{UNINSTALL_KEY}\\{DISPLAY_NAME}"))
                Assert.Equal("1.2.4", key.GetValue("DisplayVersion"));
        }

        static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        static void SetDisplayName(RegistryKey hive, string entry, string displayName)
        {
            using (var key = hive.CreateSubKey($"{UNINSTALL_KEY}\\{entry}"))
                key.SetValue("DisplayName", displayName);
        }

        static bool HasEntry(RegistryKey hive, string entry)
        {
            // OpenSubKey returns null for a missing key, and using accepts null, so absence yields
            // false.
            using (var key = hive.OpenSubKey($"{UNINSTALL_KEY}\\{entry}"))
                return key != null;
        }

        // Starts Uninstall.exe with mono as a user does, with the stand-ins of stubs/ (see README.md).
        static void RunUninstall(params string[] args)
        {
            // The stubs folder comes from the test assembly's "Stubs" metadata; First throws if
            // that attribute is missing.
            var stubs = typeof(UninstallTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "Stubs").Value;
            var exe = typeof(UpdateUninstall).Assembly.Location;
            // Each argument is wrapped in quotes so paths with spaces stay whole, giving mono
            // "…/Uninstall.exe" "/clear_tmp" "…/~EBI~Tmp". UseShellExecute must be false for the
            // environment variables below to apply.
            var start = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => $"\"{a}\""))) { UseShellExecute = false };
            // LD_PRELOAD makes the dynamic loader load this library into the mono process.
            start.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(stubs, "libkernel32.so");
            // Putting stubs first on PATH makes programs there win over same-named ones elsewhere.
            start.EnvironmentVariables["PATH"] = stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            using (var process = Process.Start(start))
            {
                process.WaitForExit();
                // Any nonzero exit code fails the test.
                Assert.Equal(0, process.ExitCode);
            }
        }
    }
}
