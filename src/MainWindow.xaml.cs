/*
 * Checks for and installs updates to StreamParty.exe in the working directory. On load it fetches
 * a version string from the configured update server and compares it with the executable's file
 * version. If they differ, or the executable is missing, it downloads a RAR package, shows
 * progress, then kills running StreamParty processes, extracts the package over the directory,
 * deletes it and starts the executable. One WebClient carries both requests, so all handlers are
 * wired in Window_Loaded before the first request. The Downloaded flag tells Window_Closed whether
 * to delete a leftover package.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Net;
using System.Diagnostics;
using System.IO;
using SharpCompress.Archives;
using SharpCompress.Archives.Rar;
using SharpCompress.Common;


namespace Update
{
    /// <summary>
    /// Logica di interazione per MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The version check raises only DownloadStringCompleted and the package download raises
        /// only DownloadFileCompleted, so sharing this client does not mix up the handlers.
        /// </summary>
        WebClient downloadFile = new WebClient();
        Uri VersionTxt = new Uri(System.Configuration.ConfigurationManager.AppSettings["UpdateServer"] + "version.txt");
        Uri FileUpdated = new Uri(System.Configuration.ConfigurationManager.AppSettings["UpdateServer"] + "StreamParty.rar");
        /// <summary>
        /// Becomes true when the version is current or an install finishes, and is cleared when the
        /// window closes mid-download; Window_Closed reads it to decide whether the package is
        /// leftover.
        /// </summary>
        Boolean Downloaded = false;
        /// <summary>
        /// These paths use the working directory at construction time, which need not be the
        /// updater's own folder.
        /// </summary>
        string FileStreamParty = Environment.CurrentDirectory + "\\StreamParty.exe";
        string PackageStreamParty = Environment.CurrentDirectory + "\\StreamParty.rar";
        string newpath = Environment.CurrentDirectory;
        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            //Check version
            downloadFile.DownloadStringCompleted += new DownloadStringCompletedEventHandler(VersionText);
            //Download progress
            downloadFile.DownloadProgressChanged += new DownloadProgressChangedEventHandler(DownloadingProgressChage);
            //When downloaded installupdate
            downloadFile.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(DownloadFile);
            //Start downloading
            downloadFile.DownloadStringAsync(VersionTxt);

        }
        void VersionText(object sender, DownloadStringCompletedEventArgs e)
        {
            try
            {
                if (File.Exists(FileStreamParty))
                {
                    FileVersionInfo versionProgram = FileVersionInfo.GetVersionInfo(FileStreamParty);
                    // Result throws if the request failed, so a server or network error lands in
                    // the catch below.
                    string versionText = e.Result;
                    if (versionProgram.FileVersion == versionText)
                    {
                        ProgressCkeckUpdate.IsIndeterminate = false;
                        DownloadText.Margin = new Thickness(85, 5, 0, 0);
                        DownloadText.TextAlignment = TextAlignment.Center;
                        DownloadText.VerticalAlignment = VerticalAlignment.Center;
                        DownloadText.Text = "Version is updated!";
                        Downloaded = true;
                    }
                    else
                    {
                        downloadfile();
                    }
                }
                else
                {
                    downloadfile();
                }
            }
            catch (Exception)
            {
                ProgressCkeckUpdate.IsIndeterminate = false;
                DownloadText.Margin = new Thickness(75, 5, 0, 0);
                DownloadText.TextAlignment = TextAlignment.Center;
                DownloadText.VerticalAlignment = VerticalAlignment.Center;
                DownloadText.Text = "Error checking update";
            }

        }

        private void downloadfile()
        {
            ProgressCkeckUpdate.Style = (Style)FindResource("MaterialDesignCircularProgressBar");
            ProgressCkeckUpdate.Value = 1;
            WriteDataTxt.Visibility = Visibility.Visible;
            DownloadText.Text = "Downloading the update... ";
            // The returned task is not awaited; success, cancellation and errors arrive through
            // the DownloadFile handler.
            downloadFile.DownloadFileTaskAsync(FileUpdated, PackageStreamParty);
        }
        void DownloadingProgressChage(object sender, DownloadProgressChangedEventArgs e)
        {
            ProgressCkeckUpdate.Value = e.ProgressPercentage;
            DownloadText.Text = "Downloading the update... " + e.ProgressPercentage + "%";
            // Integer division truncates to whole megabytes, e.g. 5,767,168 bytes shows as 5; an
            // unknown total (-1) shows as 0.
            WriteDataTxt.Text = "Writing " + e.BytesReceived / 1024 / 1024 + " of " + e.TotalBytesToReceive / 1024 / 1024 + " Mb";
        }

        void DownloadFile(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // Cancellation includes the CancelAsync issued when the window is closing.
            if (e.Cancelled || e.Error != null)
            {
                ProgressCkeckUpdate.IsIndeterminate = false;
                DownloadText.Text = "Error downloading update";
                return;
            }
            ProgressCkeckUpdate.IsIndeterminate = true;
            ProgressCkeckUpdate.Value = 0;
            ProgressCkeckUpdate.Style = (Style)FindResource("MaterialDesignCircularProgressBar");
            DownloadText.Text = "Installing update...";

            // Failures to kill a process are ignored so the install is still attempted; a file
            // that is still locked then makes extraction fail into the catch below.
            try
            {
                Process[] processes = Process.GetProcessesByName("StreamParty");
                foreach (Process proc in processes)
                {
                    proc.Kill();
                    proc.WaitForExit();
                }
            }
            catch (Exception){}
           
            try
            {
                installNewFiles();
            }
            catch (Exception)
            {
                ProgressCkeckUpdate.IsIndeterminate = false;
                DownloadText.Text = "Error installing update";
            }

        }

        private void installNewFiles()
        {
            using (var archive = RarArchive.Open(PackageStreamParty))
            {
                // Directory entries are skipped because ExtractFullPath recreates folders from
                // each file's path; Overwrite replaces existing files.
                foreach (var entry in archive.Entries.Where(entry => !entry.IsDirectory))
                {

                    entry.WriteToDirectory(newpath,
                    new ExtractionOptions()
                    {
                        ExtractFullPath = true,
                        Overwrite = true
                    });
                }
            }
            Downloaded = true;
            ProgressCkeckUpdate.IsIndeterminate = false;
            ProgressCkeckUpdate.Visibility = Visibility.Hidden;
            DownloadText.Margin = new Thickness(85, 5, 0, 0);
            WriteDataTxt.Visibility = Visibility.Hidden;
            DownloadText.TextAlignment = TextAlignment.Center;
            DownloadText.VerticalAlignment = VerticalAlignment.Center;
            if (File.Exists(PackageStreamParty))
            {
                File.Delete(PackageStreamParty);
            }
            DownloadText.Text = "Updated completed!";
            // If the package did not contain StreamParty.exe this throws, and the caller reports
            // an install error even though files were already extracted.
            Process.Start(FileStreamParty);
        }
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (downloadFile.IsBusy)
            {
                // Clearing the flag makes Window_Closed delete the partly downloaded package.
                Downloaded = false;
                downloadFile.CancelAsync();
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Deletes the package after a cancelled download or a failed install, since only an
            // up-to-date check or a finished install sets Downloaded.
            if ((Downloaded == false) && (File.Exists(PackageStreamParty)))
            {
                File.Delete(PackageStreamParty);
            }
        }
    }
}
