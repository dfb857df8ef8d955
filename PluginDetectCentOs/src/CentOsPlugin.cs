/*
 * Identifies a CentOS host's release and architecture from command output, maps releases 4, 5 and
 * 6 to an rhel type string, then checks whether the besagent RPM is installed. The check runs
 * either through the external client or over SSH. DetermineOS scans the input, records unsupported
 * releases on osInfo.HSI, and hands supported ones to CheckClientInstall. CheckClientInstall runs
 * the rpm query and fills in OS, Status and ClientInstalled.
 */
#region

using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using log4net;
using PluginBase;
using Tamir.SharpSsh;

#endregion

namespace PluginDetectCentOs
{
    public class CentOsPlugin : IDetectPlugin
    {
        private readonly ILog _log = LogManager.GetLogger(typeof (CentOsPlugin));

        #region IDetectPlugin Members

        /// <summary>
        /// Returns false when no CentOS release line is found, in which case ostype stays Unknown
        /// and HSI is left unchanged. It also returns false when the release is not 4, 5 or 6.
        /// </summary>
        public bool DetermineOS(string input, OSInfo osInfo, SshExec client, ExternalClient extClient, bool doSudo)
        {
            var reader = new StringReader(input);
            var ostype = "Unknown";
            var tempArch = "";
            var tempVer = "";

            var line = reader.ReadLine();
            while (line != null)
            {
                _log.Debug(string.Format("processing line in DetermineOS:{0} on {1}", line, osInfo.HSI.Host));
                // Any line mentioning x86_64 marks the host as 64-bit, and the flag is never
                // cleared, so the line order does not affect the architecture.
                Match m = Regex.Match(line, "x86_64");
                if (m.Success)
                {
                    tempArch = "x64";
                }
                // Captures only the first digit after the release word, so CentOS release 5.8
                // (Final) yields 5. A later matching line overwrites an earlier one.
                m = Regex.Match(line, @"^CentOS release\s(\d).*");
                if (m.Success)
                {
                    string release = m.Groups[1].Value;
                    if (release.Contains("."))
                    {
                        string[] t = release.Split(',');
                        tempVer = t[0];
                    }
                    else
                    {
                        tempVer = release;
                    }
                }

                line = reader.ReadLine();
            }
            reader.Close();

            //now see what we got
            if (tempVer.Length != 0)
            {
                _log.Debug(string.Format("centVersion found on {0}", osInfo.HSI.Host));
                var osVerLookup = new Hashtable
                                  {
                                      {"4", string.Format("rhel4{0}", tempArch)},
                                      {"5", string.Format("rhel5{0}", tempArch)},
                                      {"6", string.Format("rhel6{0}", tempArch)}
                                  };
                // Version 5 with an x86_64 line gives rhel5x64, and without one gives rhel5. A
                // version such as 7 has no key and yields null.
                ostype = (string) osVerLookup[tempVer];
                if (ostype == null)
                {
                    _log.DebugFormat("unsupported version: CentOS {0}", tempVer);
                    osInfo.HSI.OS = "CentOS";
                    osInfo.HSI.Status = string.Format("unsupported version CentOS {0}", tempVer);
                    osInfo.HSI.ClientInstalled = false;
                    return false;
                }
                _log.Debug(string.Format("ostype set to {0} on {1}", ostype, osInfo.HSI.Host));
            }

            return CheckClientInstall(osInfo.UseExternals, osInfo.HSI, ostype, extClient, client, doSudo);
        }

        public bool CheckClientInstall(bool useExternals, HostStatusInfo hsi, string ostype, ExternalClient extClient,
                                       SshExec client, bool doSudo)
        {
            string status = "Client not Installed";
            bool installed = false; //if we cant determine install, assume its not installed
            if (ostype.StartsWith("rhel"))
            {
                string clientTest;
                if (useExternals)
                {
                    _log.Debug(string.Format("ostype is rhel, running >rpm -qa | grep -i besagent< using external tools on {0}",
                                             hsi.Host));
                    clientTest = extClient.RunCommand("rpm -qa | grep -i besagent");
                }
                else
                {
                    _log.Debug(string.Format("ostype is rhel, running >rpm -qa | grep -i besagent< on {0}", hsi.Host));
                    // Opens the SSH session only when it is not already connected. It is closed
                    // again after the query.
                    if (!client.Connected) client.Connect();
                    clientTest = client.RunCommand("rpm -qa | grep -i besagent");
                }
                if (clientTest.Length != 0)
                {
                    _log.Debug(string.Format("rpm -qa | grep -i bes returned: {0}", clientTest));
                    _log.Debug(string.Format("client agent found on {0}", hsi.Host));
                    // Keeps the text after the first hyphen, so BESAgent-9.0.1 gives 9.0.1. With
                    // no hyphen, IndexOf returns -1 and the whole output is kept.
                    status = string.Format("Client Installed: {0}", clientTest.Substring(clientTest.IndexOf("-") + 1).Trim());
                    installed = true;
                }
                if (!useExternals) client.Close();

                hsi.OS = ostype;
                hsi.Status = status;
                hsi.ClientInstalled = installed;
                // Returns true for any rhel type whether or not the agent was found.
                // ClientInstalled carries that result.
                return true;
            }
            return false;
        }

        #endregion
    }
}
