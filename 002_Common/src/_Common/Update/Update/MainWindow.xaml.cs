/*
 * Runs an update wizard for the installed application. The constructor reads the command-line
 * flags and finds the install directory from a shared config file. It then loads the local
 * repository list and, on a later dispatcher pass, asks the first page control to fetch the server
 * list and version. NextStep works out which server entries are missing locally, sends a close
 * message to matching named pipes and hands the missing entries to the second page control. After
 * a successful update it appends the hosting URL to a script file and rewrites the uninstall
 * registration. Closing the window launches Uninstall.exe to clear the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Update.Properties;
using Uninstall;

namespace Update {
    public partial class MainWindow : Window {
        private const string APPLICATION = "EnterpriseBI";
        private const string DISPLAY_NAME = "Fennotra EnterpriseBI";
        private const string ENV_VAR_KEY = "FennotraWebApi";
        private const string DEFAULT_HOST_URL = "https://apps.vendor.example";

        public string AppDir { get; set; }
        public bool AutoUpdate { get; set; }
        public string RepoUrl { get; set; }
        public string TmpDir { get; set; }
        public string[] ServerRepoList { get; set; }
        public List<string> LocalRepoList { get; set; }
        public bool IsRestarted { get; set; }

        public MainWindow() {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            InitializeComponent();
            DoEvents();
            var arguments = Environment.GetCommandLineArgs();
            // Only the first argument is checked, so "/auto" and "/restart" are mutually
            // exclusive. A restart also sets AutoUpdate, so it runs to completion without clicks.
            AutoUpdate = arguments != null && arguments.Length > 1 && arguments[1] == "/auto";
            IsRestarted = arguments != null && arguments.Length > 1 && arguments[1] == "/restart";
            if (IsRestarted) {
                AutoUpdate = true;
            }

            TmpDir = Path.Combine(Path.GetTempPath(), "~EBI~Tmp");
            LocalRepoList = new List<string>();
            string appPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Fennotra Software\Applications.cfg");
            if (File.Exists(appPath)) {
                foreach (string line in File.ReadAllLines(appPath)) {
                    // The split happens at the first '=' only, so a value may itself contain '='.
                    // For example, "EnterpriseBI = D:\Apps" gives AppDir "D:\Apps". If there is no
                    // file or no matching key, AppDir stays null and LocalRepoList stays empty.
                    string[] contents = line.Split(new char[] { '=' }, 2);
                    if (contents.Count() > 1 && contents[0].Trim() == APPLICATION) {
                        AppDir = contents[1].Trim();
                        break;
                    }
                }
            }

            if (!string.IsNullOrEmpty(AppDir)) {
                string repoFile = AppDir + @"\_repository.list";
                if (File.Exists(repoFile)) {
                    foreach (string line in File.ReadAllLines(repoFile)) {
                        // Entries are trimmed so that the exact Contains match in NextStep is not
                        // broken by trailing whitespace.
                        LocalRepoList.Add(line.Trim());
                    }
                }
            }
            // The server work is queued at Background priority so the window can render first,
            // since the calls run on the UI thread. btnNext is enabled only when SetServerVersion
            // reports an update.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => {
                UpdtControl1 control = (UpdtControl1)MainGrid.Children.Cast<UIElement>().First(elem => elem is UpdtControl1);
                control.Init(this);
                DoEvents();
                ServerRepoList = control.GetServerRepoList();
                var updateFound = control.SetServerVersion();
                btnNext.IsEnabled = updateFound;

                DoEvents();
                if (AutoUpdate) {
                    if (updateFound) {
                        // These steps are queued rather than called directly, so the current pass
                        // finishes first. In auto mode with no update, the window closes, which
                        // still triggers Window_Closing.
                        Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => NextStep()));
                    } else {
                        Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => Close()));
                    }
                }
            }));
        }

        private void btnClose_Click(object sender, RoutedEventArgs e) {
            Close();
        }

        public void DoEvents() {
            // The synchronous Invoke of an empty delegate at Background priority returns only
            // after higher-priority pending work, such as rendering, has been processed.
            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate { }));
        }

        private void btnNext_Click(object sender, RoutedEventArgs e) {
            NextStep();
        }

        private void NextStep() {
            Label lblHeader = (Label)MainGrid.FindName("lblHeader");
            updtControl1.Visibility = Visibility.Hidden;
            updtControl2.Visibility = Visibility.Visible;
            lblHeader.Content = "Updating Fennotra EnterpriseBI";
            btnNext.IsEnabled = false;
            List<string> updateList = new List<string>();
            // Missing entries are collected, and "Version:" lines are skipped as metadata. For
            // example, server [Version:2, a.zip, b.zip] with local [a.zip] gives [b.zip].
            foreach (var repo in ServerRepoList) {
                if (!LocalRepoList.Contains(repo) && !repo.StartsWith("Version:")) {
                    updateList.Add(repo);
                }
            }
            bool success = true;
            // RepoUrl is not assigned in this class. If it is empty or nothing is missing, no
            // pipes are contacted and success stays true, so the completion steps still run.
            if (!string.IsNullOrEmpty(RepoUrl) && updateList.Any()) {
                string prefix = @"//./pipe/";
                // Enumerating the pipe namespace lists named pipes, and the pattern selects those
                // named with the browser prefix and APPLICATION.
                foreach (string pipeFullName in Directory.GetFiles(prefix, string.Format("FennotraBrowser_{0}_*", APPLICATION))) {
                    try {
                        string pipeName = pipeFullName.Substring(prefix.Length);
                        using (var client = new NamedPipeClientStream(@".", pipeName, PipeDirection.Out)) {
                            using (StreamWriter writer = new StreamWriter(client)) {
                                // Each connection waits at most 1024 ms. Failures are swallowed
                                // per pipe, so one unresponsive pipe does not stop the others or
                                // the update.
                                client.Connect(1024);
                                writer.AutoFlush = true;
                                var sb = new StringBuilder();
                                // Every character of the message is followed by a NUL character.
                                foreach (var ch in "close,update") {
                                    sb.Append(ch).Append((char)0);
                                }
                                writer.Write(sb.ToString());
                            }
                        }
                    }
                    catch (Exception) { }
                }

                success = updtControl2.PerformUpdate(this, AppDir, updateList);
            }
            updtControl2.Visibility = Visibility.Hidden;
            updtControl1.Visibility = Visibility.Visible;
            lblHeader.Content = "Completing Updates";
            if (success) {
                // These sleeps block the UI thread for six seconds in total.
                Thread.Sleep(3000);
                UpdateVersionFileWithHostingServerUrl();
                Thread.Sleep(3000);
                updtControl1.lblText1.Content = "Click Finish to exit the Fennotra EnterpriseBI Wizard.";
                updtControl1.lblText2.Content = "";
                updtControl1.lblText3.Content = "";
                string verKey = "Version:";

                // The version comes from the first line starting with "Version:" in the local
                // list. For example, "Version:3.2" yields "3.2".
                string version = File.ReadAllLines(AppDir + @"\_repository.list").FirstOrDefault(line => line.StartsWith(verKey)).Trim().Substring(verKey.Length);
                UpdateUninstall ui = new UpdateUninstall(DISPLAY_NAME, AppDir);
                // Existing uninstall entries are removed before the new version is recorded.
                ui.DeleteAllUninstalls();
                ui.UpdateVersion(version);
            }
            else {
                updtControl1.lblText1.Content = "Click Finish to exit the Fennotra EnterpriseBI Wizard.";
                updtControl1.lblText2.Content = "Update was not successful.";
                updtControl1.lblText3.Content = " Please see log in installation folder and/or try update again.";
            }

            Button btnClose = (Button)MainGrid.FindName("btnClose");
            btnClose.Content = "Finish";
            btnNext.Visibility = Visibility.Hidden;
            if (AutoUpdate) {
                // In auto mode the wizard closes itself once the finish screen is set.
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => Close()));
            }
        }

        private void UpdateVersionFileWithHostingServerUrl() {
            string hostAddr = Environment.GetEnvironmentVariable(ENV_VAR_KEY, EnvironmentVariableTarget.Machine);
            if (String.IsNullOrWhiteSpace(hostAddr)) {
                hostAddr = Environment.GetEnvironmentVariable(ENV_VAR_KEY, EnvironmentVariableTarget.User);
            }
            if (String.IsNullOrWhiteSpace(hostAddr)) {
                hostAddr = DEFAULT_HOST_URL;
            }
            else {
                var uri = new Uri(hostAddr);
                hostAddr = uri.GetLeftPart(UriPartial.Authority);
            }
            var versionFile = AppDir + @"\ebi-version.js";
            if (File.Exists(versionFile)) {
                // The line is appended rather than replaced, so repeated runs add further
                // declarations. In JavaScript the last var assignment wins.
                using (StreamWriter writer = File.AppendText(versionFile)) {
                    writer.WriteLine(@"var hostingServerUrl = """ + hostAddr + @""";");
                }
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            // This runs on every close, including auto-closes and the close after a failed update.
            string uninstallPath = AppDir + @"\Uninstall.exe";
            if (File.Exists(uninstallPath)) {
                string restarted = IsRestarted ? "/restart" : "";
                // For example, with TmpDir "C:\T\~EBI~Tmp" and a restart, the arguments are:
                // /clear_tmp "C:\T\~EBI~Tmp" /restart.
                string args = $"/clear_tmp \"{TmpDir}\" " + restarted;
                StartProcess(uninstallPath, args, AppDir);
            }
        }

        private void StartProcess(string cmd, string args, string workingDir) {
            var p = new Process {
                StartInfo = new ProcessStartInfo {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    FileName = cmd,
                    WorkingDirectory = workingDir,
                    Arguments = args
                }
            };
            // The process is started hidden and without the shell, and the window does not wait
            // for it to exit.
            p.Start();
        }
    }
}
