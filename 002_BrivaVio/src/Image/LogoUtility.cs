/*
 * Lets a user search a remote logo service, pick a result from a thumbnail dialog, and place that
 * image on the active PowerPoint slide. InsertLogo opens LogoSearchForm, whose searches go through
 * SearchLogosAsync, which sends HMAC-signed requests; each result tile downloads, pads and
 * disk-caches its own thumbnail. When a tile is chosen, InsertLogoOnSlide routes the image through
 * the proxy, downloads it (HttpClient first, WebClient second) and checks that the bytes look like
 * an image. It transcodes WebP to PNG with SkiaSharp, trims and clears white from raster images,
 * and drops the picture into a free grid cell right of the slide. A static recents list is loaded
 * from JSON once and saved after each successful insert, and the dialog shows it before any
 * search.
 */
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ValleRel.Settings;
using BrivaVio;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;

namespace BrivaVio.Image
{
    using Color = System.Drawing.Color;
    using Slide = Microsoft.Office.Interop.PowerPoint.Slide;
    using File = System.IO.File;
    using Size = System.Drawing.Size;
    public static class LogoUtility
    {
        // Logo proxy
        const string WORKER_BASE = "https://logo-proxy.caldetia.com";
        /// <summary>
        /// Key for ComputeHMAC; if this is null or empty, every signed request throws
        /// InvalidOperationException before anything is sent.
        /// </summary>
        private const string HMAC_SECRET = "YOUR_HMAC_SECRET";

        // Grid / search sizing
        const int MAX_BATCH = 10;
        const int DESIRED = MAX_BATCH * 3;     // 30 results
        /// <summary>
        /// Cap on the recents list; AddRecent keeps only the newest 24 entries, both in memory and
        /// in the JSON file.
        /// </summary>
        const int MAX_RECENT = 24;
        /// <summary>
        /// Applied as the timeout of both HttpClient instances, so a search or a primary download
        /// gives up after 15 seconds.
        /// </summary>
        const int HTTP_TIMEOUT_MS = 15000;

        // Reuse a single handler and choose TLS version dynamically
        static readonly HttpClientHandler _handler = new HttpClientHandler
        {
            SslProtocols = SslProtocols.None, // Windows picks best supported
            AllowAutoRedirect = true,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        };

        // Recents on disk
        static readonly List<LogoResult> _recent = new List<LogoResult>();
        /// <summary>
        /// A read-only view of the live list, not a snapshot; the dialog reads it on Load, so
        /// entries added by AddRecent appear the next time the dialog opens.
        /// </summary>
        internal static IReadOnlyList<LogoResult> Recent => _recent;
        /// <summary>
        /// Stored under the user's roaming application-data folder; SaveRecents creates the
        /// subfolder if it is missing.
        /// </summary>
        static readonly string _recentsFile =
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                     "CaldeTia", "recent-logos.json");

        /// <summary>
        /// Runs once, before the first use of any LogoUtility member, so Recent is already filled
        /// when the dialog first reads it.
        /// </summary>
        static LogoUtility()
        {
            LoadRecents();
        }

        // ---- Recents (LogoResult) ----
        static void LoadRecents()
        {
            // Any IO or JSON error is swallowed and leaves the list empty, because an exception
            // escaping a static constructor would make the whole type unusable.
            try
            {
                if (!File.Exists(_recentsFile)) return;
                // A file whose content is the JSON literal null deserializes to null, so the ??
                // fallback adds nothing instead of passing null to AddRange.
                var list = JsonConvert.DeserializeObject<List<LogoResult>>(File.ReadAllText(_recentsFile))
                           ?? new List<LogoResult>();
                _recent.AddRange(list);
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Rewrites the whole list on each call; a failed write is ignored, so the in-memory list
        /// and the file can differ until the next successful save.
        /// </summary>
        static void SaveRecents()
        {
            try
            {
                var dir = Path.GetDirectoryName(_recentsFile);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(_recentsFile, JsonConvert.SerializeObject(_recent));
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Keeps the list ordered newest-first with no duplicate ImageUrl. Re-adding the URL at
        /// index 5 removes it and reinserts it at 0, so the count stays the same. Adding a new URL
        /// to a full list of 24 gives 25, and RemoveRange then drops index 24. Every call persists
        /// the list.
        /// </summary>
        internal static void AddRecent(LogoResult l)
        {
            if (l == null) return;
            _recent.RemoveAll(x => x.ImageUrl == l.ImageUrl);
            _recent.Insert(0, l);
            if (_recent.Count > MAX_RECENT)
                _recent.RemoveRange(MAX_RECENT, _recent.Count - MAX_RECENT);
            SaveRecents();
        }

        // ---------------------------------------------------------------------
        // Insert logo from search UI
        // ---------------------------------------------------------------------
        public static async Task InsertLogo(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            // Ensure TLS12 for .NET if you use other requests in this file
            try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; } catch { }

            // The using block disposes the dialog, together with its thumbnail controls, on every
            // path out of this method.
            using (var f = new LogoSearchForm())
            {
                // Nothing is inserted when the dialog closes with Escape, with the window's close
                // box, or without a tile click setting SelectedLogo.
                if (f.ShowDialog() != DialogResult.OK || f.SelectedLogo == null) return;

                try
                {
                    // The picture goes onto the slide in the active window's view. AddRecent runs
                    // only after the insert finishes, so a failed download or insert never enters
                    // the recents list.
                    await InsertLogoOnSlide(app.ActiveWindow.View.Slide, f.SelectedLogo);
                    AddRecent(f.SelectedLogo);
                }
                // Catch unsupported up here and show a yellow-exclamation message box
                catch (UnsupportedFormatException ex)
                {
                    // This catch has to stay ahead of the general one, because
                    // UnsupportedFormatException derives from Exception. Format problems show as a
                    // warning, and every other failure shows as an error.
                    MessageBox.Show(ex.Message, "Unsupported Image", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Download / insert failed:\n" + ex.Message,
                                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// A second entry point with identical behaviour; it only forwards to InsertLogo.
        /// </summary>
        public static Task LogoLookup(Microsoft.Office.Interop.PowerPoint.Application app) { return InsertLogo(app); }

        // ---------------------------------------------------------------------
        // API
        // ---------------------------------------------------------------------
        internal static async Task<List<LogoResult>> SearchLogosAsync(string term)
        {
            // An environment variable can replace the base URL. The term is percent-escaped so
            // that spaces, ampersands and similar characters stay inside the term parameter; for
            // example, "a&b" is sent as "a%26b".
            string url = $"{Environment.GetEnvironmentVariable("CALDETIA_LOGO_URL") ?? WORKER_BASE}/search?term={Uri.EscapeDataString(term)}";
            // disposeHandler false keeps the shared static _handler alive when this client is
            // disposed, so later requests can reuse it.
            using (var client = new HttpClient(_handler, disposeHandler: false))
            {
                client.Timeout = TimeSpan.FromMilliseconds(HTTP_TIMEOUT_MS);
                client.DefaultRequestHeaders.UserAgent.ParseAdd("CaldeTia/1.0 (+logo-search)");
                // Whole seconds since the Unix epoch, sent as X-Timestamp and placed at the front
                // of the signed message.
                long timestamp = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                // Signs the raw, unescaped term. DownloadBytesAsync signs the same shape for
                // /search URLs by reading the term back from the decoded query string.
                string message = $"{timestamp}|{term}";
                string sig = ComputeHMAC(message);
                client.DefaultRequestHeaders.Add("X-Timestamp", timestamp.ToString());
                client.DefaultRequestHeaders.Add("X-HMAC", sig);

                // GetStringAsync throws on a non-success status. The exception propagates to
                // SearchAsync, which shows its message in an error box.
                var json = await client.GetStringAsync(url);
                var obj = JObject.Parse(json);
                // A response without "items" gives an empty list and the "No logos found."
                // message. An "items" value that is not an array makes the cast throw.
                var items = (JArray)obj["items"] ?? new JArray();

                var list = new List<LogoResult>(items.Count);
                foreach (var it in items)
                {
                    // Missing fields become null. Later code copes with a null ThumbUrl by falling
                    // back to ImageUrl, and with a null Ext or Mime in the placeholder label.
                    list.Add(new LogoResult
                    {
                        ImageUrl = it["ImageUrl"]?.ToString(),
                        ThumbUrl = it["ThumbUrl"]?.ToString(),
                        Term = it["Term"]?.ToString(),
                        Mime = it["Mime"]?.ToString(),
                        Ext = it["Ext"]?.ToString()
                    });
                }
                return list;
            }
        }

        // ---------------------------------------------------------------------
        // HMAC Implementation
        // ---------------------------------------------------------------------

        /// <summary>
        /// Computes the HMAC-SHA256 signature for a message using the shared secret
        /// </summary>
        /// <param name="message">The message to sign (typically "timestamp|query")</param>
        /// <returns>Hexadecimal string of the HMAC digest</returns>
        private static string ComputeHMAC(string message)
        {
            // The check runs before any hashing, so a missing key fails every signed request in
            // the same way.
            if (string.IsNullOrEmpty(HMAC_SECRET)) throw new InvalidOperationException("HMAC_SECRET is not set");

            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(HMAC_SECRET)))
            {
                // The key and the message are both UTF-8 encoded, so the server has to sign the
                // same byte sequence to match.
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(message));
                // BitConverter gives dash-separated uppercase pairs such as "AB-01"; removing the
                // dashes and lowercasing turns the 32-byte digest into 64 lowercase hex
                // characters, for example "ab01...".
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        // ---------------------------------------------------------------------
        // Insert on slide (route by type; transcode WebP -> PNG with SkiaSharp)
        // ---------------------------------------------------------------------
        private static async Task InsertLogoOnSlide(Slide slide, LogoResult lr)
        {
            // Every full-size download goes through the proxy; a URL that already points at the
            // proxy host passes through unchanged.
            string url = EnsureProxied(lr.ImageUrl);

            DownloadResult dl;
            try
            {
                // The first attempt uses the full image URL and is validated at once, so a
                // non-image payload raises UnsupportedFormatException and the thumbnail fallback
                // below can run.
                dl = await DownloadBytesAsync(url);
                EnsureLooksLikeImage(dl.ContentType ?? "", lr.ImageUrl, dl.Bytes);
            }
            // Fallback to thumb ONLY when server explicitly said “this isn’t an image”
            catch (HttpStatusException hs) when (hs.StatusCode == HttpStatusCode.UnsupportedMediaType)
            {
                // Retries with ThumbUrl only after an HTTP 415, or with ImageUrl again when there
                // is no thumbnail. Any other HTTP status or network failure propagates to
                // InsertLogo.
                dl = await DownloadBytesAsync(EnsureProxied(string.IsNullOrEmpty(lr.ThumbUrl) ? lr.ImageUrl : lr.ThumbUrl));
            }
            // If our pre-check rejected the returned payload, try thumb before surfacing error
            catch (UnsupportedFormatException)
            {
                // The retry is not wrapped here; if it fails too, its exception goes straight to
                // InsertLogo.
                dl = await DownloadBytesAsync(EnsureProxied(string.IsNullOrEmpty(lr.ThumbUrl) ? lr.ImageUrl : lr.ThumbUrl));
            }

            byte[] bytes = dl.Bytes;
            string contentType = dl.ContentType ?? "";
            // Validates whichever download ended up in dl. Neither fallback result has been
            // checked yet; on the first path this repeats an earlier check that already passed.
            EnsureLooksLikeImage(contentType, lr.ImageUrl, bytes);

            // Kind detection uses the original ImageUrl for its extension step even when the bytes
            // came from the thumbnail URL.
            ImageKind kind = DetectKind(bytes, lr.ImageUrl, contentType);

            // 🔁 WebP support for insertion: transcode WebP -> PNG via SkiaSharp
            if (kind == ImageKind.Webp)
            {
                // After transcoding, the bytes are plain PNG and go down the normal raster path
                // below.
                bytes = TranscodeToPngWithSkia(bytes, "WebP image");
                kind = ImageKind.Png;
            }

            // Still block HEIC/AVIF for PPT insert (keep policy)
            if (kind == ImageKind.Heic || kind == ImageKind.Avif)
                throw new UnsupportedFormatException("This image format (HEIC/AVIF) is not allowed by policy.");

            // SVG bytes are written unchanged with an .svg extension. Every other kind, Unknown
            // included, is decoded and re-saved as PNG, and the Skia check in
            // PrepareBitmapForInsert decides whether Unknown bytes are usable.
            string ext = (kind == ImageKind.Svg) ? ".svg" : ".png";
            // A GUID file name keeps repeated inserts from colliding in the temp folder.
            string tmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ext);

            try
            {
                if (kind == ImageKind.Svg)
                {
                    // Strict check before writing out
                    if (!IsSvgBytes(bytes)) throw new UnsupportedFormatException("File claims to be SVG but the data isn't valid SVG.");
                    File.WriteAllBytes(tmp, bytes);
                }
                else
                {
                    // The raster path: decode to 32-bit ARGB, trim the border, then make sure the
                    // result has transparency before saving it as PNG.
                    using (var raw = PrepareBitmapForInsert(bytes, kind))
                    {
                        // Decides how the border is detected: by alpha when the image already has
                        // transparent pixels, by near-white colour when it does not.
                        bool hasAlpha = HasTransparencyFast(raw);
                        // If the trimmed image still has transparency it is copied as it is.
                        // Otherwise its near-white pixels are made transparent, so an opaque JPEG
                        // logo loses its white background.
                        using (var trimmed = TrimWhiteBorder(raw, hasAlpha: hasAlpha))
                        using (var cleaned = HasTransparencyFast(trimmed) ? new Bitmap(trimmed) : RemoveWhiteBackground(trimmed))
                        {
                            cleaned.Save(tmp, ImageFormat.Png);
                        }
                    }
                }

                // The file is embedded rather than linked, because the temp file is deleted in the
                // finally block. The position of 100,100 is temporary, and -1 for width and height
                // keeps the picture's native size.
                var pic = slide.Shapes.AddPicture(tmp,
                    Microsoft.Office.Core.MsoTriState.msoFalse,
                    Microsoft.Office.Core.MsoTriState.msoTrue,
                    100f, 100f, -1f, -1f);

                // Width-to-height ratio of the inserted picture; Math.Max keeps a zero height from
                // dividing by zero.
                double aspect = pic.Width / Math.Max(1.0, pic.Height);
                pic.LockAspectRatio = Microsoft.Office.Core.MsoTriState.msoTrue;
                // Aspect ratio is locked first so the height follows the new width. Width is 40 ×
                // aspect^0.525 points: a square logo becomes 40 wide, and a 4:1 wordmark becomes
                // about 82.8 × 20.7, so wide logos grow more slowly than their ratio.
                pic.Width = (float)(Math.Pow(aspect, 0.525) * 40.0);

                // Placement runs after resizing, so FindSpot tests collisions with the picture's
                // final width and height.
                var spot = FindSpot(slide, pic.Width, pic.Height);
                pic.Left = spot.X;
                pic.Top = spot.Y;

                // The search term becomes the picture's alternative text.
                pic.AlternativeText = lr.Term;
            }
            finally
            {
                // Runs on success and on failure; by then the picture has already been copied into
                // the presentation.
                TryDelete(tmp);
            }
        }

        /// <summary>
        /// Swallows every error, so a temp file that cannot be deleted never hides the exception
        /// that is already propagating.
        /// </summary>
        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        // ---------------------------------------------------------------------
        // Networking
        // ---------------------------------------------------------------------
        private static string EnsureProxied(string maybeProxiedUrl)
        {
            // A null or empty URL comes back unchanged, and the caller then fails when it builds a
            // Uri from it.
            if (string.IsNullOrEmpty(maybeProxiedUrl)) return maybeProxiedUrl;
            try
            {
                // A relative or malformed URL throws here; the catch skips the host comparison and
                // the URL gets wrapped as a proxy target.
                var u = new Uri(maybeProxiedUrl);
                string workerHost = (new Uri(Environment.GetEnvironmentVariable("CALDETIA_LOGO_URL") ?? WORKER_BASE)).Host.ToLowerInvariant();
                // Comparing hosts stops a URL that was already proxied from being wrapped a second
                // time.
                if (u.Host.Equals(workerHost, StringComparison.OrdinalIgnoreCase)) return maybeProxiedUrl; // already proxied
            }
            catch { }
            // Percent-escaping turns the colons and slashes of the target URL into %3A and %2F, so
            // the whole target travels as the single url parameter.
            return $"{Environment.GetEnvironmentVariable("CALDETIA_LOGO_URL") ?? WORKER_BASE}/proxy?url={Uri.EscapeDataString(maybeProxiedUrl)}";
        }

        // Capture status code + short body on failure
        private static async Task<DownloadResult> DownloadBytesAsync(string url)
        {
            // Parse URL to determine endpoint and extract query/path for HMAC
            Uri uri = new Uri(url);
            // The path alone decides what gets signed. Only /search and /proxy get HMAC headers,
            // and the signed value must be the decoded parameter the server reads.
            string localPath = uri.AbsolutePath; // e.g., "/search" or "/proxy"
            string queryString = null;

            // Get current Unix timestamp
            long timestamp = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;

            // Determine what to sign based on endpoint
            if (localPath == "/search")
            {
                // For search: extract the query string from the URL
                var queryParams = HttpUtility.ParseQueryString(uri.Query);
                // Accepts either term or q, and signs the decoded value, which for term equals the
                // raw string SearchLogosAsync signs.
                queryString = queryParams["term"] ?? queryParams["q"] ?? "";
            }
            else if (localPath == "/proxy")
            {
                // For proxy: extract the proxied URL from the query string
                var queryParams = HttpUtility.ParseQueryString(uri.Query);
                // Signs the decoded target URL, not the escaped form that appears in the request
                // line.
                queryString = queryParams["url"] ?? "";
            }
            // Other endpoints are sent unsigned

            // Only sign if we have query params to sign
            string signature = null;
            // No headers are added for other paths or for an empty parameter, and those requests
            // are sent without a signature.
            bool needsAuth = !string.IsNullOrEmpty(queryString);

            if (needsAuth)
            {
                string messageToSign = $"{timestamp}|{queryString}";
                signature = ComputeHMAC(messageToSign);
            }

            // Keeps the transport failure of the HttpClient attempt so it can become the inner
            // exception if the WebClient attempt also fails. An HttpStatusException is rethrown at
            // once, so only transport errors lead to the second attempt.
            Exception last = null;

            // Primary: HttpClient with proper UA
            try
            {
                using (var client = new HttpClient(_handler, disposeHandler: false))
                {
                    client.Timeout = TimeSpan.FromMilliseconds(HTTP_TIMEOUT_MS);
                    client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (CaldeTia)");
                    client.DefaultRequestHeaders.Accept.ParseAdd("*/*");

                    // Add HMAC headers if this endpoint requires authentication
                    if (signature != null)
                    {
                        client.DefaultRequestHeaders.Add("X-Timestamp", timestamp.ToString());
                        client.DefaultRequestHeaders.Add("X-HMAC", signature);
                    }

                    // ResponseHeadersRead returns once the headers arrive, so the status is
                    // checked before the body is read.
                    using (var resp = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                    {
                        // For a failed status, up to 1024 bytes of the body are decoded as UTF-8
                        // for the error text. An HttpStatusException carries the status code,
                        // which lets InsertLogoOnSlide's 415 filter see it.
                        if (!resp.IsSuccessStatusCode)
                        {
                            string body = string.Empty;
                            try
                            {
                                var bytes = await resp.Content.ReadAsByteArrayAsync();
                                body = Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 1024));
                            }
                            catch { }
                            throw new HttpStatusException(resp.StatusCode, body, null);
                        }

                        // If the response has no Content-Type, the x-op-origin-content-type header
                        // is used instead; a missing value becomes an empty string.
                        string ct = resp.Content.Headers.ContentType?.ToString();
                        if (string.IsNullOrEmpty(ct) && resp.Headers.TryGetValues("x-op-origin-content-type", out var vals))
                            ct = vals.FirstOrDefault();

                        var data = await resp.Content.ReadAsByteArrayAsync();
                        return new DownloadResult { Bytes = data, ContentType = ct ?? string.Empty };
                    }
                }
            }
            catch (HttpStatusException) { throw; }
            catch (Exception ex) { last = ex; }

            // Build WebClient request with HMAC headers
            try
            {
                // Adds TLS 1.2 to the process-wide protocols before WebClient connects; a failure
                // here is ignored.
                try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; } catch { }

                // The second attempt sends the same HMAC headers as the first, with a different
                // user agent and with caching turned off.
                using (var wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.UserAgent] = "Mozilla/5.0";
                    wc.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);

                    // Add HMAC headers if needed
                    if (signature != null)
                    {
                        wc.Headers.Add("X-Timestamp", timestamp.ToString());
                        wc.Headers.Add("X-HMAC", signature);
                    }

                    byte[] data = await wc.DownloadDataTaskAsync(url);
                    // The same fallback order applies here: Content-Type first, then the
                    // x-op-origin header, then an empty string.
                    string ct = wc.ResponseHeaders["Content-Type"] ?? wc.ResponseHeaders["x-op-origin-content-type"] ?? "";
                    return new DownloadResult { Bytes = data, ContentType = ct };
                }
            }
            catch (WebException wex) when (wex.Response is HttpWebResponse resp)
            {
                // A WebClient HTTP error becomes the same HttpStatusException shape as in the
                // first attempt, so callers handle both paths alike.
                string body = string.Empty;
                try
                {
                    using (var s = resp.GetResponseStream())
                    using (var ms = new MemoryStream())
                    {
                        s.CopyTo(ms);
                        var bytes = ms.ToArray();
                        body = Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 1024));
                    }
                }
                catch { }
                throw new HttpStatusException(resp.StatusCode, body, null);
            }
            catch (Exception wex)
            {
                // Messages that mention SSL/TLS or a secure channel are replaced by a fixed
                // sentence; any other message passes through unchanged.
                string friendly =
                        (wex.Message?.IndexOf("SSL/TLS", StringComparison.OrdinalIgnoreCase) >= 0) ||
                        (wex.Message?.IndexOf("secure channel", StringComparison.OrdinalIgnoreCase) >= 0)
                    ? "Could not create SSL/TLS secure channel to the proxy."
                    : wex.Message;

                // The inner exception is the HttpClient failure when there was one, otherwise the
                // WebClient failure itself.
                throw new Exception(friendly, last ?? wex);
            }
        }

        // ---------------------------------------------------------------------
        // Transcode helpers (Skia-based)
        // ---------------------------------------------------------------------
        private static byte[] TranscodeToPngWithSkia(byte[] encoded, string forLabel = "image")
        {
            // CreateCopy gives Skia its own buffer, and a null codec means Skia does not recognise
            // the encoded format at all.
            using (var data = SKData.CreateCopy(encoded))
            using (var codec = SKCodec.Create(data))
            {
                if (codec == null)
                    throw new UnsupportedFormatException("Invalid or unsupported " + forLabel + ".");

                var info = codec.Info;
                // Each side must be between 1 and 10000, and the area at most 80,000,000 pixels. A
                // 9000×8000 image (72M) passes, while a 10000×10000 image (100M) fails on area
                // even though both sides are in range. The long multiply keeps the area product
                // from overflowing int.
                if (info.Width <= 0 || info.Height <= 0 || info.Width > 10000 || info.Height > 10000 || (long)info.Width * info.Height > 80_000_000)
                    throw new UnsupportedFormatException("Image exceeds allowed dimensions for security/compliance.");

                using (var image = SKImage.FromEncodedData(data))
                {
                    if (image == null)
                        throw new UnsupportedFormatException("Could not decode " + forLabel + ".");

                    // The whole image is re-encoded as PNG and returned as a new byte array;
                    // disposing the Skia objects does not affect it.
                    using (var pngData = image.Encode(SKEncodedImageFormat.Png, 100))
                        return pngData.ToArray();
                }
            }
        }


        // ---------------------------------------------------------------------
        // Kind detection + image prep
        // ---------------------------------------------------------------------
        private enum ImageKind { Unknown, Png, Jpeg, Gif, Bmp, Tiff, Ico, Svg, Webp, Heic, Avif }

        /// <summary>
        /// The downloaded bytes together with the response content type; ContentType is never null
        /// when DownloadBytesAsync returns it.
        /// </summary>
        private struct DownloadResult
        {
            public byte[] Bytes;
            public string ContentType;
        }

        /// <summary>
        /// Marks a format or content problem. InsertLogoOnSlide catches it to retry with the
        /// thumbnail, and InsertLogo shows its message as a warning rather than an error.
        /// </summary>
        private class UnsupportedFormatException : Exception
        {
            public UnsupportedFormatException(string message) : base(message) { }
        }

        /// <summary>
        /// Looks for "&lt;svg" in any letter case within the first 4096 bytes, after an optional
        /// UTF-8 byte-order mark. For example, an XML declaration followed by "&lt;SVG" matches.
        /// Input that is empty, or where no such tag occurs before offset 4096, returns false.
        /// </summary>
        private static bool IsSvgBytes(byte[] b)
        {
            if (b == null || b.Length == 0) return false;
            int len = Math.Min(b.Length, 4096);
            int i = 0;
            // optional BOM 
            if (len >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) i = 3;

            // The bound len - 3 keeps i + 3 inside the scanned window, so a "<" in the last three
            // bytes is never tested.
            for (; i < len - 3; i++)
            {
                if (b[i] == (byte)'<')
                {
                    char c1 = char.ToLowerInvariant((char)b[i + 1]);
                    char c2 = char.ToLowerInvariant((char)b[i + 2]);
                    char c3 = char.ToLowerInvariant((char)b[i + 3]);
                    if (c1 == 's' && c2 == 'v' && c3 == 'g') return true; // "<svg"
                }
            }
            return false;
        }

        /// <summary>
        /// Content type wins first, then the URL's extension, then the leading bytes. For example,
        /// a content type of image/svg+xml returns Svg even if the URL ends in .png, and only bytes
        /// with neither hint are identified by their signature.
        /// </summary>
        private static ImageKind DetectKind(byte[] bytes, string url, string contentType)
        {
            string ext = Path.GetExtension(url ?? "")?.ToLowerInvariant() ?? "";
            string ct = (contentType ?? "").ToLowerInvariant();

            if (!string.IsNullOrEmpty(ct))
            {
                // The order of the substring tests matters; any content type containing "svg" or
                // "webp" is classified before the raster names are checked.
                if (ct.Contains("svg")) return ImageKind.Svg;
                if (ct.Contains("webp")) return ImageKind.Webp;
                if (ct.Contains("heic") || ct.Contains("heif")) return ImageKind.Heic;
                if (ct.Contains("avif")) return ImageKind.Avif;
                if (ct.Contains("png")) return ImageKind.Png;
                if (ct.Contains("jpeg") || ct.Contains("jpg")) return ImageKind.Jpeg;
                if (ct.Contains("gif")) return ImageKind.Gif;
                if (ct.Contains("bmp")) return ImageKind.Bmp;
                if (ct.Contains("tiff")) return ImageKind.Tiff;
                if (ct.Contains("x-icon") || ct.Contains("vnd.microsoft.icon") || ct.Contains("ico")) return ImageKind.Ico;
            }

            if (!string.IsNullOrEmpty(ext))
            {
                switch (ext)
                {
                    case ".svg": return ImageKind.Svg;
                    case ".webp": return ImageKind.Webp;
                    case ".heic":
                    case ".heif": return ImageKind.Heic;
                    case ".avif": return ImageKind.Avif;
                    case ".png": return ImageKind.Png;
                    case ".jpg":
                    case ".jpeg": return ImageKind.Jpeg;
                    case ".gif": return ImageKind.Gif;
                    case ".bmp": return ImageKind.Bmp;
                    case ".tif":
                    case ".tiff": return ImageKind.Tiff;
                    case ".ico": return ImageKind.Ico;
                }
            }

            // Requiring at least 12 bytes makes the indexes up to 11 safe in the RIFF/WEBP test
            // below; shorter input is Unknown unless a hint matched.
            if (bytes != null && bytes.Length >= 12)
            {
                if (bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47) return ImageKind.Png;
                if (bytes[0] == 0xFF && bytes[1] == 0xD8) return ImageKind.Jpeg;
                if (bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46) return ImageKind.Gif;
                if (bytes[0] == 0x42 && bytes[1] == 0x4D) return ImageKind.Bmp;
                if ((bytes[0] == 0x49 && bytes[1] == 0x49 && bytes[2] == 0x2A && bytes[3] == 0x00) ||
                    (bytes[0] == 0x4D && bytes[1] == 0x4D && bytes[2] == 0x00 && bytes[3] == 0x2A)) return ImageKind.Tiff;
                if (bytes[0] == 0x00 && bytes[1] == 0x00 && bytes[2] == 0x01 && bytes[3] == 0x00) return ImageKind.Ico;
                if (bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46 &&
                    bytes[8] == 0x57 && bytes[9] == 0x45 && bytes[10] == 0x42 && bytes[11] == 0x50) return ImageKind.Webp;
            }

            return ImageKind.Unknown;
        }

        // Build an ARGB bitmap from the raw bytes (PNG/JPEG/GIF/BMP/TIFF/ICO/WebP*)
        // *WebP must be transcoded earlier via Skia for PPT insert path.
        private static Bitmap PrepareBitmapForInsert(byte[] bytes, ImageKind kind)
        {
            // Icons are decoded through System.Drawing.Icon and copied into a new Bitmap, skipping
            // the Skia check and the redraw below.
            if (kind == ImageKind.Ico)
            {
                using (var ms = new MemoryStream(bytes))
                using (var ico = new System.Drawing.Icon(ms))
                {
                    var src = ico.ToBitmap();
                    return new Bitmap(src); // ARGB
                }
            }

            // Validate with Skia; raster formats only go to PowerPoint
            using (var data = SKData.CreateCopy(bytes))
            using (var codec = SKCodec.Create(data))
            {
                // Skia acts only as a gate: bytes its codec cannot open are rejected with a clear
                // message, and GDI+ then does the actual decoding.
                if (codec == null) throw new UnsupportedFormatException("Downloaded bytes are not a decodable image.");
                // Proceed with GDI bitmap build (kept original GDI path)
            }

            // validateImageData makes GDI+ check the data now, so corrupt input throws here rather
            // than later when it is drawn.
            using (var ms = new MemoryStream(bytes))
            using (System.Drawing.Image orig = System.Drawing.Image.FromStream(ms, useEmbeddedColorManagement: true, validateImageData: true))
            {
                // Redrawing into 32bpp ARGB gives later pixel work and LockBits an alpha channel,
                // even when the source is indexed or has no alpha.
                var draw = new Bitmap(orig.Width, orig.Height, PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(draw))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.SmoothingMode = SmoothingMode.HighQuality;
                    g.DrawImage(orig, 0, 0, orig.Width, orig.Height);
                }
                // The caller owns and disposes the returned bitmap; the source image and stream
                // are released when the using blocks end.
                return draw;
            }
        }


        // ---------------------------------------------------------------------
        // Internal helper: decide image kind up-front
        // ---------------------------------------------------------------------
        private static void EnsureLooksLikeImage(string contentType, string url, byte[] bytes)
        {
            // A payload passes if any one signal fits: an image content type, a known signature,
            // an .svg URL with SVG text, or WebP signature bytes. Failing all of them throws
            // UnsupportedFormatException.
            string ct = (contentType ?? "").ToLowerInvariant();

            // Determine if this *looks* like an image even if content-type is wrong
            bool looksByCT = ct.StartsWith("image/") || ct.Contains("svg");
            bool looksBySvgExt = (Path.GetExtension(url ?? "") ?? "")
                                  .Equals(".svg", StringComparison.OrdinalIgnoreCase);
            bool looksByWebpExt = (Path.GetExtension(url ?? "") ?? "")
                                  .Equals(".webp", StringComparison.OrdinalIgnoreCase);
            bool looksByMagic = HasKnownMagic(bytes);

            // The size check comes before the acceptance test, so a payload under 64 bytes is
            // rejected even when its content type or signature looks right.
            if (bytes == null || bytes.Length < 64)
                throw new UnsupportedFormatException("No image data was returned by the server.");

            // A RIFF header at bytes 0–3 plus WEBP at bytes 8–11; on its own this is enough to
            // accept the payload.
            bool looksByWebpMagic = bytes.Length >= 12 && bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46 && bytes[8] == 0x57 && bytes[9] == 0x45 && bytes[10] == 0x42 && bytes[11] == 0x50;

            // Accept if any of the above look reasonable
            if (looksByCT || looksByMagic || (looksBySvgExt && IsSvgBytes(bytes)) || (looksByWebpExt && looksByWebpMagic) || looksByWebpMagic)
                return;

            // Friendly message
            string extra = "";
            // The hint is based on the response content type, for example text/html from an error
            // page, and is appended to the message InsertLogo shows.
            if (ct.Contains("text/html")) extra = " (server returned HTML - possibly an error page or hotlink protection)";
            else if (ct.Contains("application/json")) extra = " (server returned JSON - API error?)";
            throw new UnsupportedFormatException($"The URL did not return an image (Content-Type: '{(contentType ?? "unknown")}')" + extra);
        }


        // ---------------------------------------------------------------------
        // Trim / clone cropping
        // ---------------------------------------------------------------------
        private static Bitmap TrimWhiteBorder(Bitmap bmp, bool hasAlpha, byte tol = 8)
        {
            // With alpha, a pixel counts as border when its alpha is 8 or less. Without alpha, it
            // counts as border when R, G and B are all at least 247, so (250,250,250) is trimmed
            // on an opaque image.
            bool Transparent(Color c) => hasAlpha ? c.A <= tol : (c.R >= 255 - tol && c.G >= 255 - tol && c.B >= 255 - tol);

            // Top and bottom are found first, and the column scans below only look between them,
            // so already-trimmed rows do not block column trimming.
            int top = 0;
            while (top < bmp.Height && RowAll(bmp, top, Transparent)) top++;
            int bottom = bmp.Height - 1;
            while (bottom >= top && RowAll(bmp, bottom, Transparent)) bottom--;

            int left = 0;
            while (left < bmp.Width && ColAll(bmp, left, top, bottom, Transparent)) left++;
            int right = bmp.Width - 1;
            while (right >= left && ColAll(bmp, right, top, bottom, Transparent)) right--;

            // A fully blank image pushes top past the last row, so bottom < top and a full-size
            // copy is returned instead of a zero-area clone.
            if (right < left || bottom < top) return new Bitmap(bmp);

            var cropRect = new Rectangle(left, top, right - left + 1, bottom - top + 1);
            // Clone returns a separate bitmap that keeps the source pixel format; the caller
            // disposes it.
            return bmp.Clone(cropRect, bmp.PixelFormat);
        }

        /// <summary>
        /// Returns at the first pixel that is not border; GetPixel reads one pixel per call.
        /// </summary>
        private static bool RowAll(Bitmap b, int y, Func<Color, bool> pred)
        {
            for (int x = 0; x < b.Width; x++) if (!pred(b.GetPixel(x, y))) return false;
            return true;
        }

        /// <summary>
        /// Checks only rows top to bottom inclusive, the range left after vertical trimming.
        /// </summary>
        private static bool ColAll(Bitmap b, int x, int top, int bottom, Func<Color, bool> pred)
        {
            for (int y = top; y <= bottom; y++) if (!pred(b.GetPixel(x, y))) return false;
            return true;
        }

        /// <summary>
        /// Every pixel with R, G and B at 247 or above becomes fully transparent, including white
        /// areas inside the logo, not just the surrounding background. Other pixels are copied
        /// unchanged.
        /// </summary>
        private static Bitmap RemoveWhiteBackground(Bitmap src, byte tol = 8)
        {
            var bmp = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppArgb);
            for (int y = 0; y < src.Height; y++)
            {
                for (int x = 0; x < src.Width; x++)
                {
                    var p = src.GetPixel(x, y);
                    bool isWhite = p.R >= 255 - tol && p.G >= 255 - tol && p.B >= 255 - tol;
                    bmp.SetPixel(x, y, isWhite ? Color.Transparent : p);
                }
            }
            return bmp;
        }

        /// <summary>
        /// Returns false at once for pixel formats without an alpha flag. Otherwise it reads the
        /// pixels as 32bpp ARGB and returns true at the first alpha byte below 255.
        /// </summary>
        private static bool HasTransparencyFast(Bitmap bmp)
        {
            if ((bmp.PixelFormat & PixelFormat.Alpha) == 0 && (bmp.PixelFormat & PixelFormat.PAlpha) == 0)
                return false;

            var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
            // Requesting 32bpp ARGB gives 4 bytes per pixel in memory whatever the bitmap's own
            // format is, which the offset arithmetic below depends on.
            var data = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                int width = bmp.Width;
                int height = bmp.Height;
                int stride = data.Stride;
                int absStride = Math.Abs(stride);
                int byteCount = absStride * height;

                byte[] bytes = new byte[byteCount];
                Marshal.Copy(data.Scan0, bytes, 0, byteCount);

                for (int row = 0; row < height; row++)
                {
                    // A negative stride means the rows are stored bottom-up, so the row offset is
                    // counted from the last row of the copied buffer.
                    int rowStart = (stride > 0) ? (row * stride) : ((height - 1 - row) * absStride);

                    for (int x = 0; x < width; x++)
                    {
                        // In memory the pixel bytes are stored blue, green, red, alpha, so offset
                        // 3 within each 4-byte pixel is the alpha channel.
                        int pixelStart = rowStart + (x * 4) + 3;
                        if (bytes[pixelStart] < 255)
                            return true;
                    }
                }
                return false;
            }
            finally
            {
                // Unlocking in finally releases the bitmap even when the scan returns early or
                // throws.
                bmp.UnlockBits(data);
            }
        }

        // ---------------------------------------------------------------------
        // Placement: first free cell in a grid right of the slide
        // ---------------------------------------------------------------------
        private static PointF FindSpot(Slide s, float w, float h)
        {
            // Places the picture in a grid 15 points right of the master's width, with columns 144
            // points wide and rows 50.4 points tall, centring it vertically in its row. A
            // 540-point-high master gives floor(540/50.4) = 10 rows, and the grid fills down each
            // column before moving right.
            float startX = s.Master.Width + 15f;
            int rows = (int)Math.Floor((s.Master.Height - 0f) / 50.4f);
            int col = 0;
            int row = 0;

            // Tries at most 100 cells; if all of them overlap a shape, the picture goes to the
            // first cell's column at the top edge.
            for (int i = 0; i < 100; i++)
            {
                float x = startX + col * 144f;
                float y = 0f + row * 50.4f + (50.4f - h) / 2f;
                var r = new RectangleF(x, y, w, h);
                if (!Collides(s, r))
                    return new PointF(x, y);

                // A master shorter than 50.4 points gives 0 rows, so this test holds on every try
                // and each candidate moves one column to the right.
                if (++row >= rows)
                {
                    row = 0;
                    col++;
                }
            }
            return new PointF(startX, 0f);
        }

        /// <summary>
        /// Tests the candidate rectangle against the unrotated bounding box of every shape on the
        /// slide, the new picture included; it returns at the first overlap.
        /// </summary>
        private static bool Collides(Slide s, RectangleF r)
        {
            foreach (Shape sh in s.Shapes)
            {
                if (r.IntersectsWith(new RectangleF(sh.Left, sh.Top, sh.Width, sh.Height)))
                    return true;
            }
            return false;
        }



        // Inside BrivaVio.Image.LogoUtility

        private class LogoSearchForm : PragmaticsForm
        {
            // Win32 EM messages (avoid TextBoxBase.CueBanner dependency)
            private const uint EM_SETCUEBANNER = 0x1501;
            /// <summary>
            /// Win32 edit-control message numbers sent through SendMessage, together with the flag
            /// that selects the left margin.
            /// </summary>
            private const uint EM_SETMARGINS = 0x00D3;
            private const int EC_LEFTMARGIN = 0x0001;

            /// <summary>
            /// Two overloads: one marshals the lParam as a UTF-16 string for the cue text, the
            /// other passes a raw pointer-sized number for the margin.
            /// </summary>
            [DllImport("user32.dll", CharSet = CharSet.Auto)]
            private static extern IntPtr SendMessage(IntPtr h, uint m, IntPtr w,
                                                     [MarshalAs(UnmanagedType.LPWStr)] string l);
            [DllImport("user32.dll", CharSet = CharSet.Auto)]
            private static extern IntPtr SendMessage(IntPtr h, uint m, IntPtr w, IntPtr l);

            /// <summary>
            /// For EM_SETCUEBANNER, a wParam of 1 keeps the cue text visible while the box has
            /// focus and is still empty.
            /// </summary>
            private static void Cue(TextBox box, string text)
                => SendMessage(box.Handle, EM_SETCUEBANNER, (IntPtr)1, text);

            /// <summary>
            /// Reading box.Handle creates the native window if needed; both helpers are called in
            /// Load, when the handle exists.
            /// </summary>
            private static void LeftMargin(TextBox box, int px)
                => SendMessage(box.Handle, EM_SETMARGINS, (IntPtr)EC_LEFTMARGIN, (IntPtr)px);

            /// <summary>
            /// Pixel sizes set once in the constructor: the smallest grid tile, the square
            /// thumbnail canvas, and the padding inside that canvas.
            /// </summary>
            private readonly int MIN_THUMB;
            private readonly int CANVAS;
            private readonly int MARGIN;

            private readonly TextBox _txt;
            private readonly Button _btn;
            private readonly FlowLayoutPanel _flow;
            /// <summary>
            /// Set while a deferred ResizeThumbs is queued, so further Layout events are dropped
            /// instead of queuing more resizes.
            /// </summary>
            private bool _inReflow;

            public LogoResult SelectedLogo { get; private set; }

            public LogoSearchForm()
            {
                Dpi.ResetToDesign();
                // These sizes are computed once, so the thumbnail canvas keeps the size it had
                // when the dialog was created.
                MIN_THUMB = Theme.Px(150);   
                CANVAS = Theme.Px(200);   
                MARGIN = Theme.PadLg;    

                Text = "Insert Logo";
                ShowIcon = false;
                Width = Theme.Px(900);
                Height = Theme.Px(665);
                MinimumSize = new System.Drawing.Size(Theme.Px(480), Theme.Px(320));

                // Search row
                var searchPnl = new TableLayoutPanel
                {
                    Dock = DockStyle.Top,
                    Padding = new Padding(Theme.PadMd),
                    RowCount = 1,
                    ColumnCount = 2,
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    BackColor = Theme.Surface
                };
                searchPnl.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                searchPnl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                searchPnl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.Px(100)));

                _txt = new TextBox
                {
                    Dock = DockStyle.Fill,
                    BorderStyle = BorderStyle.FixedSingle,
                    Font = new System.Drawing.Font("Segoe UI", 9f),
                    AutoSize = false,
                    Height = Theme.ButtonHeight
                };

                _btn = new Button { Text = "Search", Dock = DockStyle.Fill, Height = Theme.ButtonHeight };
                Theme.PrimaryButton(_btn);

                // The text box takes the stretching column and the button the fixed one.
                searchPnl.Controls.Add(_txt, 0, 0); // text first
                searchPnl.Controls.Add(_btn, 1, 0);


                _flow = new FlowLayoutPanel
                {
                    AutoScroll = true,
                    Dock = DockStyle.Fill,
                    Padding = new Padding(Theme.PadMd),
                    FlowDirection = FlowDirection.LeftToRight,
                    WrapContents = true,
                    BackColor = Theme.Surface
                };

                // The Fill panel is added before the Top panel so the search row claims the top
                // edge and the grid fills only the space left below it.
                Controls.Add(_flow);
                Controls.Add(searchPnl);

                // Pressing Enter in the text box clicks Search, so Enter starts a search.
                AcceptButton = _btn;
                // The async handler has nothing to catch, because SearchAsync handles its own
                // exceptions and always re-enables the button.
                _btn.Click += async (_, __) => await SearchAsync();
                _flow.Resize += (_, __) => ResizeThumbs();

                // Resizing tiles changes the layout and raises Layout again. BeginInvoke runs the
                // resize after the current layout pass, and the flag stops it from re-queuing
                // itself forever.
                _flow.Layout += (_, __) =>
                {
                    if (_inReflow) return;
                    _inReflow = true;
                    BeginInvoke(new Action(() =>
                    {
                        try { ResizeThumbs(); }
                        finally { _inReflow = false; }
                    }));
                };


                // TextBox Theming
                Load += (_, __) =>
                {
                    // Cue text and margin need the native handle, which exists by Load; recents
                    // fill the grid until the first search replaces them.
                    Cue(_txt, "Search logos…");
                    LeftMargin(_txt, Theme.PadSm);
                    if (LogoUtility.Recent.Count > 0) Populate(LogoUtility.Recent);
                    ResizeThumbs();
                };
            }

            // Called before key messages are dispatched; return true if handled.
            protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
            {
                // ESC closes the dialog even when a child control has focus.
                if (keyData == Keys.Escape)
                {
                    // Setting Cancel makes ShowDialog return something other than OK, so
                    // InsertLogo returns without inserting.
                    DialogResult = DialogResult.Cancel; 
                    Close();
                    return true;
                }
                return base.ProcessCmdKey(ref msg, keyData);
            }

            private async Task SearchAsync()
            {
                // Leading and trailing spaces are removed, and a blank term does nothing, so the
                // grid keeps what it shows.
                var term = _txt.Text.Trim();
                if (string.IsNullOrEmpty(term)) return;

                _btn.Enabled = false;
                Cursor = Cursors.WaitCursor;
                // Clearing the grid first means the results replace the recents, and a failed or
                // empty search leaves the grid blank.
                _flow.Controls.Clear();

                try
                {
                    var list = await LogoUtility.SearchLogosAsync(term);
                    if (list.Count == 0)
                    {
                        // Returning early still runs the finally block, so the button and cursor
                        // are restored on every path.
                        MessageBox.Show("No logos found.");
                        return;
                    }
                    Populate(list);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Search failed:\n" + ex.Message, "Error",
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    _btn.Enabled = true;
                    Cursor = Cursors.Default;
                }
            }

            /// <summary>
            /// Adds one clickable tile per logo without clearing the grid. The tile's Tag holds the
            /// LogoResult that OnThumbClick returns.
            /// </summary>
            private void Populate(IEnumerable<LogoResult> logos)
            {
                _flow.SuspendLayout();

                foreach (var lg in logos)
                {
                    var pb = new PictureBox
                    {
                        Margin = new Padding(Theme.PadSm),
                        SizeMode = PictureBoxSizeMode.Zoom,
                        Cursor = Cursors.Hand,
                        BorderStyle = BorderStyle.None,
                        BackColor = Theme.Surface,       
                        Tag = lg
                    };

                    pb.Click += OnThumbClick;
                    // The hover colour changes only the tile background, and leaving the tile
                    // restores it.
                    pb.MouseEnter += (_, __) => pb.BackColor = Theme.SurfaceAlt;
                    pb.MouseLeave += (_, __) => pb.BackColor = Theme.Surface;

                    _flow.Controls.Add(pb);

                    // Each thumbnail loads on the thread pool without being awaited, so tiles
                    // appear at once and fill in later. The image is handed back to the UI thread
                    // through Invoke or BeginInvoke.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            var bmp = await LoadThumbnailBitmapAsync(lg);
                            // A null bitmap means a kind with no preview, so the tile gets a text
                            // placeholder; tiles that were disposed or have no handle are skipped.
                            if (bmp != null && pb.IsHandleCreated && !pb.IsDisposed)
                                pb.BeginInvoke(new Action(() => pb.Image = bmp));
                            else if (pb.IsHandleCreated && !pb.IsDisposed)
                                pb.Invoke(new Action(() => pb.Image = BuildPlaceholderTile(lg)));
                        }
                        catch
                        {
                            // Any download or decode failure also ends with the placeholder tile,
                            // not an empty box.
                            if (pb.IsHandleCreated && !pb.IsDisposed)
                                pb.Invoke(new Action(() => pb.Image = BuildPlaceholderTile(lg)));
                        }
                    });
                }


                // Layout is suspended while the tiles are added and resumed afterwards;
                // ResizeThumbs then gives the new tiles their cell size.
                _flow.ResumeLayout();
                ResizeThumbs();
            }

            // Thumbnails
            private async Task<Bitmap> LoadThumbnailBitmapAsync(LogoResult lg)
            {
                // The thumbnail URL is preferred, with the full image as fallback. The cache key
                // is the unproxied URL, so the same remote file hits the cache whatever proxy base
                // is in use.
                string rawUrl = string.IsNullOrEmpty(lg.ThumbUrl) ? lg.ImageUrl : lg.ThumbUrl;
                string url = LogoUtility.EnsureProxied(rawUrl);

                // CACHE
                string cachePath = LogoUtility.GetThumbnailCachePath(rawUrl);
                // A cache hit skips all network and processing; an unreadable file falls through
                // to a fresh download, which overwrites it.
                if (File.Exists(cachePath))
                {
                    try { return new Bitmap(cachePath); } // load direct from disk
                    catch { /* cache corrupt? fallback to download */ }
                }

                // NETWORK
                var dl = await DownloadBytesAsync(url); // may throw HttpStatusException

                byte[] bytes = dl.Bytes;
                string ct = dl.ContentType ?? "";
                // Same detection order as for insertion: content type first, then the URL
                // extension, then the leading bytes.
                ImageKind kind = DetectKind(bytes, url, ct);

                // WebP thumbnails must be transcoded -> PNG via Skia
                if (kind == ImageKind.Webp)
                {
                    // Skia's size limits apply here too, so an oversized WebP thumbnail throws and
                    // the tile gets a placeholder.
                    bytes = LogoUtility.TranscodeToPngWithSkia(bytes, "WebP thumbnail");
                    kind = ImageKind.Png;
                }

                // Block these for search previews
                if (kind == ImageKind.Svg || kind == ImageKind.Heic || kind == ImageKind.Avif || kind == ImageKind.Unknown)
                    return null; // grid shows placeholder

                // common raster path (PNG/JPEG/GIF/BMP/TIFF/ICO):
                using (var raw = PrepareBitmapForInsert(bytes, kind))
                {
                    // draw into fixed-size square canvas with padding
                    var canvas = new Bitmap(CANVAS, CANVAS);
                    // Fits the image, aspect kept, inside the canvas minus MARGIN on each side and
                    // centres it. With a 200 px canvas and a 20 px margin, a 400×100 logo scales
                    // by min(160/400, 160/100) = 0.4 and is drawn at 160×40 at (20, 80).
                    using (var g = Graphics.FromImage(canvas))
                    {
                        g.Clear(Color.Transparent);
                        g.SmoothingMode = SmoothingMode.HighQuality;

                        float scale = Math.Min((CANVAS - 2f * MARGIN) / raw.Width,
                                               (CANVAS - 2f * MARGIN) / raw.Height);
                        // Math.Max stops a very thin image from rounding to zero width or height.
                        int w = Math.Max(1, (int)(raw.Width * scale));
                        int h = Math.Max(1, (int)(raw.Height * scale));
                        int x = (CANVAS - w) / 2, y = (CANVAS - h) / 2;

                        g.DrawImage(raw, x, y, w, h);
                    }

                    try
                    {
                        // The cache stores the padded tile, not the original, and a failed write
                        // is ignored because the tile is already built.
                        canvas.Save(cachePath, ImageFormat.Png);
                    }
                    catch { }


                    return canvas;
                }
            }

            /// <summary>
            /// Draws a bordered canvas of thumbnail size with a grey, bold label built from the
            /// logo's extension or MIME type.
            /// </summary>
            private Bitmap BuildPlaceholderTile(LogoResult lg)
            {
                var canvas = new Bitmap(CANVAS, CANVAS);

                using (var g = Graphics.FromImage(canvas))
                {
                    g.Clear(Theme.Surface);

                    // placeholder border
                    using (var p = new Pen(Theme.Border))
                        g.DrawRectangle(p, 0, 0, CANVAS - 1, CANVAS - 1);

                    string label = PlaceholderLabelFor(lg);

                    using (var font = new System.Drawing.Font("Segoe UI", 9f, FontStyle.Bold))
                    using (var brush = new SolidBrush(Color.Gray))
                    {
                        // Measuring at the canvas width minus 20 lets long labels wrap; the
                        // rectangle centres the wrapped text vertically with 10 pixels of inset on
                        // each side.
                        var sz = g.MeasureString(label, font, CANVAS - 20);
                        g.DrawString(label, font, brush,
                            new RectangleF(10f, (CANVAS - sz.Height) / 2f, CANVAS - 20, sz.Height));
                    }
                }

                return canvas;
            }


            /// <summary>
            /// Extension beats MIME type. Ext ".svg" gives "(SVG) preview not available"; with both
            /// empty the label is the plain "(preview not available)".
            /// </summary>
            private string PlaceholderLabelFor(LogoResult lg)
            {
                string ext = (lg.Ext ?? "").Trim().TrimStart('.').ToUpperInvariant();
                string mime = (lg.Mime ?? "").ToUpperInvariant();

                if (!string.IsNullOrEmpty(ext)) return "(" + ext + ") preview not available";
                if (!string.IsNullOrEmpty(mime)) return "(" + mime + ") preview not available";
                return "(preview not available)";
            }



            /// <summary>
            /// Fits as many square tiles per row as the minimum size allows, then stretches them to
            /// fill the width. With a usable width of 900, a minimum of 150 and 16 of margin, cols
            /// = 900 / 166 = 5 and cell = 900 / 5 − 16 = 164.
            /// </summary>
            private void ResizeThumbs()
            {
                if (_flow.Controls.Count == 0) return;

                // margin around each thumb (use the first PictureBox)
                int m = (_flow.Controls[0] as PictureBox).Margin.Horizontal; 

                // account for scrollbar only if visible
                int sb = _flow.VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0;

                // usable width: client width minus scrollbar and the flow's own left/right padding
                int W = _flow.ClientSize.Width - sb - _flow.Padding.Left - _flow.Padding.Right;

                // how many columns fit at a comfortable minimum size
                int cols = Math.Max(1, W / (MIN_THUMB + m));

                // compute exact cell size so the row perfectly fills the width
                int cell = W / cols - m;

                // Only PictureBox tiles are resized; any other control in the grid is left as it
                // is.
                foreach (Control c in _flow.Controls)
                {
                    if (!(c is PictureBox pb)) continue;
                    pb.Size = new Size(cell, cell);
                }
            }

            /// <summary>
            /// Returns the LogoResult that Populate stored in the tile's Tag. Closing with OK is
            /// what InsertLogo checks before inserting.
            /// </summary>
            private void OnThumbClick(object s, EventArgs a)
            {
                SelectedLogo = (LogoResult)((PictureBox)s).Tag; 
                DialogResult = DialogResult.OK;
                Close();
            }
        }


        // helper for thumbnail
        private static string GetThumbnailCachePath(string url)
        {
            // Hashing the URL gives a fixed 32-hex-character file name, so the same URL always
            // maps to the same file. Calling this creates the thumbnails folder if it is missing.
            using (var md5 = MD5.Create())
            {
                // Create safe filename from the URL
                string hash = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(url)))
                                          .Replace("-", "").ToLowerInvariant();
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                             "CaldeTia", "thumbnails");
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);

                // Always cache as .png
                return Path.Combine(folder, hash + ".png");
            }
        }

        /// <summary>
        /// Matches the same byte signatures that DetectKind uses, and returns true for any of them.
        /// Input shorter than 12 bytes is treated as having no signature.
        /// </summary>
        private static bool HasKnownMagic(byte[] b)
        {
            if (b == null || b.Length < 12) return false;
            // PNG
            if (b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return true;
            // JPEG
            if (b[0] == 0xFF && b[1] == 0xD8) return true;
            // GIF
            if (b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46) return true;
            // BMP
            if (b[0] == 0x42 && b[1] == 0x4D) return true;
            // TIFF (II*\0 or MM\0*)
            if ((b[0] == 0x49 && b[1] == 0x49 && b[2] == 0x2A && b[3] == 0x00) ||
                (b[0] == 0x4D && b[1] == 0x4D && b[2] == 0x00 && b[3] == 0x2A)) return true;
            // ICO
            if (b[0] == 0x00 && b[1] == 0x00 && b[2] == 0x01 && b[3] == 0x00) return true;
            // WEBP (RIFF....WEBP)
            if (b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46 &&
                b[8] == 0x57 && b[9] == 0x45 && b[10] == 0x42 && b[11] == 0x50) return true;
            return false;
        }

    }
}
