// Stand-in for the SharpSSH library's Scp (Tamir.SharpSsh), handing on to SSH.NET's ScpClient.
namespace Tamir.SharpSsh
{
	using System.IO;
	using Renci.SshNet;

	public class Scp : SshBase
	{
		public Scp(string host, string user, string password)
			: base(new ScpClient(host, 22, user, password))
		{
		}

		public void Put(string localPath, string remotePath)
		{
			((ScpClient)Client).Upload(new FileInfo(localPath), remotePath);
		}
	}
}
