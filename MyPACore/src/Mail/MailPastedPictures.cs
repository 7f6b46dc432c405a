using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace MyPA.Mail
{
    /// <summary>
    /// The pictures somebody pasted into a message. Pasting makes the editor write the <b>address</b> of the picture as it
    /// stood on the clipboard: a Paint-style editor hands over a <i>file</i> address, an image in a browser hands over a
    /// <i>web</i> address. The saved message only keeps the link — it opens from that address — so a file that is deleted,
    /// or a page that is taken down, leaves the message with a broken picture next time it is opened.
    ///
    /// <para>So each address is read once, here, and the picture behind it is carried in the message itself.</para>
    /// </summary>
    public static class MailPastedPictures
    {
        /// <summary>
        /// 25 MB: an image embedded in a message is carried along with it to every recipient, so it cannot be allowed to be
        /// larger than that.
        /// </summary>
        public const long MaxBytes = 26214400L;

        /// <summary>
        /// How many pictures a message may carry. A pasted <i>icon set</i> would otherwise download hundreds of them while
        /// somebody waited; the rest go in unchanged and can be copied again.
        /// </summary>
        public const int MaxPictures = 40;

        /// <summary>
        /// How long one picture is waited for. This runs when somebody <b>sends</b>, so a host that goes quiet in the middle
        /// of one must not leave the message sitting there with no sign of what happened — after this the picture is simply
        /// sent without being carried along, which is what happens to one that cannot be read at all.
        /// </summary>
        public static readonly TimeSpan DownloadTime = TimeSpan.FromSeconds(10);

        private static readonly Lazy<HttpClient> Http = new Lazy<HttpClient>(() =>
        {
            // The buffer limit makes an oversized body fail instead of filling memory, and the
            // timeout applies to every request made through this shared client.
            HttpClient client = new HttpClient { Timeout = DownloadTime, MaxResponseContentBufferSize = MaxBytes };
            // Asks the server for an image rather than the page around it; a server may still
            // answer with HTML, which is checked below.
            client.DefaultRequestHeaders.Accept.ParseAdd("image/*");
            return client;
        });

        /// <summary>
        /// The picture behind every address that can become one — a local file, or one on the web — keyed by the address. An
        /// address that cannot be read at all (a network drive that is not there, a host that does not answer) is simply left
        /// out, so that picture is sent as a plain link, which is what would have happened without this class at all.
        /// </summary>
        public static async Task<IReadOnlyDictionary<string, string>> ReadAsync(IEnumerable<string> addresses, CancellationToken cancel = default)
        {
            Dictionary<string, string> found = new Dictionary<string, string>(StringComparer.Ordinal);
            // Blank entries are dropped, repeats are read once, and only the first 40 distinct
            // addresses are tried, so a long list cannot hold up sending.
            foreach (string address in (addresses ?? Enumerable.Empty<string>()).Where(a => !string.IsNullOrWhiteSpace(a)).Distinct(StringComparer.Ordinal).Take(MaxPictures))
            {
                // Checked between pictures, so a cancelled send keeps whatever was already read
                // and returns it rather than throwing.
                if (cancel.IsCancellationRequested)
                {
                    break;
                }

                try
                {
                    // One picture at a time: a slow host delays the next one but never more than
                    // the ten-second limit on each.
                    MailInlinePicture picture = await ReadOneAsync(address, cancel).ConfigureAwait(false);
                    if (picture != null)
                    {
                        // Keyed by the address exactly as the page sent it, so the page can match
                        // each picture back to the link it replaces.
                        found[address] = picture.DataUrl;
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is HttpRequestException
                    || ex is TaskCanceledException || ex is UriFormatException || ex is ArgumentException || ex is NotSupportedException)
                {
                    // Not readable here — leave it out, so sending goes ahead with that picture as a plain link.
                    Logger.LogVerbose($"A pasted picture could not be read ({Describe(address)}): {ex.Message}");
                }
            }

            return found;
        }

        private static async Task<MailInlinePicture> ReadOneAsync(string address, CancellationToken cancel)
        {
            // A relative or malformed address gives no picture rather than an exception.
            if (!Uri.TryCreate(address, UriKind.Absolute, out Uri uri))
            {
                return null;
            }

            if (uri.IsFile)
            {
                string path = uri.LocalPath;
                // The name is checked first, then existence, then size, so a missing file or one
                // over 25 MB is never opened.
                if (MailInlinePicture.TypeOf(path) == null || !File.Exists(path) || new FileInfo(path).Length > MaxBytes)
                {
                    return null;
                }

                // The bytes decide the type, so a file named .png that holds something else still
                // gives no picture.
                return Picture(File.ReadAllBytes(path));
            }

            // Only http and https are fetched; any other scheme is left as a link.
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                return null;
            }

            // The client's timeout ends once the headers are in, so this holds the body read to
            // the same ten seconds for the whole picture, and to a cancelled send.
            Task limit = Task.Delay(DownloadTime, cancel);
            // Headers are read first so the type and declared length can turn the answer away
            // before the body is downloaded.
            using (HttpResponseMessage response = await Http.Value.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                // The page at this address — the gallery it was copied from — is not what is wanted, and was never going to
                // decode as a picture. Nor is something too large to carry, which can be told before reading a byte of it.
                string type = response.Content.Headers.ContentType?.MediaType ?? string.Empty;
                // A missing Content-Length compares as false here, so an undeclared size is read
                // and left to the buffer limit and the check in Picture.
                if (!type.StartsWith("image/", StringComparison.OrdinalIgnoreCase) || response.Content.Headers.ContentLength > MaxBytes)
                {
                    return null;
                }

                Task<byte[]> body = response.Content.ReadAsByteArrayAsync();
                return await Task.WhenAny(body, limit).ConfigureAwait(false) == body ? Picture(await body.ConfigureAwait(false)) : null;
            }
        }

        /// <summary>The picture for the bytes just read.</summary>
        internal static MailInlinePicture Picture(byte[] bytes)
        {
            string type = TypeOfBytes(bytes);
            // The size is checked again because a web answer need not declare its length up front.
            return type != null && bytes.Length <= MaxBytes ? MailInlinePicture.For(type, bytes) : null;
        }

        /// <summary>The picture's type, from what the bytes say they are rather than from a file name that may lie.</summary>
        internal static string TypeOfBytes(byte[] b)
        {
            // Twelve bytes is the longest signature checked below, so shorter input cannot be any
            // of these types.
            if (b == null || b.Length < 12)
            {
                return null;
            }

            if (b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) { return "png"; }
            if (b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) { return "jpeg"; }
            if (b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x38) { return "gif"; }
            if (b[0] == 0x42 && b[1] == 0x4D) { return "bmp"; }
            // Checks two tags, one at the start and one at bytes 8 to 11; the size field between
            // them is skipped.
            if (b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46 && b[8] == 0x57 && b[9] == 0x45 && b[10] == 0x42 && b[11] == 0x50)
            {
                return "webp";
            }

            return null;
        }

        /// <summary>A diagnostic for the log. A web address can carry somebody's auth token in its query string, so only the host of it is kept.</summary>
        private static string Describe(string address)
        {
            if (!Uri.TryCreate(address, UriKind.Absolute, out Uri uri))
            {
                return "not an address";
            }

            // For a file only the word "a file" is logged, so no local path reaches the log.
            return uri.IsFile ? "a file" : uri.Scheme + "://" + uri.Host;
        }
    }
}
