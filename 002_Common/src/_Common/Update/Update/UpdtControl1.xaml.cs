/*
 * First update page: Init stores the main window and points its repository URL at the configured
 * web API. GetServerRepoList downloads _repository.list from that URL and returns its trimmed,
 * non-empty lines, or shows the error and returns an empty array. SetServerVersion reads the
 * window's server and local lists, shows both versions and reports whether the server lists a
 * package that isn't installed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows.Controls;
using Update.Properties;

namespace Update {
    public partial class UpdtControl1 : UserControl {
        private const string VERSION_KEY = "Version:";

        private MainWindow window;

        public UpdtControl1() {
            InitializeComponent();
        }

        public void Init(MainWindow window) {
            this.window = window;
            // Must run before GetServerRepoList, which builds its URL from window.RepoUrl.
            window.RepoUrl = Settings.Default.WEB_API;
        }

        public string[] GetServerRepoList() {
            try {
                using (var client = new WebClient()) {
                    string repoList = client.DownloadString(window.RepoUrl + "/_repository.list");
                    // Trim also strips the '\r' of CRLF files: "Version:1.2\r\nWeb.zip\r\n" gives
                    // ["Version:1.2", "Web.zip"].
                    return repoList.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
                }
            }
            catch (Exception ex) {
                lblText1.Content = "The update server can't be reached.";
                lblText2.Content = ex.Message;
                lblText3.Content = "Please check the connection and try again later.";
                return new string[0];
            }
        }

        public bool SetServerVersion() {
            if (!window.ServerRepoList.Any()) {
                return false;
            }
            lblText1.Content = "Installed version: " + GetVersion(window.LocalRepoList);
            lblText2.Content = "Version on the server: " + GetVersion(window.ServerRepoList);
            // Version lines are skipped, so server {Version:2, Web.zip} against local {Version:1,
            // Web.zip} finds no update; matching is exact and case-sensitive.
            bool updateFound = window.ServerRepoList.Any(repo => !window.LocalRepoList.Contains(repo) && !repo.StartsWith(VERSION_KEY));
            lblText3.Content = updateFound ? "Click Next to update Fennotra EnterpriseBI." : "Fennotra EnterpriseBI is up to date.";
            return updateFound;
        }

        private static string GetVersion(IEnumerable<string> repoList) {
            string versionLine = repoList.FirstOrDefault(line => line.StartsWith(VERSION_KEY));
            // "Version:1.2.3" gives "1.2.3"; a space after the colon would be kept.
            return versionLine == null ? "unknown" : versionLine.Substring(VERSION_KEY.Length);
        }
    }
}
