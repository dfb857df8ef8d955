/*
 * Tests OS and agent detection against TestHost, whose answer to the detect command and whose
 * package lines each test sets with Reset. The first two tests run OS.DetermineOS end to end: once
 * in each connection mode, and once for each way a host can go undetected. The other tests call
 * one plugin's DetermineOS directly, looked up by class name among the plugins GlobalInfo loads. A
 * plugin that claims a host must set its OS type and agent status; one that declines must leave
 * the OS at "processing..." and run no command.
 */
using BESNIXClientInstaller.components;
using BESNIXClientInstaller.components.os;
using PluginBase;
using Tamir.SharpSsh;
using Xunit;

namespace BESNIXClientInstaller.Tests
{
	public class DetectTests
	{
		/// <summary>
		/// The rows cover plain SSH, the external client with the password, and the external client
		/// with keys; with keys the password passed is "unused", and detection must still succeed.
		/// </summary>
		[Theory]
		[InlineData(false, false)]
		[InlineData(true, false)]
		[InlineData(true, true)]
		public void DetectsTheHostThroughThePluginChain(bool useExternals, bool useKeys)
		{
			TestHost.Reset("AIX bfhost 1 7 00F84C0C4C00", "  BESClient                  9.0.0.0    C     F    BES Client");
			HostStatusInfo hsi = new HostStatusInfo(TestHost.Host);

			new OS().DetermineOS(TestHost.OSInfo(hsi, useExternals, useKeys ? "unused" : TestHost.Password, useKeys), false);

			// Pins the number of plugin classes loaded, so adding or removing one breaks this test
			// until the count is updated.
			Assert.Equal(11, GlobalInfo.DetectPlugins.Count);
			// The 7 in the AIX uname line becomes AIX7, and the BESClient package line supplies
			// the installed version.
			Assert.Equal("AIX7", hsi.OS);
			Assert.Equal("Client Installed: 9.0.0.0", hsi.Status);
			Assert.True(hsi.ClientInstalled);
		}

		/// <summary>
		/// A wrong password and a host other than the test host both end in a Failure status from
		/// the caught exception. A detect answer that no plugin knows ends in "OS not recognised".
		/// A known family in a version no plugin supports keeps its family as the OS, with a status
		/// that names the version.
		/// </summary>
		[Theory]
		[InlineData(null, TestHost.Host, "wrong", "Failure: ")]
		[InlineData(null, "127.0.0.2", TestHost.Password, "Failure: ")]
		[InlineData(null, TestHost.Host, TestHost.Password, "OS not recognised")]
		[InlineData("CentOS release 7.9.2009 (Core)", TestHost.Host, TestHost.Password, "unsupported version CentOS 7")]
		public void AHostThatIsNotDetectedGetsAStatusThatSaysWhy(string uname, string host, string password, string status)
		{
			TestHost.Reset(uname);
			HostStatusInfo hsi = new HostStatusInfo(host);

			new OS().DetermineOS(TestHost.OSInfo(hsi, false, password), false);

			Assert.StartsWith(status, hsi.Status);
			// Only the unsupported-version case gets a family name; every other case falls back to
			// "Unknown".
			Assert.Equal(uname == null ? "Unknown" : "CentOS", hsi.OS);
			Assert.False(hsi.ClientInstalled);
		}

		[Theory]
		[InlineData("RedHatPlugin", "Red Hat Enterprise Linux Server release 6.4 (Santiago)\nLinux h 2.6.32 x86_64", "BESAgent-9.0.0.0-rhe6.x86_64", "rhel6x64", "9.0.0.0-rhe6.x86_64")]
		[InlineData("RedHatPlugin", "Red Hat Enterprise Linux AS release 3 (Taroon)", null, "rhel3", null)]
		[InlineData("CentOsPlugin", "CentOS release 5.8 (Final)", "BESAgent-8.2.1-rhe5", "rhel5", "8.2.1-rhe5")]
		[InlineData("CentOsPlugin", "CentOS release 4.9 (Final)\nx86_64", null, "rhel4x64", null)]
		[InlineData("FedoraPlugin", "Fedora Core release 6 (Zod)", "BESAgent-7.2.5-fc6", "fc6", "7.2.5-fc6")]
		[InlineData("FedoraPlugin", "Fedora Core release 3 (Heidelberg)", null, "fc3", null)]
		[InlineData("SusePlugin", "SUSE Linux Enterprise Server 11 (x86_64)", "BESAgent-9.0.0.0-sle11", "suse11x64", "9.0.0.0-sle11")]
		[InlineData("SusePlugin", "Welcome to openSUSE 10.2 - Kernel", null, "suse10", null)]
		[InlineData("ZLinuxPlugin", "Linux h 2.6.32 s390x GNU/Linux", "BESAgent-9.0.0.0-sle11.s390x", "zLinux", "9.0.0.0-sle11.s390x")]
		[InlineData("ZLinuxPlugin", "Linux h 2.6.32 s390x GNU/Linux", null, "zLinux", null)]
		[InlineData("DebianPlugin", "Debian GNU/Linux 6.0 \\n \\l", "ii  besagent  9.0.0.0  IBM agent", "deb5", "9.0.0.0")]
		[InlineData("DebianPlugin", "Debian GNU/Linux 5.0\nx86_64", null, "deb5x64", null)]
		[InlineData("DebianPlugin", "Debian GNU/Linux 6.0", "ii  besagent  9.0.0.0  amd64  Endpoint agent", "deb5", "9.0.0.0")]
		[InlineData("UbuntuPlugin", "Ubuntu 12.04.5 LTS", "ii  besagent  8.2.1  Tivoli agent", "ubuntu12", "8.2.1")]
		[InlineData("UbuntuPlugin", "Ubuntu 14.04 LTS\nx86_64", null, "ubuntu14x64", null)]
		[InlineData("UbuntuPlugin", "Ubuntu 12.04.5 LTS", "ii  besagent  9.0.0.0  Endpoint agent", "ubuntu12", "9.0.0.0")]
		[InlineData("AixPlugin", "AIX h 1 6 00F84C0C4C00", "BESClient 9.0.0.0 C F BES Client", "AIX6", "9.0.0.0")]
		[InlineData("AixPlugin", "AIX h 1 5 00F84C0C4C00", "BESClient broken", "AIX5", null)]
		[InlineData("HpUxPlugin", "HP-UX h B.11.31 U ia64", "  BESAgent  9.0.0.0  BESAgent", "HP-UX", "9.0.0.0")]
		[InlineData("HpUxPlugin", "HP-UX h B.11.23 U 9000/800", null, "HP-UX", null)]
		[InlineData("SunOsPlugin", "SunOS h 5.10 Generic_147148-26 i86pc i386 i86pc", "VERSION: 9.0.0.0", "sol10x86", "9.0.0.0")]
		[InlineData("SunOsPlugin", "SunOS h 5.9 Generic sun4u sparc", null, "sol9", null)]
		[InlineData("DarwinPlugin", "Darwin h 11.4.2 Darwin Kernel Version 11.4.2: Thu Aug 23", "com.example.BESAgent 9.0.0.0", "osx107", "9.0.0.0")]
		[InlineData("DarwinPlugin", "Darwin h 9.8.0 Darwin Kernel Version 9.8.0: Wed Jul 15", null, "osx", null)]
		public void EachPluginKnowsItsFamilyAndFindsTheAgentOnTheHost(string plugin, string release, string package, string os, string version)
		{
			// An empty array means the host reports no agent package; the detect text goes
			// straight to the plugin, so none is set here.
			TestHost.Reset(null, package == null ? new string[0] : new[] { package });
			HostStatusInfo hsi = new HostStatusInfo(TestHost.Host);
			ExternalClient extClient = new ExternalClient(TestHost.Host, TestHost.User, TestHost.Password, "plink-bf", false);

			// The plugin is called on its own, so only its parsing and its package check are
			// tested, not the chain.
			Assert.True(Plugin(plugin).DetermineOS(release, TestHost.OSInfo(hsi, false), Ssh(), extClient, false));

			Assert.Equal(os, hsi.OS);
			Assert.Equal(version == null ? "Client not Installed" : "Client Installed: " + version, hsi.Status);
			Assert.Equal(version != null, hsi.ClientInstalled);
		}

		/// <summary>
		/// Each row gives a plugin text outside what it supports: another family, or its own family
		/// in a version it does not handle, such as RHEL 7.9 or AIX 10.
		/// </summary>
		[Theory]
		[InlineData("RedHatPlugin", "Red Hat Enterprise Linux Server release 7.9 (Maipo)")]
		[InlineData("CentOsPlugin", "Red Hat Enterprise Linux Server release 6.4")]
		[InlineData("FedoraPlugin", "Fedora Core release 10")]
		[InlineData("SusePlugin", "SUSE Linux Enterprise Server 15 (x86_64)")]
		[InlineData("DebianPlugin", "Debian GNU/Linux 7")]
		[InlineData("UbuntuPlugin", "Ubuntu 16.04 LTS")]
		[InlineData("AixPlugin", "AIX h 1 10 00F84C0C4C00")]
		[InlineData("HpUxPlugin", "Linux h 2.6.32 x86_64")]
		[InlineData("ZLinuxPlugin", "Linux h 2.6.32 x86_64")]
		[InlineData("SunOsPlugin", "Linux h 2.6.32 x86_64")]
		[InlineData("DarwinPlugin", "Linux h 2.6.32 x86_64")]
		public void APluginLeavesHostsItDoesNotSupportToTheNext(string plugin, string release)
		{
			// A package is present, so a plugin that wrongly claimed the host would go on to query
			// it and leave a command in the log.
			TestHost.Reset(null, "BESAgent-9.0.0.0");
			HostStatusInfo hsi = new HostStatusInfo(TestHost.Host);

			// extClient is null, so a plugin that declines must do so before using it.
			Assert.False(Plugin(plugin).DetermineOS(release, TestHost.OSInfo(hsi, false), Ssh(), null, false));
			Assert.Equal("processing...", hsi.OS);
			// An empty log shows that the plugin ran no command on the host before declining.
			Assert.Equal("", TestHost.Log);
		}

		/// <summary>
		/// Version 80 is below 81, so the SUSE 10 host gets susex64 rather than a type that
		/// includes the release number.
		/// </summary>
		[Fact]
		public void SuseBeforeVersion81HasNoNumberedType()
		{
			TestHost.Reset(null);
			HostStatusInfo hsi = new HostStatusInfo(TestHost.Host);
			OSInfo osInfo = new OSInfo(TestHost.User, TestHost.Password, hsi, false, false, 80, null, null);

			Assert.True(Plugin("SusePlugin").DetermineOS("SUSE Linux Enterprise Server 10 (x86_64)", osInfo, Ssh(), null, false));
			Assert.Equal("susex64", hsi.OS);
		}

		/// <summary>
		/// Looks up a loaded plugin by class name; a misspelled name makes Find return null, and
		/// the test then fails with a NullReferenceException.
		/// </summary>
		private static IDetectPlugin Plugin(string name)
		{
			return GlobalInfo.DetectPlugins.Find(p => p.GetType().Name == name);
		}

		/// <summary>
		/// A new SshExec for each call, not yet connected.
		/// </summary>
		private static SshExec Ssh()
		{
			return new SshExec(TestHost.Host, TestHost.User, TestHost.Password);
		}
	}
}
