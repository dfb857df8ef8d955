/*
 * Drives the installer's main window end to end against the local test host. The constructor
 * resets the host state and deletes files an earlier download left behind. The test then fills in
 * the form's text boxes, detects the host and installs twice. A loopback HTTP proxy serves the
 * download site from a dictionary that the test shares with it, so adding an entry between the two
 * install clicks turns a failed download into a successful one. WaitFor keeps processing window
 * messages while it polls the controls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BESNIXClientInstaller.components;
using BESNIXClientInstaller.ui;
using BESNIXClientInstaller.ui.controls;
using Xunit;

namespace BESNIXClientInstaller.Tests
{
	public class MainFormTests
	{
		private const string Site = "http://support.example/labs/downloads/nix_files/";
		private const string Package = "BESAgent-9.0.0.0-rhe6.x86_64.rpm";

		/// <summary>
		/// Runs before each test: the uname text makes the host look like RHEL 6 on x86_64, and
		/// deleting the local copies makes each run fetch them again through the proxy.
		/// </summary>
		public MainFormTests()
		{
			TestHost.Reset("Linux h 2.6.32 x86_64\nRed Hat Enterprise Linux Server release 6.4 (Santiago)");
			foreach (string file in new[] { "versions.txt", "90.txt", Package })
			{
				File.Delete(file);
			}
		}

		[Fact]
		public void DetectsAndInstallsFromTheMainWindow()
		{
			File.WriteAllText("masthead.afxm", "masthead");
			File.WriteAllText("clientsettings.cfg", "__RelayServer1=http://relay:52311/mirror/downloads/\n");
			// The proxy thread holds this same dictionary and reads it on every request.
			// versions.txt lists 80 and 90, and 90.txt maps rhel6x64 to the package, but the
			// package itself is left out so that the first install fails.
			Dictionary<string, string> site = new Dictionary<string, string>
			{
				{ Site + "versions.txt", "80\n90\n" },
				{ Site + "90.txt", "version=9.0.0.0\nrhel6x64=" + Package + "\n" }
			};

			using (new Proxy(site))
			using (MainForm form = new MainForm())
			{
				form.Show();
				Set(form, "hosts", TestHost.Host);
				Set(form, "username", TestHost.User);
				Set(form, "password", TestHost.Password);
				Set(form, "masthead", "masthead.afxm");
				Set(form, "settings", "clientsettings.cfg");
				Assert.Equal("90", Find<ComboBox>(form, "version").SelectedItem);

				ListView hosts = Find<ListView>(form, "hostList");
				Find<Button>(form, "detect").PerformClick();
				// SubItems[1] holds the detected platform and SubItems[2] the install status that
				// the later asserts read.
				WaitFor(() => hosts.Items.Count == 1 && hosts.Items[0].SubItems[1].Text == "rhel6x64");
				Assert.Equal("Client not Installed", hosts.Items[0].SubItems[2].Text);

				hosts.Items[0].Checked = true;
				ListBox messages = Find<ListBox>(form, "messages");
				Find<Button>(form, "install").PerformClick();
				// With no entry for the package the proxy answers 404, so the install reports a
				// download failure and leaves no file.
				WaitFor(() => messages.Items.Count > 0 && messages.Items[messages.Items.Count - 1].ToString().StartsWith("Failure: download of " + Package));
				Assert.False(File.Exists(Package));

				// The package is added while the proxy is still running, and the second click
				// downloads these 200000 bytes.
				site[Site + "90/" + Package] = new string('p', 200000);
				Find<Button>(form, "install").PerformClick();
				WaitFor(() => hosts.Items[0].SubItems[2].Text != "Client not Installed");

				Assert.Equal("done", hosts.Items[0].SubItems[2].Text);
				ProgressBar progress = Find<DownloaderPanel>(form, Package).Progress;
				Assert.Equal(progress.Maximum, progress.Value);
				Assert.Equal(200000, new FileInfo(TestHost.Root + "/tmp/" + Package).Length);
				Assert.Contains("value = http://relay:52311/mirror/downloads/", File.ReadAllText(TestHost.Root + "/var-opt/BESClient/besclient.config.default"));
				Assert.Contains("127.0.0.1: Client Installed: " + Package.Substring(9), messages.Items[messages.Items.Count - 1].ToString());
			}
		}

		[Fact]
		public void FallsBackToTheBuiltInVersionsWhenTheSiteCannotBeReached()
		{
			// No proxy runs in this test, so the site's versions.txt cannot be fetched.
			Assert.Equal(new[] { "72", "80", "81", "82", "90" }, GlobalInfo.Versions);
		}

		private static T Find<T>(Form form, string name) where T : Control
		{
			// Searches child controls recursively by Name and takes the first match; an empty
			// result throws.
			return (T)form.Controls.Find(name, true)[0];
		}

		private static void Set(Form form, string name, string text)
		{
			Find<TextBox>(form, name).Text = text;
		}

		/// <summary>
		/// Runs the window's messages until the condition holds, a minute at most.
		/// </summary>
		private static void WaitFor(Func<bool> condition)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!condition())
			{
				Assert.True(watch.Elapsed < TimeSpan.FromMinutes(1), "timed out");
				// DoEvents processes queued window messages so that the controls being polled can
				// change while this thread waits.
				Application.DoEvents();
				Thread.Sleep(20);
			}
		}

		/// <summary>
		/// The HTTP proxy that the test configuration names: answers GET requests for the
		/// download site from a dictionary of URLs, 404 for any other.
		/// </summary>
		private sealed class Proxy : IDisposable
		{
			private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 38080);

			public Proxy(Dictionary<string, string> site)
			{
				_listener.Start();
				new Thread(() =>
				{
					try
					{
						while (true)
						{
							using (TcpClient client = _listener.AcceptTcpClient())
							{
								NetworkStream stream = client.GetStream();
								StreamReader reader = new StreamReader(stream);
								string url = reader.ReadLine().Split(' ')[1];
								// Skips the headers up to the blank line that ends them; a request
								// body is never read.
								while (reader.ReadLine().Length > 0)
								{
								}
								string body;
								// When the lookup misses, body stays null, which selects 404 and
								// an empty body.
								byte[] bytes = Encoding.ASCII.GetBytes(site.TryGetValue(url, out body) ? body : "");
								byte[] head = Encoding.ASCII.GetBytes(string.Format("HTTP/1.1 {0}\r\nContent-Length: {1}\r\nConnection: close\r\n\r\n", body == null ? "404 Not Found" : "200 OK", bytes.Length));
								stream.Write(head, 0, head.Length);
								stream.Write(bytes, 0, bytes.Length);
							}
						}
					}
					catch (SocketException)
					{
					}
				}) { IsBackground = true }.Start();
			}

			public void Dispose()
			{
				// Stopping the listener makes the blocked AcceptTcpClient throw SocketException,
				// which ends the background thread.
				_listener.Stop();
			}
		}
	}
}
