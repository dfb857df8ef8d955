// Stand-in for the SharpSSH library (Tamir.SharpSsh), which no package registry serves: only the
// members this program calls, handing on to SSH.NET. What SshExec and Scp share: one connection on
// port 22 with a password.
namespace Tamir.SharpSsh
{
	using Renci.SshNet;

	public abstract class SshBase
	{
		protected SshBase(BaseClient client)
		{
			Client = client;
		}

		protected BaseClient Client { get; private set; }

		public bool Connected
		{
			get { return Client.IsConnected; }
		}

		/// <summary>
		/// Connecting a connected object leaves it as it is.
		/// </summary>
		public void Connect()
		{
			if (!Client.IsConnected)
			{
				Client.Connect();
			}
		}

		/// <summary>
		/// Closing an object that never connected does nothing; a closed object may connect again.
		/// </summary>
		public void Close()
		{
			if (Client.IsConnected)
			{
				Client.Disconnect();
			}
		}
	}
}
