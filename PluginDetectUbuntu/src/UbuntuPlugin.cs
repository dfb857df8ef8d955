/*
 * Recognises an Ubuntu host from the given text, builds an OS type from the major release and CPU
 * architecture, then uses dpkg to check whether the besagent package is installed. DetermineOS
 * parses the text and passes the OS type to CheckClientInstall. That method runs the query through
 * the external client or the SSH connection, then records OS, status and install flag on the
 * host's HostStatusInfo. Only Ubuntu OS types reach the query; every other outcome returns false
 * before those fields are set.
 */
namespace PluginDetectUbuntu {
    using PluginBase;
    using System;
    using System.Collections;
    using System.Diagnostics;
    using System.IO;
    using System.Text.RegularExpressions;
    using log4net;
    using Tamir.SharpSsh;

    public class UbuntuPlugin : IDetectPlugin {
        private readonly ILog _log = LogManager.GetLogger(typeof(UbuntuPlugin));

        /// <summary>
        /// Every line is checked. Any line containing x86_64 sets the architecture suffix to "x64".
        /// Each line matching the Ubuntu pattern overwrites the major and minor numbers, so the
        /// last match wins. CheckClientInstall's result is returned unchanged.
        /// </summary>
        public bool DetermineOS(string input, OSInfo osInfo, SshExec client, ExternalClient extClient, bool doSudo) {
            string ostype = "Unknown";

            string arch = "";

            string maj = "";
            string min = "";

            Match match;

            StringReader r = new StringReader(input);

            string line;
            while ((line = r.ReadLine()) != null) {
                _log.Debug(String.Format("processing line in DetermineOS:{0} on {1}", line, osInfo.HSI.Host));

                match = Regex.Match(line, "x86_64");
                if (match.Success) arch = "x64";

                match = Regex.Match(line, "[Uu]buntu (\\d+).(\\d+).*");

                if (match.Success) {
                    Trace.WriteLine(line);
                    maj = match.Groups[1].Value;
                    min = match.Groups[2].Value;
                    Trace.WriteLine(maj);
                }
            }

            r.Close();

            // If no Ubuntu line was seen, ostype stays "Unknown", which CheckClientInstall
            // rejects. For example, "Ubuntu 12.04 LTS" plus an x86_64 line gives major "12" and
            // ostype "ubuntu12x64"; without x86_64 it is "ubuntu12".
            if (maj.Length != 0) {
                _log.Debug(String.Format("Ubuntu Version [{0}] Subversion [{1}] found on host [{2}]", maj, min, osInfo.HSI.Host));

                Hashtable unixversions = new Hashtable();
                unixversions.Add("8", String.Format("ubuntu8{0}", arch));
                unixversions.Add("10", String.Format("ubuntu10{0}", arch));
                unixversions.Add("11", String.Format("ubuntu11{0}", arch));
                unixversions.Add("12", String.Format("ubuntu12{0}", arch));
                unixversions.Add("13", String.Format("ubuntu13{0}", arch));
                unixversions.Add("14", String.Format("ubuntu14{0}", arch));

                // The table holds only majors 8 and 10 to 14. Any other major gives null, so
                // StartsWith throws inside CheckClientInstall's try and false is returned.
                ostype = (string)unixversions[maj];
                _log.Debug(String.Format("ostype set to {0} on {1}", ostype, osInfo.HSI.Host));
            }

            return CheckClientInstall(osInfo.UseExternals, osInfo.HSI, ostype, extClient, client, doSudo);
        }

        /// <summary>
        /// Returns true once an Ubuntu OS type has been checked, whether or not the agent is
        /// present; the install result goes to hsi.ClientInstalled. Exceptions from the query or
        /// the parsing are logged and give false.
        /// </summary>
        public bool CheckClientInstall(bool useExternals, HostStatusInfo hsi, string ostype, ExternalClient extClient, SshExec client, bool doSudo) {
            string status = "Client not Installed";
            bool clientInstalled = false;

            try {
                if (ostype.StartsWith("ubuntu")) {
                    String dpkgOut;
                    if (useExternals) {
                        _log.Debug(String.Format("ostype is ubuntu, running >dpkg -l | grep besagent< using external tools on {0}", hsi.Host));
                        dpkgOut = extClient.RunCommand("dpkg -l | grep besagent");
                    } else {
                        _log.Debug(String.Format("ostype is ubuntu, running >dpkg -l | grep besagent< on {0}", hsi.Host));

                        // The SSH session is opened on demand and, after a successful query,
                        // closed below.
                        if (!client.Connected)
                            client.Connect();

                        dpkgOut = client.RunCommand("dpkg -l | grep besagent");

                        _log.Debug(String.Format("ostype is ubuntu, ran >dpkg -l | grep besagent< on {0}", hsi.Host));
                    }

                    // Empty output means grep found no besagent line, so the default not-installed
                    // status stands.
                    if (dpkgOut.Length != 0) {
                        _log.Debug(String.Format("dpkg -l | grep besagent returned: {0}", dpkgOut));
                        _log.Debug(String.Format("client agent found on {0}", hsi.Host));
                        int start, end;
                        start = dpkgOut.IndexOf("besagent");
                        end = dpkgOut.IndexOf("Tivoli");
                        if (end == -1)
                            end = dpkgOut.IndexOf("IBM");
                        if (end == -1) {
                            Match word = Regex.Match(dpkgOut, @"besagent\s+\S+");
                            // The +1 cancels the -1 in the Substring below, so the span ends at
                            // the end of the version word. If this regex also fails, end becomes
                            // 1, the Substring length goes negative, and the exception path
                            // returns false.
                            end = word.Index + word.Length + 1;
                        }

                        // The version is the text between "besagent" and the vendor name, less one
                        // separator character; e.g. "ii  besagent  9.2.1  IBM..." yields "9.2.1"
                        // after trimming. Without a vendor name it is the word after "besagent".
                        string clientVer = dpkgOut.Substring(start + "besagent".Length, end - start - "besagent".Length - 1).Trim();

                        status = String.Format("Client Installed: {0}", clientVer);
                        clientInstalled = true;
                    }

                    // Only the SSH connection is closed here; the external client is left as the
                    // caller passed it.
                    if (!useExternals)
                        if (client.Connected)
                            client.Close();

                    hsi.OS = ostype;
                    hsi.Status = status;
                    hsi.ClientInstalled = clientInstalled;
                    return true;
                }
            }
            catch (Exception ex) {
                _log.Error("UbuntuPlugin Exception caught ", ex);
            }

            return false;
        }
    }
}
