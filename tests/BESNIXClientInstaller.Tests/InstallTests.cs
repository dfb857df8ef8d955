/*
 * Runs the Installer against TestHost end to end and checks what it leaves behind: the package
 * copied into /tmp, the mode of /tmp, the masthead, the client config with the relay setting, and
 * the commands logged under the user that ran them. The constructor resets the host to a RHEL 6.4
 * x86_64 answer and writes the package and masthead to the current directory; xUnit creates a new
 * instance per test, so every test starts from this state. Run starts one Installer and returns
 * its result, "done" or "error".
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BESNIXClientInstaller.components;
using BESNIXClientInstaller.components.config;
using BESNIXClientInstaller.components.installer;
using PluginBase;
using Xunit;

namespace BESNIXClientInstaller.Tests
{
	public class InstallTests
	{
		private const string Package = "BESAgent-9.0.0.0-rhe6.x86_64.rpm";
		private const string Relay = "value = http://relay:52311/mirror/downloads/";

		public InstallTests()
		{
			TestHost.Reset("Linux h 2.6.32 x86_64\nRed Hat Enterprise Linux Server release 6.4 (Santiago)");
			File.WriteAllText(Package, "package");
			File.WriteAllText("masthead.afxm", "masthead");
		}

		/// <summary>
		/// Columns are sudo, su, external tools, keys, reinstall and the expected user; sudo or su
		/// makes the commands run as root, and every other case runs them as the login user.
		/// </summary>
		[Theory]
		[InlineData(false, false, false, false, false, "bfuser")]
		[InlineData(true, false, false, false, false, "root")]
		[InlineData(false, true, false, false, false, "root")]
		[InlineData(false, false, true, false, false, "bfuser")]
		[InlineData(true, false, true, false, false, "root")]
		[InlineData(false, false, true, true, false, "bfuser")]
		[InlineData(false, false, false, false, true, "bfuser")]
		public void InstallsTheAgentInEachMode(bool doSudo, bool useSu, bool useExternals, bool useKeys, bool reinstall, string user)
		{
			GlobalInfo info = Info();
			info.DoSudo = doSudo;
			info.UseSu = useSu;
			info.UseExternals = useExternals;
			info.UseKeys = useKeys;
			info.ReinstallClient = reinstall;
			// With reinstall set, the host already reports an older 8.2.1 agent, and the install
			// must still run.
			HostStatusInfo hsi = Hsi(reinstall);

			Assert.Equal("done", Run(info, hsi));

			Assert.Equal("package", File.ReadAllText(TestHost.Root + "/tmp/" + Package));
			// stat -c %a prints the octal mode; /tmp must be left at 1777.
			Assert.Equal("1777", new ExecuteProcess("stat", new List<string> { "-c", "%a", TestHost.Root + "/tmp" }).Execute());
			Assert.Equal("masthead", File.ReadAllText(TestHost.Root + "/etc-opt/BESClient/actionsite.afxm"));
			string config = File.ReadAllText(TestHost.Root + "/var-opt/BESClient/besclient.config.default");
			// The config must contain a section header for __RelayServer1 on a line of its own,
			// with the relay value in the file.
			Assert.Matches(@"(?m)^\[Software\\\w+\\\w+\\Settings\\Client\\__RelayServer1\]$", config);
			Assert.Contains(Relay, config);
			Assert.Contains(user + ": rpm -ivh /tmp/" + Package, TestHost.Log);
			Assert.Contains(user + ": besclient start", TestHost.Log);
			Assert.True(hsi.ClientInstalled);
			// The version in the status is the package file name after BESAgent-, so it keeps the
			// .rpm suffix.
			Assert.Equal("Client Installed: 9.0.0.0-rhe6.x86_64.rpm", hsi.Status);
		}

		[Fact]
		public void UpdatesTheMastheadWhereTheAgentIsInstalledAsRootThroughSu()
		{
			// The package file is gone and the agent is already installed, so su mode must update
			// the masthead and config, stop and restart the agent, and never run rpm.
			File.Delete(Package);
			GlobalInfo info = Info();
			info.UseSu = true;

			Assert.Equal("done", Run(info, Hsi(true)));

			Assert.Equal("masthead", File.ReadAllText(TestHost.Root + "/etc-opt/BESClient/actionsite.afxm"));
			Assert.Contains(Relay, File.ReadAllText(TestHost.Root + "/var-opt/BESClient/besclient.config.default"));
			string log = TestHost.Log;
			int stop = log.IndexOf("root: besclient stop");
			// A stop must be logged, and before the start.
			Assert.True(stop >= 0 && stop < log.IndexOf("root: besclient start"));
			Assert.DoesNotContain("rpm -ivh", log);
		}

		[Fact]
		public void UpdatesTheMastheadOnOsxWithThePasswordMasked()
		{
			GlobalInfo info = Info();
			HostStatusInfo hsi = Hsi(true);
			hsi.OS = "osx";
			List<string> statuses = new List<string>();

			Assert.Equal("done", Run(info, hsi, statuses));

			Assert.Contains("root: launchctl unload /Library/LaunchDaemons/BESAgentDaemon.plist", TestHost.Log);
			// The echoed command has the password replaced by X's, two more than its length; a
			// password of 8 characters shows as 10 X's.
			Assert.Contains("Executing: echo " + new string('X', TestHost.Password.Length + 2) + " | sudo -S launchctl unload /Library/LaunchDaemons/BESAgentDaemon.plist", statuses);
			// No status line may contain the password itself.
			Assert.DoesNotContain(statuses, s => s.Contains(TestHost.Password));
		}

		/// <summary>
		/// Columns are the login password, the root password, su mode, a local file to delete
		/// first, and how one expected status line begins; every case must end in "error" with no
		/// rpm run.
		/// </summary>
		[Theory]
		[InlineData("wrong", TestHost.RootPassword, false, null, "Failure: ")]
		[InlineData("wrong", TestHost.RootPassword, true, null, "Failure: ")]
		[InlineData(TestHost.Password, "wrong", true, null, "ERROR : The Password provided for the su login is incorrect.")]
		[InlineData(TestHost.Password, TestHost.RootPassword, false, "masthead.afxm", "Failure: ")]
		[InlineData(TestHost.Password, TestHost.RootPassword, false, Package, "Failure: ")]
		public void EndsInErrorWithoutInstallingWhenLoginOrFilesFail(string password, string rootPassword, bool useSu, string missing, string status)
		{
			GlobalInfo info = Info();
			info.Password = password;
			info.RootPassword = rootPassword;
			info.UseSu = useSu;
			if (missing != null)
			{
				File.Delete(missing);
			}
			List<string> statuses = new List<string>();

			Assert.Equal("error", Run(info, Hsi(false), statuses));
			Assert.Contains(statuses, s => s.StartsWith(status));
			Assert.DoesNotContain("rpm -ivh", TestHost.Log);
		}

		/// <summary>
		/// Baseline settings for version "90": Agents maps rhel6x64 to the test package, and the
		/// relay setting is the one the config checks look for. Each test changes only the fields
		/// it needs.
		/// </summary>
		private static GlobalInfo Info()
		{
			return new GlobalInfo
			{
				Username = TestHost.User,
				Password = TestHost.Password,
				RootPassword = TestHost.RootPassword,
				Version = "90",
				MastheadPath = "masthead.afxm",
				InstallerConfig = InstallerConfig.Get(),
				Agents = new Dictionary<string, string> { { "version", "9.0.0.0" }, { "rhel6x64", Package } },
				RelaySettings = new Dictionary<string, string> { { "__RelayServer1", "http://relay:52311/mirror/downloads/" } }
			};
		}

		/// <summary>
		/// For an installed host, writes an 8.2.1 package line into the host's state so the host
		/// reports an agent. The OS is rhel6x64, so the Installer takes the package from Agents.
		/// </summary>
		private static HostStatusInfo Hsi(bool installed)
		{
			if (installed)
			{
				File.WriteAllText(TestHost.State + "/packages", "BESAgent-8.2.1-rhe6.x86_64\n");
			}
			return new HostStatusInfo(TestHost.Host) { OS = "rhel6x64", ClientInstalled = installed };
		}

		private static string Run(GlobalInfo info, HostStatusInfo hsi, List<string> statuses = null)
		{
			// result is written by the completion handler and read only after the wait below.
			object result = null;
			ManualResetEvent finished = new ManualResetEvent(false);
			Installer installer = new Installer();
			installer.WorkCompleteEvent += delegate(object sender, object r)
			{
				result = r;
				finished.Set();
			};
			installer.StatusMessageEvent += delegate(object sender, string msg)
			{
				if (statuses != null)
				{
					statuses.Add(msg);
				}
			};
			installer.DoWork(new InstallerInfo(hsi, info));
			// Fails the test after two minutes instead of hanging if the completion event never
			// fires.
			Assert.True(finished.WaitOne(120000));
			return (string)result;
		}
	}
}
