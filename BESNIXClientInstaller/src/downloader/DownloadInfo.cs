/*
 * Holds the base address, file name and UI panel for one download, and joins the first two into
 * the full address to fetch. The constructor only assigns values, logging each one.
 */
namespace BESNIXClientInstaller.components.downloader
{
    using System;
    using log4net;

    public class DownloadInfo
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(DownloadInfo));
        public DownloadInfo( string url, string filename, BESNIXClientInstaller.ui.controls.DownloaderPanel p )
        {
            _log.Debug("entering constructor");
            try
            {
                DownloadUrl = url;
                _log.Debug(string.Format("setting DownloadUrl:{0}", DownloadUrl));

                Filename = filename;
                _log.Debug(string.Format("setting Filename:{0}", Filename));

                Panel = p;
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so construction never fails from here.
                _log.Error("error initializing DownloadInfo", ex);
            }          
            _log.Debug("exiting constructor");
        }

        public string DownloadUrl { get; set; }
        public string Filename { get; set; }
        public BESNIXClientInstaller.ui.controls.DownloaderPanel Panel { get; set; }
        /// <summary>
        /// Joins the parts with a single slash: DownloadUrl "base" and Filename "pkg.tgz" give
        /// "base/pkg.tgz". A trailing slash on DownloadUrl yields a double slash.
        /// </summary>
        public string FullDownloadUrl { get { return string.Format("{0}/{1}", DownloadUrl, Filename); } }
    }
}
