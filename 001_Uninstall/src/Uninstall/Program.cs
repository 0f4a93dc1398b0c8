/*
 * Acts as the application's uninstaller or, when started with "/clear_tmp <tempDir>", as a
 * post-update step that moves staged package contents into the installed folder. Both modes first
 * read the shared config file of "name=value" lines to find the install directory, `appDir`. The
 * update mode then re-grants folder permissions, deletes the temp folder, prunes files that are
 * not listed in the repository manifest, and drops old logs. The uninstall mode empties `appDir`,
 * removes the shortcuts and the environment variable, and schedules a cmd process to delete
 * Uninstall.exe itself. It then removes the registry uninstall entries and rewrites the config
 * without this application's line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Text;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Threading;

namespace Uninstall
{
    class Program
    {
        const string APPLICATION = "EnterpriseBI";
        const string JONASAPP = "Enterprise BI";
        const string DISPLAY_NAME = "Fennotra EnterpriseBI";
        const int HWND_BROADCAST = 0xffff;
        const uint WM_SETTINGCHANGE = 0x001A;

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool SendNotifyMessage(IntPtr hWnd, uint Msg, UIntPtr wParam, string lParam);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int GetShortPathName(string path, StringBuilder shortPath, int shortPathLength);

        static void Main(string[] args)
        {
            var appPaths = new Dictionary<string, string>();
            string appDir = string.Empty;

            // Every application shares this file, so the uninstall branch must write the other
            // entries back unchanged.
            var cfgPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Fennotra Software\\Applications.cfg");
            if (File.Exists(cfgPath))
            {
                foreach (var l in File.ReadAllLines(cfgPath))
                {
                    // The split is limited to two parts, so a value may itself contain '='. Lines
                    // with no '=' are skipped, and for a duplicate key the last line wins.
                    var tokens = l.Split(new[] { '=' }, 2);
                    if (tokens.Count() > 1)
                    {
                        appPaths[tokens[0].Trim()] = tokens[1].Trim();
                    }
                }

                // If the key is missing, `appDir` stays empty. The uninstall branch then skips all
                // file work but still cleans the registry.
                if (appPaths.ContainsKey(APPLICATION))
                    appDir = appPaths[APPLICATION];
            }

            var shortcutName = "Enterprise BI.lnk";
            // Any other arguments, including "/clear_tmp" with no path, fall through to the
            // uninstall branch.
            if (args != null && args.Length > 1 && args[0] == "/clear_tmp")
            {
                var tempDir = args[1];
                if (Directory.Exists(Path.Combine(tempDir, "Packages")))
                {
                    var packageFolders = Directory.GetDirectories(Path.Combine(tempDir, "Packages"));

                    // Waits 4 * 1024 = 4096 ms before touching the staged folders.
                    Thread.Sleep(4 * 1024);
                    var allMoved = true;
                    foreach (var f in packageFolders)
                    {
                        foreach (var d in Directory.GetDirectories(f))
                        {
                            try
                            {
                                // Each subfolder of each package folder replaces the folder of the
                                // same name in `appDir` as a whole, not merged into it.
                                var td = Path.Combine(appDir, Path.GetFileName(d));
                                if (Directory.Exists(td))
                                {
                                    Directory.Delete(td, true);
                                }
                                Directory.Move(d, td);
                            }
                            catch (Exception ex)
                            {
                                // Any failed move keeps the temp directory in place (see the
                                // delete below), so the staged copy is not lost.
                                allMoved = false;
                            }
                        }
                        foreach (var fn in Directory.GetFiles(f))
                        {
                            var ffn = Path.GetFileName(fn);
                            try
                            {
                                var tfn = Path.Combine(appDir, ffn);
                                if (File.Exists(tfn))
                                {
                                    File.Delete(tfn);
                                }
                                File.Move(fn, tfn);
                            }
                            catch (Exception ex)
                            {
                                allMoved = false;
                            }
                        }
                    }
                    try
                    {
                        // Rules are added for the Everyone SID and applied recursively. Because
                        // the three calls share one try block, a failure in one skips the grants
                        // after it.
                        GrantDirAccess(appDir, FileSystemRights.ReadAndExecute);
                        GrantDirAccess(Path.Combine(appDir, "Logs"), FileSystemRights.FullControl);
                        GrantFileAccess(Path.Combine(appDir, "EnterpriseBI.FennotraApp"), FileSystemRights.ReadAndExecute);
                    }
                    catch (Exception ex)
                    {

                    }
                    try
                    {
                        if (allMoved && Directory.Exists(tempDir))
                            Directory.Delete(tempDir, true);
                    }
                    catch (Exception ex)
                    {

                    }

                    try
                    {
                        var repoPath = Path.Combine(appDir, "_repofiles.list");
                        if (File.Exists(repoPath))
                        {
                            var fileList = File.ReadAllLines(repoPath).ToList();
                            // The keep list holds the manifest entries plus the updater's own
                            // files and the shortcut. Entries are paths relative to `appDir`, and
                            // List.Contains compares them case-sensitively.
                            fileList.AddRange(new[] { "7zDec.exe", "Uninstall.exe", "Update.exe", "_repository.list", shortcutName });
                            var unnecessaryFiles = new List<string>();
                            var existFiles = Directory.GetFiles(appDir, "*.*", SearchOption.AllDirectories);
                            // Skips the directory plus its separator. For example, with appDir
                            // "C:\App" (length 6) the index is 7, so "C:\App\Logs\a.log" becomes
                            // "Logs\a.log". This assumes `appDir` has no trailing separator.
                            var index = appDir.Length + 1;
                            foreach (var fname in existFiles)
                            {
                                var relative = fname.Substring(index);
                                // Everything under Logs is left for the date-based pruning below.
                                if (!relative.StartsWith("Logs" + Path.DirectorySeparatorChar) && !fileList.Contains(relative))
                                {
                                    unnecessaryFiles.Add(fname);
                                }
                            }

                            foreach (var fname in unnecessaryFiles)
                            {
                                try
                                {
                                    // `fname` is already absolute, so Path.Combine returns it
                                    // unchanged.
                                    File.Delete(Path.Combine(appDir, fname));
                                }
                                catch (Exception ex)
                                {

                                }
                            }
                        }

                        // Runs even when `_repofiles.list` is absent. If Logs is missing, GetFiles
                        // throws, and the outer catch ends the cleanup quietly.
                        var logsDir = Path.Combine(appDir, "Logs");
                        var logs = Directory.GetFiles(logsDir, "*.log");
                        var lastMonth = DateTime.Now.AddMonths(-1).ToString("yyyyMMdd");
                        // The cutoff is "<Logs>\<yyyyMMdd one month ago>.". A log whose name
                        // starts with an earlier yyyyMMdd stamp sorts below this string and is
                        // deleted. Logs from the cutoff day onward sort above it and are kept.
                        var oldlogs = Path.Combine(logsDir, $"{lastMonth}.");
                        foreach (var l in logs)
                        {
                            // CompareTo is culture-sensitive string ordering, not a date
                            // comparison. It works only because both sides share the same
                            // directory prefix and use fixed-width digits.
                            if (oldlogs.CompareTo(l) > 0)
                            {
                                try
                                {
                                    File.Delete(l);
                                }
                                catch (Exception ex)
                                {

                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {

                    }
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(appDir) && Directory.Exists(appDir))
                {
                    // Each subdirectory is deleted on its own, so one locked folder does not stop
                    // the rest.
                    foreach (var d in Directory.GetDirectories(appDir))
                    {
                        try { Directory.Delete(d, true); } catch (Exception ex) { }
                    }

                    foreach (var f in Directory.GetFiles(appDir))
                    {
                        try
                        {
                            // The running uninstaller cannot delete its own image, so it is kept
                            // here and removed later by the cmd process.
                            if (!f.EndsWith(Path.DirectorySeparatorChar + "Uninstall.exe"))
                                File.Delete(f);
                        }
                        catch { }
                    }

                    try { File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "Fennotra Software", shortcutName)); } catch { }
                    try { File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), shortcutName)); } catch { }

                    // Opening this machine-wide key for writing needs administrator rights. If the
                    // open returns null, the variable and the broadcast are both skipped.
                    using (var key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Environment", true))
                    {
                        try
                        {
                            if (key != null)
                            {
                                // DeleteValue throws when the value is absent, which also skips
                                // the broadcast.
                                key.DeleteValue("FennotraBIPath");
                                // WM_SETTINGCHANGE with "Environment" tells top-level windows to
                                // reload environment variables, so the removed variable drops out
                                // without a logoff.
                                SendNotifyMessage((IntPtr)HWND_BROADCAST, WM_SETTINGCHANGE, (UIntPtr)0, "Environment");
                            }
                        }
                        catch
                        { }
                    }

                    // Only the in-memory map changes here; the file is rewritten further down.
                    if (appPaths.ContainsKey(APPLICATION))
                    {
                        appPaths.Remove(APPLICATION);
                    }

                    var shortPath = GetShortPathName(Path.Combine(appDir, "Uninstall.exe"));
                    // "ping -n 4" gives about three seconds of delay so this process can exit
                    // before "del" runs against its executable. The path uses the short form
                    // returned by GetShortPathName.
                    var arg = $"/c \"ping 127.0.0.1 -n 4 > nul & del /s /q \"{shortPath}\"\"";
                    // The process is started without waiting and with the desktop as its working
                    // directory, which lies outside `appDir`.
                    StartProcess("cmd.exe", arg, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                }

                // Delete all previous versions of EBI from Windows.
                var uninstallHelper = new UpdateUninstall(DISPLAY_NAME, appDir);
                // Runs even when `appDir` was empty or missing. Exceptions from registry deletion
                // are not caught here.
                uninstallHelper.DeleteAllUninstalls();

                // Lines are re-serialised as "key=value" and sorted, so comments, blank lines and
                // the original order are lost. The file is written only if it already existed.
                var cfgLines = appPaths.Select(p => p.Key + "=" + p.Value).OrderBy(p => p).ToList();
                if (File.Exists(cfgPath))
                {
                    File.WriteAllLines(cfgPath, cfgLines);
                }
            }
        }

        /// <summary>
        /// Wraps the native call. When it returns 0 (failure), the original long path is returned.
        /// </summary>
        public static string GetShortPathName(string longPath)
        {
            var shortPath = new StringBuilder(longPath.Length + 1);

            if (GetShortPathName(longPath, shortPath, shortPath.Capacity) == 0)
            {
                return longPath;
            }

            return shortPath.ToString();
        }

        /// <summary>
        /// Wrapper that starts the recursive grant from a path.
        /// </summary>
        static void GrantDirAccess(string fullPath, FileSystemRights fsr)
        {
            var dInfo = new DirectoryInfo(fullPath);
            GrantDirInfoAccess(dInfo, fsr);
        }

        /// <summary>
        /// NoPropagateInherit limits inheritance to direct children. The rule is therefore also
        /// added explicitly to every subdirectory and file through recursion.
        /// </summary>
        static void GrantDirInfoAccess(DirectoryInfo dInfo, FileSystemRights fsr)
        {
            var dSecurity = dInfo.GetAccessControl();
            dSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                fsr, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
            dInfo.SetAccessControl(dSecurity);

            dInfo.GetDirectories().ToList().ForEach(d => GrantDirInfoAccess(d, fsr));
            dInfo.GetFiles().ToList().ForEach(f => GrantFileInfoAccess(f, fsr));
        }

        /// <summary>
        /// Wrapper that grants rights on a single file given its path.
        /// </summary>
        static void GrantFileAccess(string fullPath, FileSystemRights fsr)
        {
            var fInfo = new FileInfo(fullPath);
            GrantFileInfoAccess(fInfo, fsr);
        }

        /// <summary>
        /// Adds an allow rule for the Everyone SID; files take no inheritance flags.
        /// </summary>
        static void GrantFileInfoAccess(FileInfo fInfo, FileSystemRights fsr)
        {
            var dSecurity = fInfo.GetAccessControl();
            dSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), fsr, AccessControlType.Allow));
            fInfo.SetAccessControl(dSecurity);
        }

        /// <summary>
        /// Runs a hidden process and returns at once. UseShellExecute must be false for
        /// CreateNoWindow to take effect.
        /// </summary>
        static void StartProcess(string cmd, string args, string workingDir)
        {
            Process process = new Process();
            process.StartInfo.FileName = cmd;
            process.StartInfo.WorkingDirectory = workingDir;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo.Arguments = args;
            process.Start();
        }
    }
}
