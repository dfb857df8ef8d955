/*
 * Carries one host's login settings, its HostStatusInfo, the detect command text and the list of
 * detection plugins. The setters are private, so the values are fixed at construction, though the
 * HSI object and the Plugins list themselves can still be changed.
 */
namespace PluginBase
{
	using System.Collections.Generic;

	public class OSInfo
	{
		public OSInfo(string username, string password, HostStatusInfo hsi, bool useExternals, bool useKeys, int version, string detect, List<IDetectPlugin> plugins)
		{
			Username = username;
			Password = password;
			HSI = hsi;
			UseExternals = useExternals;
			UseKeys = useKeys;
			Version = version;
			DetectCmd = detect;
			Plugins = plugins;
		}

		public string Username { get; private set; }
		public string Password { get; private set; }
		public HostStatusInfo HSI { get; private set; }
		public bool UseExternals { get; private set; }
		public bool UseKeys { get; private set; }
		public int Version { get; private set; }
		public string DetectCmd { get; private set; }
		public List<IDetectPlugin> Plugins { get; private set; }
	}
}
