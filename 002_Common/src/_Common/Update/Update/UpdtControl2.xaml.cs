/*
 * Downloads each listed package into the window's temp folder, extracts it into Packages under its
 * file name without extension and advances the progress bar. Only after every package succeeds is
 * the server's list written as the app's _repository.list. Any failure appends the exception to
 * that day's log and returns false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Windows.Controls;

namespace Update {
    public partial class UpdtControl2 : UserControl {
        public UpdtControl2() {
            InitializeComponent();
        }

        public bool PerformUpdate(MainWindow window, string appDir, List<string> updateList) {
            try {
                Directory.CreateDirectory(window.TmpDir);
                progressBar.Maximum = updateList.Count;
                using (var client = new WebClient()) {
                    foreach (string package in updateList) {
                        // The 1-based index assumes the bar starts at zero.
                        lblStatus.Content = $"Updating {package} ({progressBar.Value + 1} of {updateList.Count})";
                        window.DoEvents();
                        string zipFile = Path.Combine(window.TmpDir, package);
                        client.DownloadFile(window.RepoUrl + "/" + package, zipFile);
                        // "Web.zip" extracts to TmpDir\Packages\Web; an existing file there makes
                        // extraction throw, which ends in the catch.
                        ZipFile.ExtractToDirectory(zipFile, Path.Combine(window.TmpDir, "Packages", Path.GetFileNameWithoutExtension(package)));
                        progressBar.Value++;
                        window.DoEvents();
                    }
                }
                // Written last, so a failed run leaves the previous list in place.
                File.WriteAllLines(appDir + @"\_repository.list", window.ServerRepoList);
                return true;
            }
            catch (Exception ex) {
                string logDir = appDir + @"\Logs";
                Directory.CreateDirectory(logDir);
                // One log per day named yyyyMMdd.log; the exception text includes its stack trace.
                File.AppendAllText(logDir + $@"\{DateTime.Now:yyyyMMdd}.log", $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} Update failed: {ex}{Environment.NewLine}");
                return false;
            }
        }
    }
}
