using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Windows.Forms;
using BESNIXClientInstaller.components;
using BESNIXClientInstaller.components.downloader;
using log4net;

namespace BESNIXClientInstaller.ui.controls {
    /// <summary>
    /// Shows one download: the file name and a progress bar that follows it.
    /// </summary>
    public class DownloaderPanel : FlowLayoutPanel
    {
        readonly ILog _log = LogManager.GetLogger(typeof(DownloaderPanel));

        /// <summary>
        /// Raised on the window's thread when the download ends; Error is set when it failed.
        /// </summary>
        public event AsyncCompletedEventHandler DownloadComplete;

        public ProgressBar Progress { get; private set; }

        public DownloaderPanel(string filename)
        {
            AutoSize = true;
            Progress = new ProgressBar { Width = 200 };
            Controls.Add(new Label { Text = filename, AutoSize = true });
            Controls.Add(Progress);
        }

        /// <summary>
        /// Downloads through GlobalInfo.WebClient, so the proxy setting applies.
        /// </summary>
        public void Start(DownloadInfo info)
        {
            _log.Info(string.Format("downloading {0}", info.FullDownloadUrl));
            WebClient wc = GlobalInfo.WebClient;
            wc.DownloadProgressChanged += delegate(object sender, DownloadProgressChangedEventArgs e) { Progress.Value = e.ProgressPercentage; };
            wc.DownloadFileCompleted += delegate(object sender, AsyncCompletedEventArgs e)
            {
                if (e.Error == null)
                {
                    Progress.Value = Progress.Maximum;
                }
                else
                {
                    _log.Error(string.Format("error downloading {0}", info.FullDownloadUrl), e.Error);
                    // Removed, so the next Install downloads it again instead of uploading it empty.
                    File.Delete(info.Filename);
                }
                DownloadComplete(this, e);
            };
            wc.DownloadFileAsync(new Uri(info.FullDownloadUrl), info.Filename);
        }
    }
}
