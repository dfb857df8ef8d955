/*
 * Holds the installer's settings for one run as instance properties, and keeps process-wide caches
 * as statics: the detect plugins, the list of supported versions and the read timeout, each loaded
 * on first access. The versions list comes from versions.txt in the entry assembly's folder,
 * downloaded once if absent, with a built-in list as fallback. ClearData drops the plugin and
 * version caches so the next access rebuilds them. WebClient builds a new client on each access,
 * routed through the proxy app setting when that is non-empty, and MaskPassword turns secrets into
 * runs of X for display.
 */
using System;
using System.Collections.Generic;
using PluginBase;
using System.IO;
using System.Net;
using System.Configuration;
using BESNIXClientInstaller.components.config;
using log4net;
using System.Reflection;

namespace BESNIXClientInstaller.components {
    public class GlobalInfo
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ConfigInfo));

        /// <summary>
        /// Filled lazily by LoadPlugins; null means not loaded yet.
        /// </summary>
        private static List<IDetectPlugin> _detectPlugins;
        /// <summary>
        /// Cache behind Versions; null means the list is rebuilt from versions.txt or the defaults
        /// on next access.
        /// </summary>
        private static List<string> _versions;

        public string Username { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// When true, the installer prefixes each remote command with sudo -S and feeds Password to
        /// it on standard input.
        /// </summary>
        public bool DoSudo { get; set; }

        /// <summary>
        /// Together with a host's ClientInstalled flag, this decides between a full install and a
        /// masthead-only update in Installer.
        /// </summary>
        public bool ReinstallClient { get; set; }

        public string MastheadPath { get; set; }

        public string Hosts { get; set; }

        public List<HostStatusInfo> SelectedHosts { get; set; }

        public InstallerConfig InstallerConfig { get; set; }

        /// <summary>
        /// Parsed with int.Parse by the installer; values below 80 select the CommandLine
        /// templates, 80 and above the Cmd80 ones.
        /// </summary>
        public string Version { get; set; }

        public string SettingsPath { get; set; }

        /// <summary>
        /// Setting names and values written to the client configuration on each host; null or empty
        /// skips that step.
        /// </summary>
        public Dictionary<string, string> RelaySettings { get; set; }

        /// <summary>
        /// The installer looks up the agent package by OS name and the agent version under the key
        /// version.
        /// </summary>
        public Dictionary<string, string> Agents { get; set; }
        
        public int ThreadCount { get; set; }

        /// <summary>
        /// Selects the external client for all remote work instead of the in-process SSH and SCP
        /// classes.
        /// </summary>
        public bool UseExternals { get; set; }

        public bool UseKeys { get; set; }

        /// <summary>
        /// Only consulted when UseExternals is false; commands then run through an su session that
        /// uses RootPassword.
        /// </summary>
        public bool UseSu { get; set; }

        public string RootPassword { get; set; }

        public GlobalInfo()
        {
            // Five unless the caller sets another count.
            ThreadCount = 5;
        }

        /// <summary>
        /// Dropping these caches is how a changed versions.txt or plugin set gets picked up; the
        /// read timeout cache is not reset here.
        /// </summary>
        public static void ClearData()
        {
            _detectPlugins = null;
            _versions = null;
        }

        public static List<IDetectPlugin> DetectPlugins
        {
            get
            {
                if (_detectPlugins == null)
                {
                    LoadPlugins();
                }
                return _detectPlugins;
            }
        }
 

        private static void LoadPlugins()
        {
            _detectPlugins = PluginController.LoadDetectPlugins();
        }

        /// <summary>
        /// Unlike ClearData, this loads again right away and leaves the versions cache intact.
        /// </summary>
        public static void ReloadPlugins()
        {
            _detectPlugins = null;
            LoadPlugins();
        }

        public static List<string> Versions 
        {
            get 
            {     
                if (_versions == null)
                {
                    // in case process is running from inside lpp
                    Assembly assembly = Assembly.GetEntryAssembly();
                    // Setting the current directory to the entry assembly's folder makes the
                    // relative name versions.txt below resolve there; the change stays in effect
                    // for the whole process.
                    string codeBase = assembly.Location;
                    string path = Path.GetDirectoryName(codeBase);
                    Directory.SetCurrentDirectory(path);

                    // The download only runs when no file is present, so an existing local copy is
                    // never refreshed by this getter.
                    if (!File.Exists("versions.txt"))
                    {
                        WebClient wc = WebClient;
                        Log.Debug(string.Format("{0} does not exist, downloading {1}", "versions.txt", "http://support.example/labs/downloads/nix_files/versions.txt"));
                        try
                        {
                            wc.DownloadFile("http://support.example/labs/downloads/nix_files/versions.txt", "versions.txt");
                        }
                        catch (WebException ex)
                        {
                            // Only WebException is caught; if no file was written, the File.Exists
                            // check below picks the built-in list.
                            Log.Error("error downloading versions.txt, using the built-in list", ex);
                        }
                    }
                    else
                    {
                        Log.Debug(string.Format("{0} exists, skipping download", "versions.txt"));
                    }

                    _versions = new List<string>();

                    if (!File.Exists("versions.txt"))
                    {
                        // if versions.txt is not present, hardcode with basic versions
                        _versions.Add("72");
                        _versions.Add("80");
                        _versions.Add("81");
                        _versions.Add("82");
                        _versions.Add("90");
                    }
                    else
                    {
                        // read file
                        string line;
                        StreamReader streamReader = new StreamReader("versions.txt");
                        // Each line is trimmed and added in file order, duplicates included.
                        while ((line = streamReader.ReadLine()) != null)
                        {
                            _versions.Add(line.Trim());
                        }
                        streamReader.Close();

                        // An empty file gives the same defaults as a missing one.
                        if (_versions.Count == 0)
                        {
                            _versions.Add("72");
                            _versions.Add("80");
                            _versions.Add("81");
                            _versions.Add("82");
                            _versions.Add("90");
                        }

                        if (!_versions.Contains("90"))
                        {
                            _versions.Add("90");
                        }
                    }
                }
                return _versions;
            }
        }

        public static int ReadResponseTimeout
        {
            get
            {
                // -1 marks not yet read; int.Parse throws if the readResponseTimeout setting is
                // missing or not a number, and the field then stays -1 so the next access tries
                // again.
                if (_readResponseTimeout == -1)
                {
                    _readResponseTimeout = int.Parse(ConfigurationManager.AppSettings["readResponseTimeout"]);
                }

                return _readResponseTimeout;
            }
        }

        public static WebClient WebClient
        {
            get
            {
                // The proxy setting must exist; an empty value means a direct connection.
                string proxyUri = ConfigurationManager.AppSettings["proxy"];
                if (proxyUri.Length > 0)
                {
                    // Proxy authentication uses the current Windows user's default credentials.
                    return new WebClient()
                    {
                        Proxy = new WebProxy()
                        {
                            Address = new Uri(proxyUri),
                            UseDefaultCredentials = true
                        }
                    };
                }
                else
                {
                    return new WebClient();
                }
            }
        }

        /// <summary>
        /// Same-length run of X, e.g. secret becomes XXXXXX; an empty input gives an empty string.
        /// </summary>
        public static string MaskPassword(string input)
        {
            return new string('X', input.Length);
        }

        /// <summary>
        /// Sentinel -1 means not yet loaded; see ReadResponseTimeout.
        /// </summary>
        private static int _readResponseTimeout = -1;

    }
}
