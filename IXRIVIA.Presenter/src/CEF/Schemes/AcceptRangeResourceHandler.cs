/*
 * Serves one local file to CefSharp for a single request, sending either the whole file or one
 * byte range so media can seek. A new handler is built for each request. Open reads the Range
 * header and opens the file, and GetResponseHeaders then chooses status 200, 206 or 416. For a 206
 * reply, TryGetRangeHeader moves the stream to the range start and sets _endPosition. Skip and
 * Read then move through the shared stream, with Read stopping at _endPosition, and Dispose closes
 * the stream.
 */
using CefSharp;
using CefSharp.Callback;
using Microsoft.Extensions.Logging;
using IXRIVIA.Helpers;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Threading;

namespace IXRIVIA.CEF.Schemes
{
    internal class AcceptRangeResourceHandler : IResourceHandler
    {
        /// <summary>
        /// Shared by every instance and incremented with Interlocked in the constructor, so
        /// handlers created at the same time on different threads still log distinct IDs.
        /// </summary>
        static long _requestCounter;
        readonly ILogger _logger = LogManager.Factory.CreateLogger<AcceptRangeResourceHandler>();
        /// <summary>
        /// Scratch array that Read fills from the file before copying into CEF's output stream; it
        /// is kept between calls so it is not reallocated for every chunk.
        /// </summary>
        byte[] _tempBuffer;
        readonly FileInfo _fileInfo;
        readonly long _requestId;
        string _rangeHeader;
        bool _isRangeRequest;
        readonly string _mimeType;
        Stream _stream;
        /// <summary>
        /// Exclusive stop offset for Read; it stays at long.MaxValue unless a range is accepted, so
        /// a full-file response reads until the stream runs dry.
        /// </summary>
        long _endPosition = long.MaxValue;

        public AcceptRangeResourceHandler(string fileName)
        {
            // assign a new request ID
            _requestId = Interlocked.Increment(ref _requestCounter);
            if (_logger.IsEnabled(LogLevel.Debug))
                _logger.LogDebug($"{nameof(AcceptRangeResourceHandler)}[{_requestId}]: created for file {fileName}");
            _fileInfo = new FileInfo(fileName);
            _mimeType = Mimetypes.GetMimeType(_fileInfo.Extension);
        }

        bool IResourceHandler.Open(IRequest request, out bool handleRequest, ICallback callback)
        {
            // With handleRequest set to true and a true return, CEF treats the request as handled
            // at once and the callback is not needed.
            handleRequest = true;
            _rangeHeader = request.GetHeaderByName("Range");
            // Any non-empty Range header sends GetResponseHeaders down the partial-content path.
            _isRangeRequest = !string.IsNullOrEmpty(_rangeHeader);
            if (_logger.IsEnabled(LogLevel.Debug))
                _logger.LogDebug($"{nameof(AcceptRangeResourceHandler)}[{_requestId}]: {nameof(_rangeHeader)}={_rangeHeader}, _isRangeReuqest={_isRangeRequest}");
            // The file is opened here rather than in the constructor, so the handle lives only
            // from Open until Dispose, and a file removed after the scheme's existence check fails
            // at this point.
            _stream = _fileInfo.OpenRead();
            return true;
        }

        void IResourceHandler.GetResponseHeaders(IResponse response, out long responseLength, out string redirectUrl)
        {
            redirectUrl = null;
            if (_isRangeRequest)
            {
                // Partial responses do not repeat Accept-Ranges; the "R" format writes the dates
                // in RFC 1123 form.
                var headers = new NameValueCollection
                {
                    { "Date", DateTime.Now.ToString("R") },
                    { "Last-Modified", _fileInfo.LastWriteTime.ToString("R") },
                    { "Content-Type", _mimeType },
                };
                // A false result, such as for an empty file or a start past the end, leads to the
                // 416 branch below.
                if (TryGetRangeHeader(out var contentRange, out int contentLength))
                {
                    headers.Add("Content-Length", contentLength.ToString());
                    headers.Add("Content-Range", contentRange);
                    // Matches the Content-Length header, so CEF expects exactly the bytes Read
                    // produces before it reaches _endPosition.
                    responseLength = contentLength;
                    response.MimeType = _mimeType;
                    response.Headers = headers;
                    response.StatusCode = (int)System.Net.HttpStatusCode.PartialContent;
                    response.StatusText = "Partial Content";
                    if (_logger.IsEnabled(LogLevel.Debug))
                    {
                        _logger.LogDebug($"{nameof(AcceptRangeResourceHandler)}[{_requestId}]: response rendered for partial request; {nameof(contentLength)}={contentLength}, " +
                            $"{nameof(response.MimeType)}={_mimeType}, {nameof(response.StatusCode)}={System.Net.HttpStatusCode.PartialContent}, {nameof(response.StatusText)}={response.StatusText}, {nameof(response.Headers)}={headers.SerializeToString()}");
                    }
                }
                else
                {
                    // A length of -1 tells CEF the length is unknown, so it keeps calling Read
                    // until Read returns false.
                    responseLength = -1;
                    response.MimeType = _mimeType;
                    response.Headers = headers;
                    response.StatusCode = (int)System.Net.HttpStatusCode.RequestedRangeNotSatisfiable;
                    response.StatusText = "Requested Range Not Satisfiable";
                    if (_logger.IsEnabled(LogLevel.Debug))
                    {
                        _logger.LogDebug($"{nameof(AcceptRangeResourceHandler)}[{_requestId}]: response rendered for partial request; contentLength=-1, " +
                            $"{nameof(response.MimeType)}={_mimeType}, {nameof(response.StatusCode)}={System.Net.HttpStatusCode.RequestedRangeNotSatisfiable}, {nameof(response.StatusText)}={response.StatusText}, {nameof(response.Headers)}={headers.SerializeToString()}");
                    }
                }
            }
            else
            {
                // Accept-Ranges advertises byte ranges, so a client such as a media element can
                // come back with a Range header for a later part of the file.
                var headers = new NameValueCollection
                {
                    { "Accept-Ranges", "bytes" },
                    { "Date", DateTime.Now.ToString("R") },
                    { "Last-Modified", _fileInfo.LastWriteTime.ToString("R") },
                    { "Content-Length", _fileInfo.Length.ToString() },
                    { "Content-Type", _mimeType },
                };
                // The whole file is sent, so the length is the file size and _endPosition keeps
                // its default.
                responseLength = _fileInfo.Length;
                response.StatusCode = (int)System.Net.HttpStatusCode.OK;
                response.StatusText = "OK";
                response.Headers = headers;
                response.MimeType = _mimeType;
                if (_logger.IsEnabled(LogLevel.Debug))
                {
                    _logger.LogDebug($"{nameof(AcceptRangeResourceHandler)}[{_requestId}]: response rendered for initial range request; contentLength=-1, " +
                        $"{nameof(response.MimeType)}={_mimeType}, {nameof(response.StatusCode)}={System.Net.HttpStatusCode.OK}, {nameof(response.StatusText)}={response.StatusText}, {nameof(response.Headers)}={headers.SerializeToString()}");
                }
            }
        }

        /// <summary>
        /// Parses a header of the form "bytes=start-end" and moves the stream to the start. A
        /// missing start counts as 0, and a missing, zero or too large end means the last byte. For
        /// example, "bytes=100-" on a 1000-byte file gives "bytes 100-999/1000" with a length of 900.
        /// </summary>
        private bool TryGetRangeHeader(out string contentRange, out int contentLength)
        {
            contentRange = "";
            contentLength = 0;
            // Range: bytes=<range-start>-<range-end>
            var rangeValues = _rangeHeader.Substring(6).Split('-');
            var rangeStart = string.IsNullOrEmpty(rangeValues[0]) ? 0 : int.Parse(rangeValues[0]);
            var rangeEnd = string.IsNullOrEmpty(rangeValues[1]) ? 0 : int.Parse(rangeValues[1]);
            var fileSize = (int)_stream.Length;
            // An empty file has no byte a range could point at, so any range is refused.
            if (fileSize == 0)
                return false;
            if (rangeEnd == 0 || rangeEnd >= fileSize)
                rangeEnd = fileSize - 1;
            // For example, "bytes=800-100" on a 1000-byte file gives start 800 and end 100, so the
            // request is refused with 416.
            if (rangeStart > rangeEnd)
                return false;
            // Open has just opened the stream at 0, so a range starting at 0 needs no seek.
            if (rangeStart != _stream.Position)
                _stream.Seek(rangeStart, SeekOrigin.Begin);
            contentRange = "bytes " + rangeStart + "-" + rangeEnd + "/" + fileSize;
            // The length runs to the end the header asks for, where Read stops.
            contentLength = rangeEnd - rangeStart + 1;
            // With "bytes=0-499" the end is 499 and _endPosition becomes 500, the first offset
            // Read must not copy.
            _endPosition = rangeEnd + 1;
            return true;
        }

        bool IResourceHandler.Skip(long bytesToSkip, out long bytesSkipped, IResourceSkipCallback callback)
        {
            if (_stream == null || !_stream.CanSeek)
            {
                // A negative skipped count together with a false return reports the skip to CEF as
                // failed.
                bytesSkipped = -2;
                if (_logger.IsEnabled(LogLevel.Debug))
                    _logger.LogDebug($"{nameof(AcceptRangeResourceHandler)}[{_requestId}]: failed to skip {bytesToSkip} byte(s) because stream is closed or not seekable");
                return false;
            }
            else if (_stream.Position == _stream.Length - 1)
            {
                bytesSkipped = 0;
                if (_logger.IsEnabled(LogLevel.Debug))
                    _logger.LogDebug($"{nameof(AcceptRangeResourceHandler)}[{_requestId}]: failed to skip {bytesToSkip} byte(s) because the stream is already at the EOF");
                return true;
            }
            else
            {
                var initialPosition = _stream.Position;
                // Seeks relative to the current position; the skipped count comes from the
                // positions before and after, so it reflects where the stream actually landed.
                var newPosition = _stream.Seek(bytesToSkip, SeekOrigin.Current);
                bytesSkipped = newPosition - initialPosition;
                if (_logger.IsEnabled(LogLevel.Debug))
                    _logger.LogDebug($"{nameof(AcceptRangeResourceHandler)}[{_requestId}]: skipped {bytesSkipped} byte(s) of requested {bytesToSkip} byte(s)");
                return true;
            }
        }

        bool IResourceHandler.Read(Stream dataOut, out int bytesRead, IResourceReadCallback callback)
        {
            bytesRead = 0;
            // The read finishes synchronously within this call, so the callback meant for a later
            // completion is released straight away.
            callback.Dispose();

            if (_stream == null)
            {
                if (_logger.IsEnabled(LogLevel.Debug))
                    _logger.LogDebug($"{nameof(AcceptRangeResourceHandler)}[{_requestId}]: failed to read {dataOut.Length} byte(s) because stream is closed");
                return false;
            }

            // The buffer only ever grows; it is reused while it is at least as large as the output
            // stream CEF offers, and a read never takes more than that output can hold.
            if (_tempBuffer == null || _tempBuffer.Length < dataOut.Length)
            {
                if (_logger.IsEnabled(LogLevel.Debug))
                    _logger.LogDebug($"{nameof(AcceptRangeResourceHandler)}[{_requestId}]: allocating new temporary buffer of size {dataOut.Length}");
                _tempBuffer = new byte[dataOut.Length];
            }

            // Reads at most what fits in dataOut and what is left before _endPosition; with
            // _endPosition 500, position 400 and a 65536-byte output, 100 bytes are read and the
            // next call reads 0.
            bytesRead = _stream.Read(_tempBuffer, 0, (int)Math.Min(dataOut.Length, _endPosition - _stream.Position));
            if (_logger.IsEnabled(LogLevel.Debug))
                _logger.LogTrace($"{nameof(AcceptRangeResourceHandler)}[{_requestId}]: read {bytesRead} byte(s) of requested {dataOut.Length} byte(s)");
            if (bytesRead == 0)
            {
                if (_logger.IsEnabled(LogLevel.Debug))
                    _logger.LogDebug($"{nameof(AcceptRangeResourceHandler)}[{_requestId}]: no more bytes left to read; signalling response completion by setting {nameof(bytesRead)}=0 and returning false");
                // In CefSharp, a false return with zero bytes read marks the response as complete.
                return false;
            }

            if (_logger.IsEnabled(LogLevel.Debug))
                _logger.LogTrace($"{nameof(AcceptRangeResourceHandler)}[{_requestId}]: writing {bytesRead} bytes to dataOut buffer");
            dataOut.Write(_tempBuffer, 0, bytesRead);
            return bytesRead > 0;
        }

        void IResourceHandler.Cancel()
        {
        }

        void IDisposable.Dispose()
        {
            if (_logger.IsEnabled(LogLevel.Debug))
                _logger.LogDebug($"{nameof(AcceptRangeResourceHandler)}[{_requestId}]: disposing of handler");
            // Setting the stream to null sends any later Read or Skip into its closed-stream
            // branch instead of touching a disposed object.
            _stream?.Dispose();
            _stream = null;
            _tempBuffer = null;
        }

        /// <summary>
        /// Open already handles the request, so these entry points report no data and no handling.
        /// </summary>
        bool IResourceHandler.ReadResponse(Stream dataOut, out int bytesRead, ICallback callback)
        {
            bytesRead = 0;
            return false;
        }

        bool IResourceHandler.ProcessRequest(IRequest request, ICallback callback)
        {
            return false;
        }
    }
}
