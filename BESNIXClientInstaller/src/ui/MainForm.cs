/*
 * Collects one run's settings from the form, lists the hosts, and drives detection and
 * installation. Detect reads the fields into a GlobalInfo, adds one row per host whose Tag is its
 * HostStatusInfo, and detects each host on a pool thread, posting the result back to its row.
 * Install reads the fields again, keeps the checked rows whose OS has an install entry, loads the
 * package list, and starts one download panel per missing package. When the last download ends, or
 * at once if none was needed, StartInstalls runs one Installer per kept row. _info, _selected and
 * _downloading carry that state between these steps.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using PluginBase;
using BESNIXClientInstaller.components;
using BESNIXClientInstaller.components.config;
using BESNIXClientInstaller.components.downloader;
using BESNIXClientInstaller.components.installer;
using BESNIXClientInstaller.components.os;
using BESNIXClientInstaller.ui.controls;
using log4net;

namespace BESNIXClientInstaller.ui {
    /// <summary>
    /// The settings of one run, the hosts with their OS and agent state, and the buttons that
    /// detect them and install the agent on the checked ones.
    /// </summary>
    public class MainForm : Form
    {
        // Where versions.txt comes from; the package list of version V is V.txt there and its
        // packages are in the folder V.
        private const string NixFiles = "http://support.example/labs/downloads/nix_files";

        readonly ILog _log = LogManager.GetLogger(typeof(MainForm));

        private readonly TableLayoutPanel _fields = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2 };
        private readonly ListView _hostList = new ListView { Name = "hostList", View = View.Details, CheckBoxes = true, FullRowSelect = true, Dock = DockStyle.Fill };
        private readonly ListBox _messages = new ListBox { Name = "messages", Height = 150, Dock = DockStyle.Bottom };
        /// <summary>
        /// Holds one DownloaderPanel per package file, each named after its file, so Install can
        /// tell that a file is already being downloaded.
        /// </summary>
        private readonly FlowLayoutPanel _downloads = new FlowLayoutPanel { Name = "downloads", Height = 60, AutoScroll = true, Dock = DockStyle.Bottom };
        private readonly TextBox _hosts, _username, _password, _rootPassword, _masthead, _settings;
        private readonly CheckBox _sudo, _su, _externals, _useKeys, _reinstall;
        private readonly ComboBox _version = new ComboBox { Name = "version", DropDownStyle = ComboBoxStyle.DropDownList };

        /// <summary>
        /// Settings from the latest Detect or Install click; Install adds Agents, RelaySettings and
        /// SelectedHosts to it, and StartInstalls hands it to every Installer.
        /// </summary>
        private GlobalInfo _info;
        /// <summary>
        /// Rows Install kept, in the same order as _info.SelectedHosts; it is a field because
        /// StartInstalls may run later, from Downloaded.
        /// </summary>
        private List<ListViewItem> _selected;
        /// <summary>
        /// Downloads still running; it is set to -1 once one fails, so it can no longer count down
        /// to zero.
        /// </summary>
        private int _downloading;

        /// <summary>
        /// Adds the fields top to bottom in call order, then the buttons and the host columns;
        /// ShowHost writes to these columns by index, 1 for OS and 2 for Status.
        /// </summary>
        public MainForm()
        {
            Text = "Unix and Linux agent installer";
            Width = 800;
            Height = 750;

            _hosts = AddText("hosts", "Hosts, one per line");
            _hosts.Multiline = true;
            _hosts.Height = 60;
            _username = AddText("username", "User name");
            _password = AddText("password", "Password");
            _password.UseSystemPasswordChar = true;
            _rootPassword = AddText("rootPassword", "Root password (su)");
            _rootPassword.UseSystemPasswordChar = true;
            _sudo = AddCheck("sudo", "Use sudo");
            _su = AddCheck("su", "Use su to root");
            _externals = AddCheck("externals", "Use external tools (plink, pscp)");
            _useKeys = AddCheck("useKeys", "Use keys");
            _reinstall = AddCheck("reinstall", "Reinstall the agent");
            _masthead = AddText("masthead", "Masthead file");
            _settings = AddText("settings", "Client settings file");

            _version.Items.AddRange(GlobalInfo.Versions.ToArray());
            // Preselects the last version in the list; with an empty list this is -1, which leaves
            // nothing selected.
            _version.SelectedIndex = _version.Items.Count - 1;
            AddField("Version", _version);

            Button detect = new Button { Name = "detect", Text = "Detect" };
            detect.Click += Detect;
            Button install = new Button { Name = "install", Text = "Install" };
            install.Click += Install;
            FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true };
            buttons.Controls.AddRange(new Control[] { detect, install });
            AddField("", buttons);

            _hostList.Columns.Add("Host", 200);
            _hostList.Columns.Add("OS", 120);
            _hostList.Columns.Add("Status", 400);

            // Docked last to first, so the host list fills what the others leave.
            Controls.AddRange(new Control[] { _hostList, _downloads, _messages, _fields });
        }

        /// <summary>
        /// Each call adds two cells to the two-column table, the label and then the control, so
        /// every field takes exactly one row.
        /// </summary>
        private void AddField(string label, Control control)
        {
            _fields.Controls.Add(new Label { Text = label, AutoSize = true });
            _fields.Controls.Add(control);
        }

        private TextBox AddText(string name, string label)
        {
            TextBox box = new TextBox { Name = name, Width = 400 };
            AddField(label, box);
            return box;
        }

        /// <summary>
        /// A check box shows its own text, so its label cell stays empty and the box lines up with
        /// the other controls.
        /// </summary>
        private CheckBox AddCheck(string name, string label)
        {
            CheckBox box = new CheckBox { Name = name, Text = label, AutoSize = true };
            AddField("", box);
            return box;
        }

        /// <summary>
        /// Takes a new snapshot of the form and of InstallerConfig.Get() on each click, so Install
        /// uses any settings changed after Detect.
        /// </summary>
        private GlobalInfo ReadFields()
        {
            return new GlobalInfo
            {
                Hosts = _hosts.Text,
                Username = _username.Text,
                Password = _password.Text,
                RootPassword = _rootPassword.Text,
                DoSudo = _sudo.Checked,
                UseSu = _su.Checked,
                UseExternals = _externals.Checked,
                UseKeys = _useKeys.Checked,
                ReinstallClient = _reinstall.Checked,
                MastheadPath = _masthead.Text,
                SettingsPath = _settings.Text,
                Version = (string)_version.SelectedItem,
                InstallerConfig = InstallerConfig.Get()
            };
        }

        /// <summary>
        /// Appends the line and scrolls so the newest line is visible; like any control access,
        /// this must happen on the window's thread.
        /// </summary>
        private void Message(string msg)
        {
            _messages.Items.Add(msg);
            _messages.TopIndex = _messages.Items.Count - 1;
        }

        /// <summary>
        /// Refreshes a row from its Tag: the OS column always comes from the HostStatusInfo, while
        /// the status text is passed in, either hsi.Status after detection or the Installer's
        /// result after an install.
        /// </summary>
        private static void ShowHost(ListViewItem item, string status)
        {
            item.SubItems[1].Text = ((HostStatusInfo)item.Tag).OS;
            item.SubItems[2].Text = status;
        }

        /// <summary>
        /// Detects each host on a pool thread; its row changes when the result comes.
        /// </summary>
        private void Detect(object sender, EventArgs e)
        {
            _info = ReadFields();
            List<IDetectPlugin> plugins = GlobalInfo.DetectPlugins;
            // The selected version must be a number, for example "90" gives 90; otherwise
            // int.Parse throws.
            int version = int.Parse(_info.Version);
            bool doSudo = _info.DoSudo;
            _hostList.Items.Clear();

            // Splitting on both CR and LF and dropping empty entries treats a Windows line end as
            // one break, so "a\r\nb" gives two hosts, not a blank one between them.
            foreach (string host in _info.Hosts.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                HostStatusInfo hsi = new HostStatusInfo(host.Trim());
                ListViewItem item = new ListViewItem(new[] { hsi.Host, hsi.OS, "" }) { Tag = hsi };
                _hostList.Items.Add(item);
                OSInfo osInfo = new OSInfo(_info.Username, _info.Password, hsi, _info.UseExternals, _info.UseKeys, version, _info.InstallerConfig.DetectCmd, plugins);
                // hsi, item and osInfo are declared inside the loop, so each queued delegate works
                // on its own host and row.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    // The SSH work runs off the window's thread, so the form stays responsive
                    // while hosts answer.
                    new OS().DetermineOS(osInfo, doSudo);
                    // Rows may only change on the window's thread, so the update is posted there
                    // with BeginInvoke, which does not wait.
                    BeginInvoke((MethodInvoker)delegate { ShowHost(item, hsi.Status); });
                });
            }
        }

        /// <summary>
        /// Installs on the checked hosts whose OS has an install command, after downloading the
        /// package list and the packages that are not beside the program.
        /// </summary>
        private void Install(object sender, EventArgs e)
        {
            // Read again so this click uses the form's current values, not the ones from Detect.
            _info = ReadFields();
            _selected = new List<ListViewItem>();
            _info.SelectedHosts = new List<HostStatusInfo>();
            foreach (ListViewItem item in _hostList.CheckedItems)
            {
                HostStatusInfo hsi = (HostStatusInfo)item.Tag;
                // Rows whose OS has no entry in Installs are left out without any message.
                if (_info.InstallerConfig.Installs.Contains(hsi.OS))
                {
                    _selected.Add(item);
                    _info.SelectedHosts.Add(hsi);
                }
            }

            try
            {
                if (_info.SettingsPath.Length != 0)
                {
                    _info.RelaySettings = ReadPairs(_info.SettingsPath);
                }
                // The package list is looked up in the current directory and named after the
                // version, so "90" looks for 90.txt.
                string list = _info.Version + ".txt";
                if (!File.Exists(list))
                {
                    _log.Debug(string.Format("{0} does not exist, downloading it", list));
                    try
                    {
                        // DownloadFile is synchronous, so the window waits until the list has
                        // arrived.
                        GlobalInfo.WebClient.DownloadFile(string.Format("{0}/{1}", NixFiles, list), list);
                    }
                    catch
                    {
                        // A failed download leaves an empty file, which the next Install would read.
                        File.Delete(list);
                        // Rethrown to the outer catch, which reports it and ends this Install.
                        throw;
                    }
                }
                _info.Agents = ReadPairs(list);
            }
            catch (Exception ex)
            {
                _log.Error("error reading the settings or package list", ex);
                // A failure to read or download ends up as one message, and nothing is downloaded
                // or installed.
                Message(string.Format("Failure: {0}", ex.Message));
                return;
            }

            // Panels left from the previous Install are removed and the count restarts, since
            // every panel started below adds one to it.
            _downloads.Controls.Clear();
            _downloading = 0;
            foreach (HostStatusInfo hsi in _info.SelectedHosts)
            {
                string file;
                // A host needs no download when the agent is present and reinstall is off, when
                // the list has no package for its OS, when the file is already in the current
                // directory, or when another host with the same package has already started it;
                // two rhel6x64 hosts therefore share one download.
                if ((hsi.ClientInstalled && !_info.ReinstallClient) || !_info.Agents.TryGetValue(hsi.OS, out file) || File.Exists(file) || _downloads.Controls.ContainsKey(file))
                {
                    continue;
                }
                DownloaderPanel panel = new DownloaderPanel(file) { Name = file };
                panel.DownloadComplete += Downloaded;
                _downloads.Controls.Add(panel);
                _downloading++;
                // Completions are posted to the window's thread, so none of them runs before this
                // handler returns, and _downloading has counted every download before the first
                // decrement.
                panel.Start(new DownloadInfo(string.Format("{0}/{1}", NixFiles, _info.Version), file, panel));
            }
            // Nothing needs fetching, so the installs start at once.
            if (_downloading == 0)
            {
                StartInstalls();
            }
        }

        /// <summary>
        /// Runs on the window's thread once per download. Each success counts down and the last one
        /// starts the installs: with 3 downloads the count goes 3, 2, 1, 0 and StartInstalls runs.
        /// A failure sets the count to -1, and each later success moves it further from zero (-2,
        /// -3), so it never reaches 0.
        /// </summary>
        private void Downloaded(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                // sender is the DownloaderPanel, whose Name is the package file name.
                Message(string.Format("Failure: download of {0}: {1}", ((Control)sender).Name, e.Error.Message));
                // No install starts once a download has failed.
                _downloading = -1;
            }
            else if (--_downloading == 0)
            {
                StartInstalls();
            }
        }

        /// <summary>
        /// Starts one Installer per kept row. Its progress and final result arrive through events
        /// that may come from another thread, so both are posted to the window's thread with
        /// BeginInvoke. hsi and item are declared per iteration, so each handler updates its own
        /// row.
        /// </summary>
        private void StartInstalls()
        {
            foreach (ListViewItem item in _selected)
            {
                HostStatusInfo hsi = (HostStatusInfo)item.Tag;
                Installer installer = new Installer();
                installer.StatusMessageEvent += delegate(object s, string msg)
                {
                    // All hosts write to one message list, so each line is prefixed with its host,
                    // as in "host: text".
                    BeginInvoke((MethodInvoker)delegate { Message(string.Format("{0}: {1}", hsi.Host, msg)); });
                };
                installer.WorkCompleteEvent += delegate(object s, object result)
                {
                    // The Installer's result becomes the row's status text, and the OS column is
                    // refreshed from hsi at the same time.
                    BeginInvoke((MethodInvoker)delegate { ShowHost(item, (string)result); });
                };
                // Every Installer gets the same GlobalInfo, which carries the package list and the
                // settings, together with its own host.
                installer.DoWork(new InstallerInfo(hsi, _info));
            }
        }

        /// <summary>
        /// The key=value lines of a client settings file or a package list.
        /// </summary>
        private static Dictionary<string, string> ReadPairs(string path)
        {
            Dictionary<string, string> pairs = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(path))
            {
                // Splitting at the first '=' only keeps any later '=' in the value: "a = b=c"
                // gives key "a" and value "b=c". Lines without '=' are skipped.
                string[] pair = line.Split(new[] { '=' }, 2);
                if (pair.Length == 2)
                {
                    // A repeated key keeps its last value, because the indexer overwrites where
                    // Add would throw.
                    pairs[pair[0].Trim()] = pair[1].Trim();
                }
            }
            return pairs;
        }
    }
}
