using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Asimov.Logger;
using Torritix.Asimov.Protection;
using Torritix.Asimov.Update;


namespace Torritix.Asimov.Transfer
{
    /// <summary>
    /// Manages file downloads
    /// </summary>
    public class HttpWebRequestFileTransferManager : IHttpWebRequestFileTransferManager
    {
        /// <summary>
        /// Shared by every instance because the last started operation and the stop flag are static;
        /// CancelDownload and RetryDownload act on whichever download ran last.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof(HttpWebRequestFileTransferManager));
        private static readonly object StopLock = new object();
        private List<HttpWebResponseSegment> _segments;
        /// <summary>
        /// Static so that the static CancelDownload can reach it; it holds the last started
        /// download, while each manager works on and disposes its own operation.
        /// </summary>
        private static HttpWebRequestFileTransferOperation _downLoader;
        private HttpWebRequestFileTransferOperation _operation;
        private long _startPosition;
        private long _endPosition;
        private static bool _stop;

        private const int _50MB = 52428800;
        private const int _15MB = 15728640;
        private const int _10MB = 10485760;
        private const int _5MB = 5242880;
        private const int _3MB = 3145728;

        /// <summary>
        /// Read and written under StopLock so a cancel from another thread is seen by the segment
        /// loop in DownLoad.
        /// </summary>
        private static bool StopDownload
        {
            get
            {
                lock (StopLock)
                {
                    return _stop;
                }
            }
            set
            {
                lock (StopLock)
                {
                    _stop = value;
                }
            }
        }

        /// <summary>
        /// Cancels the File Download
        /// </summary>
        public static void CancelDownload()
        {
            // The manager flag stops the segment loop before the next segment, while the operation
            // flag ends the copy of the segment in progress at its next buffer read.
            StopDownload = true;

            if (_downLoader != null)
            {
                _downLoader.Stop = true;
            }
        }

        /// <summary>
        /// Resets the cancel flags so that the download can be retried
        /// </summary>
        public static void RetryDownload()
        {
            // Both flags must be cleared, since a set operation flag makes WriteToFile return
            // without writing.
            StopDownload = false;

            if (_downLoader != null)
            {
                _downLoader.Stop = false;
            }       
        }

        /// <summary>
        /// DownLoads the file from web or from local path based on remote URL
        /// </summary>
        /// <remarks>
        /// Downloads remote file
        /// caller is responsible for delete the local file
        /// </remarks>
        /// <param name="appName">Application Name (Used to specify User Agent for HTTP)</param>
        /// <param name="remote">The remote file </param>
        /// <param name="local">The local path</param>
        /// <param name="proxyInfo">The proxy Information, can be null</param>        
        /// <param name="cancellationToken">cancellationToken</param>
        /// <param name="useLongTimeOut">Not used</param>
        /// <param name="interruptFunction">Will be called for each segement to be downloaded</param>
        /// <param name="customLogger">Custom Logger</param>
        /// <returns>The status of the transfer.</returns>
        public WebExceptionStatus DownLoad(string appName, Uri remote, string local, ProxyInfo proxyInfo = null,
            CancellationToken? cancellationToken = null, bool useLongTimeOut = false, 
            Action<IFileTransferOperation> interruptFunction = null,  ILog customLogger = null)
        {
            WebProxy webProxy = null;

            // When fallback to a direct connection is requested, no proxy is built, even if an
            // address is given.
            if ((proxyInfo?.Address != null) && (!proxyInfo.ProxyFallbackToDirectConnection))
            {
                webProxy = new WebProxy(proxyInfo.Address);

                ProxyCredential credential = proxyInfo.Credential;
                if (credential != null)
                {
                    // The stored password is kept protected and only unprotected here, for the
                    // credential handed to the proxy.
                    var pwd = ProtectionUtil.Unprotect(credential.EncryptedCredential);
                    webProxy.Credentials = new NetworkCredential(credential.UserName, pwd, credential.Domain);
                }
            }

            // Throws before any network work when the remote URI is null or the local path is
            // empty, and creates the target directory if it is missing.
            CheckBeforeDownload(remote, local);

            // Cleared on every call, so a cancel issued before DownLoad starts is lost.
            StopDownload = false;
            long transferedBytes = 0;
            long remoteContentSize = 0;
            var status = WebExceptionStatus.Success;

            try
            {
                // The constructor already contacts the server to learn the size and range support,
                // and it creates or truncates the local file.
                _downLoader = _operation = new HttpWebRequestFileTransferOperation(remote.ToString(), local, webProxy, appName, true);

                //Logging files currently transferred
                LogManager.CustomLog(customLogger, Logger, logger => { logger.Info($"Starting Download of : {remote}"); });

                // Checked before the FTP test because a file URI can also point at a share.
                var localFile = remote.IsFile;
                var ftp = remote.Scheme == Uri.UriSchemeFtp;
                if (ftp)
                {
                    remoteContentSize = _operation.FtpFileSize;
                }
                else
                {
                    remoteContentSize = _operation.FileSize;
                }

                // Must run after the operation exists, because the split depends on its range
                // support.
                DetermineNumberOfSegments(remoteContentSize, customLogger);
                foreach (HttpWebResponseSegment segment in _segments)
                {
                    // The token is only polled between segments; a cancel during a segment takes
                    // effect once that segment has finished.
                    if (cancellationToken?.IsCancellationRequested == true) 
                    {
                        StopDownload = true;
                    }

                    if (StopDownload)
                    {
                        LogManager.CustomLog(customLogger, Logger, logger => { logger.Info("User Aborted Download....."); });
                        CancelDownload();
                        status = WebExceptionStatus.RequestCanceled;
                        return status;
                    }

                    if (localFile)
                    {
                        _operation.DownloadLocalFileStream(segment, webProxy, customLogger);
                    }
                    else if (ftp)
                    {
                        _operation.DownloadFtpFileStream(segment, webProxy, customLogger);
                    }
                    else
                    {
                        _operation.DownloadStream(segment, webProxy, appName, customLogger);
                    }

                    // The first failed segment ends the download, and the bytes already written
                    // remain in the local file.
                    if (segment.State != WebExceptionStatus.Success)
                    {
                        return segment.State;
                    }

                    // Positions are inclusive; a single segment ends at the content length, one
                    // past the last byte, so the count stops at the content size.
                    transferedBytes += Math.Min(segment.EndPosition + 1, remoteContentSize) - segment.StartPosition;
                    //Invoke segment function
                    interruptFunction?.Invoke(new HttpWebRequestTransferProgress(remote, local,
                        remoteContentSize, transferedBytes));
                }

            }
            catch (WebException wex)
            {
                status = WebExceptionHandling(wex, customLogger);

                // Only timeouts and name resolution failures are rethrown as a network error;
                // other web errors come back as a status.
                if (wex.Status == WebExceptionStatus.Timeout || wex.Status == WebExceptionStatus.NameResolutionFailure)
                {
                    throw new RemoteDownloadException(
                        $"Communication with the remote host {remote.Host}:{remote.Port} failed, maybe there is no network",
                        wex);
                }
            }
            catch (Exception ex)
            {
                LogManager.CustomLog(customLogger, Logger, logger => { logger.Error("Error occurred while downloading file. ", ex); });
                status = WebExceptionStatus.UnknownError;
            }
            finally
            {
                // Closes the size response and the local file on every path, including the early
                // returns for cancel and failed segments.
                _operation?.Dispose();
            }

            return status;
        }

        /// <summary>
        /// Logs Web Exceptions
        /// </summary>
        /// <param name="wex">Web Response Exception</param>
        /// <param name="customLogger">Custom Logger</param>
        /// <returns>Returns Web Exception of the Web Request</returns>
        public WebExceptionStatus WebExceptionHandling(WebException wex , ILog customLogger = null)
        {
            // Null when the failure happened before any response arrived, for example a refused
            // connection.
            HttpWebResponse webResponse = wex.Response as HttpWebResponse;

            if (webResponse == null)
            {
                //Error occured while connecting hence response is null
                LogManager.CustomLog(customLogger, Logger, logger =>
                {
                    logger?.Error("Error occurred while connecting : " + wex.Message);
                });
            }
            else
            {
                LogManager.CustomLog(customLogger, Logger, logger => { logger.Error("Error occurred while downloading file."); });
                LogManager.CustomLog(customLogger, Logger, logger => { logger.Error("Web exception message : " + wex.Message);});
                LogManager.CustomLog(customLogger, Logger, logger => { logger.Error($"Web exception status : {wex.Status}"); });
                LogManager.CustomLog(customLogger, Logger, logger => { logger.Error($"Http web response status code: {webResponse.StatusCode}"); });
            }
            return wex.Status;
        }

        #region IFileTransferManager
        public Task<IFileTransferOperation> CreateOperationAsync(Uri remoteUri, string localPathName,
            IProgress<IFileTransferOperation> progress)
        {
            throw new NotSupportedException();
        }

        public Task<IReadOnlyList<ITransferOperation>> GetOperationListAsync()
        {
            throw new NotSupportedException();
        }
        #endregion


        public void Dispose()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Determines the number of segment to download in case of HTTPs or FTP protocol. 
        /// In case of local file, this is one.
        /// </summary>
        /// <param name="totalFileSize">Total file size calculated</param>
        /// <param name="customLogger">Custom Logger</param>
        /// <returns>Single Segment Size</returns>
        private int DetermineSingleSegmentSize(long totalFileSize, ILog customLogger = null)
        {
            // Example: 60 MB gets 10 MB pieces, 20 MB gets 5 MB pieces and 12 MB gets 3 MB pieces.
            var singleSegmentSize = _3MB;

            if (totalFileSize >= _50MB)
            {
                singleSegmentSize = _10MB;
            }
            else if (totalFileSize >= _15MB)
            {
                singleSegmentSize = _5MB;
            }

            LogManager.CustomLog(customLogger, Logger, logger => { logger.Debug("Single Segment Size " + singleSegmentSize + " bytes..."); });
            return singleSegmentSize;
        }

        /// <summary>
        /// Determines the Number of Segment for downloading the file. This is done based on the file size.
        /// </summary>
        /// <param name="fileSize">File Size</param>
        /// <param name="customLogger">Custom Logger</param>
        private void DetermineNumberOfSegments(long fileSize, ILog customLogger = null)
        {
            LogManager.CustomLog(customLogger, Logger, logger => { logger.Info($"Determining the number of segment. Content length is : {fileSize} bytes"); });

            var singleSegmentSize = DetermineSingleSegmentSize(fileSize, customLogger); 
            // Example: 7,000,000 bytes with 3,145,728-byte pieces give 2 full pieces and a
            // remainder of 708,544 bytes.
            var segmentCount = fileSize/singleSegmentSize;
            var remainSegmentCount = fileSize%singleSegmentSize;

            _startPosition = 0;
            _endPosition = singleSegmentSize - 1;
            _segments = new List<HttpWebResponseSegment>();

            // Without Accept-Ranges set to bytes, the whole file is fetched as a single segment.
            if (!_operation.IsChunkDownloadSupported)
            {
                LogManager.CustomLog(customLogger, Logger, logger => { logger.Debug("Chunk download not supported"); });

                segmentCount = 1;
                remainSegmentCount = 0;
                // The end position is the content length here, and ranges are not used for FTP or
                // file downloads.
                _endPosition = fileSize;
            }

            for (var i = 0; i < segmentCount; i++)
            {
                // Each segment holds singleSegmentSize bytes, bounds inclusive; each later segment
                // starts one byte after the previous end.
                var segment = new HttpWebResponseSegment { StartPosition = _startPosition, EndPosition = _endPosition };
                _segments.Add(segment);
                _startPosition = _endPosition + 1;
                _endPosition += singleSegmentSize;
            }

            if (remainSegmentCount > 0)
            {
                // The last segment holds the remaining bytes and ends at the last byte of the file.
                var remain = new HttpWebResponseSegment { StartPosition = _startPosition, EndPosition = _startPosition + remainSegmentCount - 1 };
                _segments.Add(remain);
            }

            LogManager.CustomLog(customLogger, Logger, logger => { logger.Debug("Number of segment : " + Convert.ToString(_segments.Count)); });
        }

        /// <summary>
        /// Checks before download, validates url and local path
        /// </summary>
        /// <param name="remoteUri">The remote file </param>
        /// <param name="localPathName">The local path</param>
        private void CheckBeforeDownload(Uri remoteUri, string localPathName)
        {
            if (remoteUri == null)
            {
                throw new ArgumentException("The remote URI cannot be null");
            }
            if (String.IsNullOrEmpty(localPathName))
            {
                throw new ArgumentException("The local path cannot be empty");
            }
            // Null for a root path, in which case no directory is created.
            var directoryPath = System.IO.Path.GetDirectoryName(localPathName);

            if (!System.IO.Directory.Exists(directoryPath))
            {
                if (directoryPath != null) System.IO.Directory.CreateDirectory(directoryPath);
            }
        }
    }
}
