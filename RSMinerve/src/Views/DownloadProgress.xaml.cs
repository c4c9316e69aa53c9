/*
 * Shows a dialog that downloads a URI to a local file on a background worker, which the
 * constructor starts. Progress reaches the window through the dispatcher. The worker reads
 * 4096-byte chunks until the stream ends or the cancel flag is set, and then closes the window;
 * the closing handler turns the finish and canceled flags into DialogResult. Closing the window
 * during a download only sets the cancel flag and refuses the close, so the worker deletes the
 * partial file and closes the window itself.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows;
using System.ComponentModel;

namespace RSMinerve.Views
{
    /// <summary>
    /// Interaction logic for DownloadProgress.xaml
    /// </summary>
    public partial class DownloadProgress : IDisposable
    {
        /// <summary>
        /// There is one worker per dialog, released in Dispose.
        /// </summary>
        private readonly BackgroundWorker bgWorker = new BackgroundWorker();

        /// <summary>
        /// Download file
        /// </summary>
        private readonly Uri file;

        /// <summary>
        /// Local file
        /// </summary>
        private readonly string destination;

        /// <summary>
        /// Set by the worker on a normal end, so the next close returns true.
        /// </summary>
        private bool finish;

        /// <summary>
        /// Set on the UI thread by Window_Closing and checked by the worker before each chunk.
        /// </summary>
        private bool cancelDownload;

        /// <summary>
        /// Set by the worker after an error or a cancel, so the next close is allowed and returns
        /// false.
        /// </summary>
        private bool canceled;
        private bool disposed;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="downloadfile">File path to download</param>
        /// <param name="destination">Destionation file path</param>
        public DownloadProgress(Uri downloadfile, string destination)
        {
            InitializeComponent();
            this.file = downloadfile;
            this.destination = destination;

            bgWorker.DoWork += BackgroundWorker_DoWork;
            // The download starts from the constructor, before the window is shown. Each
            // Dispatcher.Invoke in the worker waits until the UI thread has run it.
            bgWorker.RunWorkerAsync();
        }

        public delegate void ChangeTextsSafe(long length, int position, int percent, double speed);

        /// <summary>
        /// Length, position and speed are received, but only the percent is displayed.
        /// </summary>
        public void ChangeTexts(long length, int position, int percent, double speed)
        {
            PercentTextBlock.Text = $@"{percent} %";
            ProgressBar.Value = percent;
        }

        public delegate void DownloadCompleteSafe(bool canceled);

        private void DownloadComplete(bool canceled)
        {
        }

        private void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            HttpWebResponse response;
            Stream readStream;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(this.file);
                response = (HttpWebResponse)request.GetResponse();
                readStream = response.GetResponseStream();
            }
            catch (Exception)
            {
                // On a request failure, the worker reports the error, marks the dialog canceled,
                // closes it, and then rethrows. BackgroundWorker keeps that exception as the work
                // result instead of crashing the UI thread.
                MessageBox.Show("An error occurred while downloading file. Possibe causes:\n"
                   + @"1) File doesn't exist" + "\n"
                   + @"2) Remote server error", "RS Minerve", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                Dispatcher.Invoke(new DownloadCompleteSafe(DownloadComplete), true);
                canceled = true;
                Application.Current.Dispatcher.Invoke(Close);
                throw;
            }

            if (readStream != null)
            {
                // ContentLength is -1 when the server does not send it. The percentage then stays
                // 0, as guarded below.
                long filesize = response.ContentLength;
                Dispatcher.Invoke(new ChangeTextsSafe(ChangeTexts), filesize, 0, 0, 0);

                var writeStream = new FileStream(destination, FileMode.Create);
                var currentSize = 0;

                var stopwatch = new Stopwatch();
                var speed = -1d;
                var count = 0;

                try
                {
                while (true)
                {
                    if (cancelDownload)
                    {
                        break;
                    }

                    stopwatch.Start();

                    var buffer = new byte[4096];
                    var fileSize = readStream.Read(buffer, 0, 4096);

                    currentSize += fileSize;
                    // For example, 2048 bytes read out of 4096 gives 50. The percentage is rounded
                    // to the nearest whole number.
                    var percentage = filesize > 0 ? Convert.ToInt32((double)currentSize / filesize * 100) : 0;

                    // Progress is reported before the end-of-stream check, so the final read of 0
                    // bytes still shows the completed percentage.
                    Dispatcher.Invoke(new ChangeTextsSafe(ChangeTexts), filesize, currentSize, percentage, speed);

                    if (fileSize == 0)
                    {
                        break;
                    }

                    writeStream.Write(buffer, 0, fileSize);

                    stopwatch.Stop();
                    count++;

                    // Every fifth chunk, speed is 20480 (5 × 4096) bytes divided by the seconds
                    // the stopwatch collected over those reads. For example, 200 ms gives 102400
                    // bytes per second. Reads can return fewer than 4096 bytes, so this is an
                    // estimate.
                    if (count >= 5)
                    {
                        speed = 0;
                        if (stopwatch.ElapsedMilliseconds != 0) speed = 20480 / (stopwatch.ElapsedMilliseconds / 1000.0);
                        stopwatch.Reset();
                        count = 0;

                    }
                }

                }
                finally
                {
                    // Streams and the response are closed even if a read or write throws.
                    readStream.Close();
                    writeStream.Close();
                    response.Close();
                }
            }

            if (cancelDownload)
            {
                // A canceled download leaves a partial file, so it is deleted before the dialog
                // closes.
                File.Delete(destination);
                Dispatcher.Invoke(new DownloadCompleteSafe(DownloadComplete), true);
                canceled = true;
                Application.Current.Dispatcher.Invoke(Close);
            }
            else
            {
                Dispatcher.Invoke(new DownloadCompleteSafe(DownloadComplete), false);
                finish = true;
                Application.Current.Dispatcher.Invoke(Close);
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (finish)
            {
                DialogResult = true;
            }
            else if (canceled)
            {
                DialogResult = false;
            }
            else
            {
                // The close is refused while the download runs. The worker sees the flag, cleans
                // up, and calls Close again, and by then canceled is true.
                cancelDownload = true;
                e.Cancel = true;
            }
            // The handler is detached on every closing attempt, including a refused one. A worker
            // that is already running is not affected.
            bgWorker.DoWork -= BackgroundWorker_DoWork;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only an explicit Dispose releases the worker. The finalizer passes false and only sets
        /// the flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                bgWorker.Dispose();
            }
            disposed = true;
        }

        ~DownloadProgress()
        {
            Dispose(false);
        }
    }
}
