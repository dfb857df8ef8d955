namespace PluginDetectSuse
{
	using System;
	using System.Collections;
	using System.IO;
	using System.Text.RegularExpressions;
	using PluginBase;
	using Tamir.SharpSsh;
	using log4net;


	/// <summary>
	/// This class is used to determine the OS and client installation on a suse system
	/// </summary>
	public class SusePlugin : IDetectPlugin
	{

		/// <summary>
		/// This method is used to parse the release output and determine the 
		/// specific Suse version
		/// </summary>
		/// <returns>the result of CheckClientInstall</returns>
		public bool DetermineOS(string input, OSInfo osInfo, SshExec client, ExternalClient extClient, bool doSudo)
		{
			StringReader strReader = new StringReader(input);
			string line;
			string ostype = "Unknown";
			string suseArch = "";
			string versionStr = "";

			for (line = strReader.ReadLine(); line != null; line = strReader.ReadLine())
			{
				_log.Debug(string.Format("processing line in DetermineOS:{0} on {1}", line, osInfo.HSI.Host));
				// Any line containing x86_64 marks the host as 64-bit, independent of which line
				// supplies the version.
				Match mArch = Regex.Match(line, "x86_64");
				if (mArch.Success)
				{
					suseArch = "x64";
				}
				Match oVersion = Regex.Match(line, @"^Welcome to openSUSE.(\d+).*");
				if (oVersion.Success)
				{
					versionStr = oVersion.Groups[1].Value;
				}
				oVersion = Regex.Match(line, @"^openSUSE.(\d+).*");
				if (oVersion.Success)
				{
					versionStr = oVersion.Groups[1].Value;
				}
				// All three patterns run on every line, so the last matching line in the release
				// text decides the version.
				oVersion = Regex.Match(line, "SUSE [Ll][Ii][Nn][Uu][Xx] Enterprise (?:Server|Desktop)\\s(\\d+).*");
				if (oVersion.Success)
				{
					versionStr = oVersion.Groups[1].Value;
				}
			}

			strReader.Close();
			if (versionStr.Length > 0)
			{
				_log.Debug(string.Format("suseVersion found on {0}", osInfo.HSI.Host));

				// Only versions above 80 get a numbered type such as "suse10x64"; a version
				// outside 9 to 12 then gives "Unknown", which makes CheckClientInstall return
				// false.
				if (osInfo.Version > 80)
				{
					Hashtable verHash = new Hashtable
					{
						{"9", string.Format("suse9{0}", suseArch)},
						{"10", string.Format("suse10{0}", suseArch)},
						{"11", string.Format("suse11{0}", suseArch)},
						{"12", string.Format("suse11{0}", suseArch)}
					};

					// Version 12 deliberately shares the suse11 type. Example: "SUSE Linux
					// Enterprise Server 12" on x86_64 gives "suse11x64".
					ostype = verHash[versionStr] != null ? (string) verHash[versionStr] : "Unknown";
				}
				else
				{
					ostype = string.Format("suse{0}", suseArch);
				}

				_log.Debug(string.Format("ostype set to {0} on {1}", ostype, osInfo.HSI.Host));
			}

			return CheckClientInstall(osInfo.UseExternals, osInfo.HSI, ostype, extClient, client, doSudo);
		}

		/// <summary>
		/// This method is used to determine if the BES-client is installed
		/// </summary>
		/// <param name="useExternals"> boolean value indicating usage of external tools </param>
		/// <param name="client"> SharpSSH SshExec object </param>
		/// <param name="hsi"> HostStatusInfo object containing information about the state of the current host </param>
		/// <return> true if the ostype is suse, otherwise false</return>
		public bool CheckClientInstall(bool useExternals, HostStatusInfo hsi, string ostype, ExternalClient extClient,
			SshExec client, bool doSudo)
		{
			string result = "Client not Installed";
			bool clientInstalled = false;

			// Any type starting with "suse" counts as handled here, including the unnumbered
			// "suse" or "susex64".
			if (ostype.StartsWith("suse"))
			{
				string output;

				if (useExternals)
				{
					_log.Debug(string.Format("ostype is suse, running >rpm -qa | grep -i besagent< using external tools on {0}", hsi.Host));
					output = extClient.RunCommand("rpm -qa | grep -i besagent");
				}
				else
				{
					_log.Debug(string.Format("ostype is suse, running >rpm -qa | grep -i besagent< on {0}", hsi.Host));
					if (!client.Connected)
					{
						client.Connect();
					}
					output = client.RunCommand("rpm -qa | grep -i besagent");
				}

				if (output.Length > 0)
				{
					_log.Debug(string.Format("rpm -qa | grep -i bes returned: {0}", output));
					_log.Debug(string.Format("client agent found on {0}", hsi.Host));
					// Keeps the text after the first hyphen. Example: "BESAgent-9.5.1-sle11" gives
					// "9.5.1-sle11"; with no hyphen, IndexOf gives -1 and the whole output is
					// kept.
					result = string.Format("Client Installed: {0}", output.Substring(output.IndexOf("-") + 1).Trim());
					clientInstalled = true;
				}

				// The SSH session is closed after each check even if it was already open on entry,
				// so a later caller must reconnect.
				if (!useExternals)
				{
					client.Close();
				}
				hsi.OS = ostype;
				hsi.Status = result;
				hsi.ClientInstalled = clientInstalled;
				return true;
			}
			return false;
		}

		private readonly ILog _log = LogManager.GetLogger(typeof(SusePlugin));
	}
}
