using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace LyricVideoStudio.Utilities
{
    /// <summary>
    /// Extension to the HttpClient object with the goal of allowing to download files.
    /// </summary>
    public static class HttpClientExtensions
    {
        /// <summary>
        /// Downloads the content from the HTTP response to that URI as an asynchronous operation.
        /// </summary>
        /// <remarks>
        /// This method currently uses <see cref="HttpCompletionOption.ResponseHeadersRead"/> while getting a response message to allow for streaming (as opposed to buffering) the response content.
        /// </remarks>
        /// <param name="client">The client</param>
        /// <param name="requestUri">An System.Uri representing the URI the request is sent to.</param>
        /// <param name="destination">A <see cref="Stream"/> to write the downloaded file to.</param>
        /// <param name="progress">An instance of <see cref="IProgress{T}"/> (I.E <see cref="Progress{T}"/>) to report the progress of the download.</param>
        /// <param name="cancellationToken">The cancellation token to cancel the operation.</param>
        /// <returns>A Task result with a string to know if the program was succesful or not
        /// </returns>
        public static async Task<string> DownloadAsync(this HttpClient client, string requestUri, Stream destination, IProgress<float> progress = null, CancellationToken cancellationToken = default)
        {
            // Any failure, including cancellation, is caught below and its message returned, so
            // callers get an empty string on success and never see an exception.
            try
            {
                using (var response = await client.GetAsync(requestUri, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    var contentLength = response.Content.Headers.ContentLength;

                    using (var download = await response.Content.ReadAsStreamAsync(cancellationToken))
                    {
                        // no progress... no contentLength... very sad
                        if (progress is null || !contentLength.HasValue)
                        {
                            // Without a sink or a known length there is nothing to divide by, so
                            // the plain copy runs and no progress is reported at all.
                            await download.CopyToAsync(destination);
                            return "";
                        }
                        // Such progress and contentLength much reporting Wow!
                        var relativeProgress = new Progress<long>(totalBytes => progress.Report((float)totalBytes / contentLength.Value));
                        // Progress is reported as a fraction of the header length, e.g. 2048 of
                        // 8192 bytes reports 0.25; it can pass 1 if the body is longer than
                        // announced.
                        await download.CopyToAsync(destination, 4096, relativeProgress, cancellationToken);
                        // Forces a final 1 so listeners see completion even when the last chunk
                        // report fell short.
                        progress.Report(1);
                    }
                }
            }
            catch (Exception e)
            {
                return e.Message;
            }
            return "";
        }
        #pragma warning disable CA1849 // Call async methods when in an async method
        /// <summary>
        /// An extension method on <see cref="Stream"/> to report the progress of copying.
        /// </summary>
        /// <param name="source">The stream to copy from.</param>
        /// <param name="destination">The stream to copy to.</param>
        /// <param name="bufferSize">The size of the buffer to use while copying.</param>
        /// <param name="progress">The object to report progress to.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>An awaitable task.</returns>
        public static async Task CopyToAsync(this Stream source, Stream destination, int bufferSize, IProgress<long> progress = null, CancellationToken cancellationToken = default)
        {
            if (source is null)
                throw new ArgumentNullException("source");
            if (!source.CanRead)
                throw new ArgumentException("Has to be readable", "source");
            if (destination is null)
                throw new ArgumentNullException("destination");
            if (!destination.CanWrite)
                throw new ArgumentException("Has to be writable", "destination");
            if (bufferSize < 0)
                throw new ArgumentOutOfRangeException("bufferSize");

            byte[] buffer = new byte[bufferSize];
            long totalBytesRead = 0;
            // Starts at 1 only to enter the loop; a read of 0 bytes marks end of stream and ends
            // it.
            int bytesRead = 1;
            Exception? exception = null;
            while (bytesRead != 0)
            {
                // Each chunk gets its own three tries; the count resets for the next chunk.
                int retryAttempts = 3;//default
                while (retryAttempts > 0)
                {
                    retryAttempts--;
                    try
                    {
                        bytesRead = 0;
                        bytesRead = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false);
                        await destination.WriteAsync(buffer, 0, bytesRead, cancellationToken).ConfigureAwait(false);
                        totalBytesRead += bytesRead;
                        progress?.Report(totalBytesRead);
                        // Cleared on success so an earlier failed try of this chunk does not abort
                        // the copy.
                        exception = null;
                        break;
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown at once so it is never retried as if it were a
                        // transient fault.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // When the read succeeded but the write failed, the bytes already left the
                        // source, so a retry must step back over them first.
                        if (bytesRead > 0)
                        {
                            // A forward-only source cannot give those bytes back, so the error is
                            // rethrown rather than silently losing data.
                            if (!source.CanSeek)
                                throw;
                            // Rewind
                            source.Seek(-bytesRead, SeekOrigin.Current);
                            // Bypass the condition because we had problems
                            bytesRead = 1;
                        }
                        // Kept so that, once the tries run out, the last error is the one raised.
                        exception = ex;
                    }
                }
                if (exception is not null)
                {
                    #pragma warning disable CA1904
                    // Rethrows with the original stack trace instead of starting a new one here.
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception).Throw();
                    #pragma warning restore CA1904
                }
            }
        }
        #pragma warning restore CA1849 // Call async methods when in an async method
    }
}
