/*
 * Downloads one remote file into one local file from an HTTP, FTP or file URL. The constructor
 * probes the source once: a HEAD request for HTTP when asked, a file-size request for FTP, and a
 * plain request for file URLs. It keeps the probe response for its headers and length, then
 * creates the output file. The caller then asks for each segment in turn through the method that
 * matches the scheme. Each such call opens a fresh request, copies its stream into the shared
 * output stream through WriteToFile and records the outcome in the segment. Dispose closes the
 * probe response and the output file.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Cache;
using Torritix.Asimov.Logger;

namespace Torritix.Asimov.Transfer
{
    /// <summary>
    /// Handles the download of segment
    /// </summary>
    public class HttpWebRequestFileTransferOperation : IDisposable
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(HttpWebRequestFileTransferOperation));

        /// <summary>
        /// Opened once in the constructor and shared by every segment. Each write lands at the
        /// stream's current position, which then advances, so segments must be downloaded in file
        /// order.
        /// </summary>
        private readonly FileStream _fileStream;

        /// <summary>
        /// 100 * 1024 = 102400 bytes are read per loop pass in WriteToFile.
        /// </summary>
        private const int ReadBufferBytes = 100 * 1024;
        private const int ConnectionLimit = 5;
        /// <summary>
        /// Checked with Retry &gt; RetryCount, so a failing segment gets its first attempt plus two
        /// retries. Retry goes 0, 1, 2, and the fourth call sees 3 and returns.
        /// </summary>
        private const int RetryCount = 2;

        /// <summary>
        /// Timeouts in milliseconds (300000 is five minutes), applied only to the probe requests
        /// built in the constructor.
        /// </summary>
        private const int FileWebRequestTimeOut = 300000;
        private const int HttpWebRequestTimeOut = 300000;
        private const int FtpWebRequestTimeOut = 300000;

        private readonly string _url;
        /// <summary>
        /// Response of the probe request. It stays null for FTP, whose probe response is closed at
        /// once.
        /// </summary>
        private readonly WebResponse _res;

        private bool _stop;
        private readonly long FtpContentLength;
        /// <summary>
        /// Static, so every instance takes the same lock, although each keeps its own _stop flag.
        /// </summary>
        private static readonly object StopLock = new object();

        /// <summary>
        /// Read by WriteToFile between reads and set from the manager's CancelDownload and
        /// RetryDownload.
        /// </summary>
        internal bool Stop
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
        /// Checks whether the transfer supports partial or chunk download
        /// </summary>
        internal bool IsChunkDownloadSupported
        {
            get
            {
                // For FTP, _res is null, so the header lookup yields nothing and the comparison
                // fails, reporting chunking as unsupported. Only the exact value "bytes" turns it
                // on.
                if (Convert.ToString(_res?.Headers["Accept-Ranges"]) == "bytes") 
                { return true; }
                return false;
            }
        }

        /// <summary>
        /// File Size based on web response content length - HTTP / FILE 
        /// </summary>
        internal long FileSize => _res.ContentLength;

        /// <summary>
        /// File Size based on web response content length in case it is FTP
        /// </summary>
        internal long FtpFileSize => FtpContentLength;

        /// <summary>
        /// Handles HTTP web requests
        /// </summary>
        /// <param name="remoteUrl">Remote File Path</param>
        /// <param name="outputFile">Location where it is to be saved</param>
        /// <param name="proxy">Proxy objects with proxy address and credentails</param>
        /// <param name="appId">Application Id to set the user agent value</param>
        /// <param name="requestHead">To request for head</param>
        internal HttpWebRequestFileTransferOperation(string remoteUrl, string outputFile, WebProxy proxy, string appId,
            bool requestHead = false)
        {
            _url = remoteUrl;

            if (remoteUrl.StartsWith("file://"))
            {
                var fileRequest = (FileWebRequest)WebRequest.Create(_url);
                fileRequest.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                fileRequest.Timeout = FileWebRequestTimeOut;

                if (proxy != null)
                {
                    fileRequest.Proxy = proxy;
                }

                // For file URLs this response supplies the length read through FileSize.
                _res = fileRequest.GetResponse();
            }
            else if (remoteUrl.StartsWith("ftp://"))
            {
                var ftpRequest = (FtpWebRequest)WebRequest.Create(_url);
                ftpRequest.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                ftpRequest.Timeout = FtpWebRequestTimeOut;
                // Asks only for the size, so no file data is transferred here.
                ftpRequest.Method = WebRequestMethods.Ftp.GetFileSize;

                if (proxy != null)
                {
                    ftpRequest.Proxy = proxy;
                }
          
                // The length is copied out before the response is closed, so FtpFileSize stays
                // valid while _res remains null.
                var ftpResponse = (FtpWebResponse)ftpRequest.GetResponse();
                FtpContentLength = ftpResponse.ContentLength;
                ftpResponse.Close();
            }
            else
            {
                var webReq = (HttpWebRequest)WebRequest.Create(remoteUrl);
                // With requestHead the server returns only headers, such as the length and
                // Accept-Ranges, without a body. The manager passes true.
                webReq.Method = requestHead ? "HEAD" : "GET";
                webReq.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
                webReq.Timeout = HttpWebRequestTimeOut;
                webReq.UserAgent = appId;

                if (proxy != null)
                {
                    webReq.Proxy = proxy;
                }
                // Kept open until Dispose so its headers and length can be read later.
                _res = webReq.GetResponse();
            }

            try
            {
                // FileMode.Create makes a new file or empties an existing one, so earlier content
                // at this path is lost.
                _fileStream = new FileStream(outputFile, FileMode.Create);
            }
            catch (Exception)
            {
                // The constructor fails, so Dispose never runs; the response is closed here.
                _res?.Close();
                throw;
            }
        }

        /// <summary>
        /// Downloads the HTTP / HTTPS file stream
        /// </summary>
        /// <param name="segment">Segment Information</param>
        /// <param name="webProxy">Web Proxy Information</param>
        /// <param name="appId">Application Id to set the user agent value</param>
        /// <param name="customLogger">Custom Logger</param>
        internal void DownloadStream(HttpWebResponseSegment segment, WebProxy webProxy,string appId, ILog customLogger = null)
        {
            try
            {
                // Guards the recursive retries below. When it returns, the segment keeps the State
                // of the last failure.
                if (segment.Retry > RetryCount)
                {
                    LogManager.CustomLog(customLogger, Logger, logger => { logger.Error("DownLoad Retry Count exceeded, hence returning"); });
                    return;
                }

                var webReq = (HttpWebRequest)WebRequest.Create(_url);
                webReq.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
                // Caps simultaneous connections to this host at five for every request that shares
                // the same service point.
                webReq.ServicePoint.ConnectionLimit = ConnectionLimit;
                // Requests the inclusive byte range StartPosition to EndPosition. For example, 0
                // and 3145727 ask for the first 3145728 bytes.
                webReq.AddRange(segment.StartPosition, segment.EndPosition);
                
                if (webProxy != null)
                {
                    webReq.Proxy = webProxy;
                }
                webReq.UserAgent = appId;

                using (var webResp = (HttpWebResponse)webReq.GetResponse())
                {
                    using (var responseStream = webResp.GetResponseStream())
                    {
                        // Stored on the segment so WriteToFile can read it; the using block
                        // disposes it afterwards.
                        segment.SegmentStream = responseStream;

                        WriteToFile(segment, customLogger);
                        // Set once WriteToFile has returned.
                        segment.State = WebExceptionStatus.Success;
                    }
                }
            }
            catch (WebException wex)
            {
                LogManager.CustomLog(customLogger, Logger, logger => { logger.Error("DownLoad not successful. Status: " + wex.Status.ToString() + " Message: " + wex.Message); });
                segment.State = wex.Status;

                // Only connection, timeout and name-resolution failures are retried. Any other
                // status, such as a protocol error, stays in State and the method returns.
                if (wex.Status == WebExceptionStatus.ConnectFailure || wex.Status == WebExceptionStatus.Timeout || wex.Status == WebExceptionStatus.NameResolutionFailure)
                {
                    segment.Retry++;
                    LogManager.CustomLog(customLogger, Logger, logger => { logger.Error($"DownLoad not successful. Status :{wex.Status}. Retrying: {segment.Retry}"); });
                    // Retries by recursion with the same segment object, so Retry carries across
                    // attempts.
                    DownloadStream(segment, webProxy,appId, customLogger);
                }
            }
            catch (Exception ex)
            {
                // Failures other than web errors, such as a disk write error, become UnknownError
                // and are not retried.
                segment.State = WebExceptionStatus.UnknownError;

                LogManager.CustomLog(customLogger, Logger, logger => { logger.Error("DownLoad not successful. ",ex); });
            }
        }

        /// <summary>
        /// Downloads the Local/SMB File Stream
        /// </summary>
        /// <param name="segment">Segment Information</param>
        /// <param name="webProxy">Web Proxy Information</param>
        /// <param name="customLogger">Custom Logger</param>
        internal void DownloadLocalFileStream(HttpWebResponseSegment segment, WebProxy webProxy, ILog customLogger = null)
        {
            try
            {
                // Same retry limit as in DownloadStream.
                if (segment.Retry > RetryCount)
                {
                    LogManager.CustomLog(customLogger, Logger, logger => { logger.Error("DownLoad Retry Count exceeded, hence returning"); });
                    return;
                }

                // The whole file is fetched, and the segment's positions are not applied to this
                // request.
                var fileRequest = (FileWebRequest)WebRequest.Create(_url);
                fileRequest.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);

                if (webProxy != null)
                {
                    fileRequest.Proxy = webProxy;
                }

                using (var fileResponse = (FileWebResponse)fileRequest.GetResponse())
                {
                    using (var responseStream = fileResponse.GetResponseStream())
                    {
                        segment.SegmentStream = responseStream;

                        WriteToFile(segment, customLogger);
                        segment.State = WebExceptionStatus.Success;
                    }
                }
            }
            catch (WebException wex)
            {
                LogManager.CustomLog(customLogger, Logger, logger => { logger.Error("DownLoad not successful. Status: " + wex.Status.ToString() + " Message: " + wex.Message); });
                segment.State = wex.Status;

                // Same retry rule as DownloadStream: only these three statuses recurse.
                if (wex.Status == WebExceptionStatus.ConnectFailure || wex.Status == WebExceptionStatus.Timeout || wex.Status == WebExceptionStatus.NameResolutionFailure)
                {
                    segment.Retry++;
                    LogManager.CustomLog(customLogger, Logger, logger => { logger.Error($"DownLoad not successful. Status :{wex.Status}. Retrying: {segment.Retry}"); });
                    DownloadLocalFileStream(segment, webProxy, customLogger);
                }
            }
            catch (Exception ex)
            {
                segment.State = WebExceptionStatus.UnknownError;

                LogManager.CustomLog(customLogger, Logger, logger => { logger.Error("DownLoad not successful. ", ex); });
            }
        }

        /// <summary>
        /// Downloads the FTP File Stream
        /// </summary>
        /// <param name="segment">Segment Information</param>
        /// <param name="webProxy">Web Proxy Information</param>
        /// <param name="customLogger">Custom Logger</param>
        internal void DownloadFtpFileStream(HttpWebResponseSegment segment, WebProxy webProxy, ILog customLogger = null)
        {
            try
            {
                if (segment.Retry > RetryCount) 
                {
                    LogManager.CustomLog(customLogger, Logger, logger => { logger.Error("DownLoad Retry Count exceeded, hence returning"); });
                    return;
                }

                var ftpwebReq = (FtpWebRequest)WebRequest.Create(_url);
                ftpwebReq.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                // Downloads the whole file in one request, and the segment's positions are not
                // sent.
                ftpwebReq.Method = WebRequestMethods.Ftp.DownloadFile;

                if (webProxy != null)
                {
                    ftpwebReq.Proxy = webProxy;
                }

                using (var webResp = (FtpWebResponse)ftpwebReq.GetResponse())
                {
                    using (var responseStream = webResp.GetResponseStream())
                    {
                        segment.SegmentStream = responseStream;

                        WriteToFile(segment, customLogger);
                        segment.State = WebExceptionStatus.Success;
                    }
                }
            }
            catch (WebException wex)
            {
                LogManager.CustomLog(customLogger, Logger, logger => { logger.Error("DownLoad not successful. Status: " + wex.Status.ToString() + " Message: " + wex.Message);});
                segment.State = wex.Status;

                // Same retry rule as DownloadStream.
                if (wex.Status == WebExceptionStatus.ConnectFailure || wex.Status == WebExceptionStatus.Timeout || wex.Status == WebExceptionStatus.NameResolutionFailure)
                {
                    segment.Retry++;
                    LogManager.CustomLog(customLogger, Logger, logger => { logger.Error($"DownLoad not successful. Status :{wex.Status}. Retrying: {segment.Retry}"); });
                    DownloadFtpFileStream(segment, webProxy, customLogger);
                }
            }
            catch (Exception ex)
            {
                segment.State = WebExceptionStatus.UnknownError;

                LogManager.CustomLog(customLogger, Logger, logger => { logger.Error("DownLoad not successful. ",ex); });
            }
        }

        /// <summary>
        /// This method disposes the object
        /// </summary>
        public void Dispose()
        {
            // The probe response is null for FTP. Closing the file stream flushes its buffered
            // bytes to disk.
            _res?.Close();
            _fileStream?.Close();
        }

        /// <summary>
        /// Writes the web response stream to the file
        /// </summary>
        /// <param name="segment">Web response segment</param>
        /// <param name="customLogger">Custom Logger</param>
        private void WriteToFile(HttpWebResponseSegment segment, ILog customLogger = null)
        {
            // A fresh buffer is allocated on each call.
            byte[] data = new byte[ReadBufferBytes];
            var bytesRead = 0;

            // Read returns 0 only at the end of the stream, which ends the loop. A shorter
            // positive count is written as it is.
            while ((bytesRead = segment.SegmentStream.Read(data, 0, data.Length)) > 0)
            {
                // Checked after each read, so on cancel the bytes just read are not written and
                // the file ends at the last completed write.
                if (Stop)
                {
                    LogManager.CustomLog(customLogger, Logger, logger => { logger.Error("Canceling Download"); });
                    return;
                }

                _fileStream.Write(data, 0, bytesRead);
            }
        }
    }
}
