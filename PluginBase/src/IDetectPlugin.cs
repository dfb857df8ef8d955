/*
 * Declares the two calls a detection plugin offers; each receives an SshExec session, an
 * ExternalClient and a sudo flag, and returns a bool.
 */
namespace PluginBase
{
	using Tamir.SharpSsh;

	public interface IDetectPlugin
	{
		bool DetermineOS(string input, OSInfo osInfo, SshExec client, ExternalClient extClient, bool doSudo);
		bool CheckClientInstall(bool useExternals, HostStatusInfo hsi, string ostype, ExternalClient extClient,
								SshExec client, bool doSudo);
	}
}
