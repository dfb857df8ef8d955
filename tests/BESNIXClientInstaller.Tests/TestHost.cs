using System;
using System.IO;
using BESNIXClientInstaller.components;
using BESNIXClientInstaller.components.config;
using PluginBase;

namespace BESNIXClientInstaller.Tests
{
	/// <summary>
	/// The remote host that tests/testhost/start plays on 127.0.0.1, and its state: the uname
	/// text, the installed packages and a log of the stand-in tools' calls.
	/// </summary>
	public static class TestHost
	{
		public const string Host = "127.0.0.1";
		public const string User = "bfuser";
		public const string Password = "bf$1pass";
		public const string RootPassword = "rootpass";
		public const string Root = "/var/tmp/besnix-testhost";
		public const string State = Root + "/state";

		static TestHost()
		{
			// Under the test runner there is no entry assembly; the program reads its folder from
			// that, so this exe, beside the program's files, becomes it.
			AppDomain.CurrentDomain.ExecuteAssembly(typeof(TestHost).Assembly.Location);
			// plink-bf and pscp-bf with keys (UseKeys) take them from this agent.
			Environment.SetEnvironmentVariable("SSH_AUTH_SOCK", Root + "/agent.sock");
		}

		public static void Main()
		{
		}

		public static string Folder
		{
			get { return Path.GetDirectoryName(typeof(TestHost).Assembly.Location); }
		}

		/// <summary>
		/// A host with nothing installed and no agent files, answering uname with the given text
		/// (null: the machine's own).
		/// </summary>
		public static void Reset(string uname, params string[] packages)
		{
			GlobalInfo.ClearData();
			Directory.SetCurrentDirectory(Folder);
			if (uname == null)
			{
				File.Delete(State + "/uname");
			}
			else
			{
				File.WriteAllText(State + "/uname", uname + "\n");
			}
			File.WriteAllText(State + "/packages", packages.Length == 0 ? "" : string.Join("\n", packages) + "\n");
			File.WriteAllText(State + "/log", "");
			File.Delete(Root + "/var-opt/BESClient/besclient.config.default");
			if (Directory.Exists(Root + "/etc-opt/BESClient"))
			{
				Directory.Delete(Root + "/etc-opt/BESClient", true);
			}
		}

		public static string Log
		{
			get { return File.ReadAllText(State + "/log"); }
		}

		public static string Packages
		{
			get { return File.ReadAllText(State + "/packages"); }
		}

		/// <summary>
		/// What the detection gives a plugin for the host, with the program's detect command.
		/// </summary>
		public static OSInfo OSInfo(HostStatusInfo hsi, bool useExternals, string password = Password, bool useKeys = false)
		{
			return new OSInfo(User, password, hsi, useExternals, useKeys, 90, InstallerConfig.Get().DetectCmd, GlobalInfo.DetectPlugins);
		}
	}
}
