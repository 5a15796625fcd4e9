/*
 * Serves the game's audience pages and JSON feeds through a small hand-written HTTP/1.1 server
 * built on a raw TcpListener. Start binds all interfaces and runs an accept loop that hands each
 * connection to HandleClientAsync. That method reads one request with ReadHttpRequestAsync, routes
 * it by lower-cased path, writes one response and closes the socket. Game state comes from the
 * state provider on every /api/state request, and sign-up requests go to the callbacks from
 * SetApplicantCallbacks, which may be left unset. The venue logo lives in a volatile field shared
 * by the connection tasks, so its bytes are decoded once per logo change and served from a
 * versioned URL.
 */
using Selvavel.Shared;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace DealOrNoDeal.Services
{
    public sealed partial class DealWebCastServer : IDisposable
    {
        private static readonly JsonSerializerOptions WebJsonOptions = new() { PropertyNameCaseInsensitive = true };
        /// <summary>
        /// Boundary token between frames of the multipart stream; the response header and every
        /// frame's delimiter line both use it, so they always match.
        /// </summary>
        private const string MjpegBoundary = "dondframe";
        private const string LogSource = "DealOrNoDeal";
        /// <summary>
        /// Used when Start is given a port outside 1024–65535.
        /// </summary>
        private const int DefaultPort = 8088;

        /// <summary>
        /// Invoked on a thread-pool connection task for each /api/state request, so it may run at
        /// the same time as other requests.
        /// </summary>
        private readonly Func<AudienceBroadcastPayload> _stateProvider;
        /// <summary>
        /// May be null, in which case /mjpeg and /rotation answer 503.
        /// </summary>
        private readonly IRotationRenderer _captureRenderer;
        /// <summary>
        /// Both applicant callbacks stay null until SetApplicantCallbacks runs. Until then
        /// /api/apply-info reports a closed portal and /api/apply refuses entries with a fixed
        /// message.
        /// </summary>
        private Func<DealOrNoDeal.Models.ApplicantPortalInfo>? _applicantInfoProvider;
        private Func<string, DealOrNoDeal.Models.ApplicantSubmitResult>? _applicantSubmitHandler;

        /// <summary>
        /// Start recreates these and Stop clears them; the accept loop works on local copies, so
        /// clearing the fields doesn't pull them out from under a running loop.
        /// </summary>
        private TcpListener? _listener;
        private CancellationTokenSource? _cts;

        public bool IsRunning { get; private set; }
        /// <summary>
        /// Each URL is rebuilt on every read from LocalNetworkHelper's current address and the
        /// current Port.
        /// </summary>
        public string BoardUrl => $"http://{LocalNetworkHelper.GetLocalIPv4()}:{Port}/board";
        public string ApplyUrl => $"http://{LocalNetworkHelper.GetLocalIPv4()}:{Port}/apply";
        public string MjpegUrl => $"http://{LocalNetworkHelper.GetLocalIPv4()}:{Port}/mjpeg";
        public int Port { get; private set; } = DefaultPort;

        /// <summary>
        /// Holds the original data URI for change detection, the MIME type and decoded bytes to
        /// serve, and the versioned URL handed to the board page.
        /// </summary>
        private sealed record VenueLogoAsset(string DataUri, string ContentType, byte[] Bytes, string Url);
        private const string StaticCacheControl = "public, max-age=3600";
        /// <summary>
        /// Read and replaced by concurrent connection tasks. Because the whole immutable record is
        /// swapped by reference, a reader gets either the old asset or the new one as a unit.
        /// </summary>
        private volatile VenueLogoAsset? _venueLogo;

        public DealWebCastServer(Func<AudienceBroadcastPayload> stateProvider, IRotationRenderer? captureRenderer = null)
        {
            _stateProvider = stateProvider ?? throw new ArgumentNullException(nameof(stateProvider));
            _captureRenderer = captureRenderer!;
        }

        /// <summary>
        /// Can be called before or after Start; each request reads whichever delegates are current
        /// at that moment.
        /// </summary>
        public void SetApplicantCallbacks(Func<DealOrNoDeal.Models.ApplicantPortalInfo> infoProvider, Func<string, DealOrNoDeal.Models.ApplicantSubmitResult> submitHandler)
        {
            _applicantInfoProvider = infoProvider;
            _applicantSubmitHandler = submitHandler;
        }

        /// <summary>
        /// Stops any earlier listener first, so a second call restarts on the new port. Returns
        /// false when binding fails, leaving IsRunning false.
        /// </summary>
        public bool Start(int port)
        {
            Stop();

            // A port below 1024 or above 65535 falls back to 8088; for example, Start(80) listens
            // on 8088 and the public URLs report 8088.
            Port = port is >= 1024 and <= 65535 ? port : DefaultPort;
            _cts = new CancellationTokenSource();
            try
            {
                // IPAddress.Any accepts connections on every network interface, so phones on the
                // local network can reach it, not just this machine.
                _listener = new TcpListener(IPAddress.Any, Port);
                _listener.Start();
                IsRunning = true;
                Globals.LogInfo(LogSource, $"DealWebCastServer listening on port {Port}.");
            }
            catch (Exception ex)
            {
                // The bind failure is logged and reported through the return value; the token
                // source created above stays until the next Stop or Start disposes it.
                Globals.LogError(LogSource, $"DealWebCastServer.Start({Port})", ex);
                _listener = null;
                IsRunning = false;
                return false;
            }

            // Local copies keep the loop tied to this listener and token even after Stop nulls the
            // fields.
            var listener = _listener;
            var token = _cts.Token;

            _ = Task.Run(async () =>
            {
                try
                {
                    while (!token.IsCancellationRequested)
                    {
                        // Stop's cancellation or listener shutdown ends this await with one of the
                        // exceptions caught below, and the loop exits without logging.
                        var client = await listener.AcceptTcpClientAsync(token);
                        // Each client runs on its own task that is not awaited, so a long-lived
                        // MJPEG connection doesn't hold up new accepts.
                        _ = Task.Run(() => HandleClientAsync(client, token), token);
                    }
                }
                catch (OperationCanceledException) { }
                catch (ObjectDisposedException) { }
                catch (SocketException) { }
                catch (Exception ex)
                {
                    Globals.LogError(LogSource, "DealWebCastServer.AcceptLoop", ex);
                }
            }, token);

            return true;
        }

        /// <summary>
        /// Cancels before disposing, so the accept loop and every connection task sharing the
        /// token, including open MJPEG streams, see the cancellation. When the server was never
        /// started, this only clears IsRunning.
        /// </summary>
        public void Stop()
        {
            IsRunning = false;
            if (_cts != null)
            {
                try { _cts.Cancel(); } catch { /* ignore */ }
                _cts.Dispose();
                _cts = null;
            }
            if (_listener != null)
            {
                try { _listener.Stop(); } catch { /* ignore */ }
                _listener = null;
            }
        }

        private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
        {
            // The client is disposed on every exit path, so each connection serves exactly one
            // request, matching the Connection: close header.
            using (client)
            {
                try
                {
                    // Disables Nagle batching so small writes such as headers and per-frame
                    // delimiters go out at once.
                    client.NoDelay = true;
                    await using var stream = client.GetStream();

                    var request = await ReadHttpRequestAsync(stream, ct);
                    // Null means the peer closed before a complete request arrived or the buffer
                    // filled; nothing is written back.
                    if (request == null) return;

                    // A CORS preflight gets a bodyless 204 whatever the path.
                    if (request.Value.Method == "OPTIONS")
                    {
                        await WriteOptionsResponseAsync(stream, ct);
                        return;
                    }

                    switch (request.Value.Path)
                    {
                        case "/api/state":
                            {
                                var payload = _stateProvider();
                                // Swaps the logo data URI for a short versioned URL before
                                // serializing, so the board's text comparison works on small
                                // payloads and the image is fetched separately and cached.
                                payload.VenueLogoDataUri = PublishVenueLogo(payload.VenueLogoDataUri);
                                // Serialized with default options, so property names keep their C#
                                // casing, which is exactly what the page scripts read
                                // (d.EffectiveScene, info.IsOpen, res.Ok).
                                var json = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload));
                                await WriteResponseAsync(stream, "application/json; charset=utf-8", json, ct, cacheControl: "no-store");
                                break;
                            }
                        case "/api/apply-info":
                            {
                                // With no info provider the page receives IsOpen = false and shows
                                // its closed notice.
                                var info = _applicantInfoProvider?.Invoke() ?? new DealOrNoDeal.Models.ApplicantPortalInfo { IsOpen = false };
                                var json = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(info));
                                await WriteResponseAsync(stream, "application/json; charset=utf-8", json, ct, cacheControl: "no-store");
                                break;
                            }
                        // The when clause lets a non-POST request to /api/apply fall through to
                        // the default branch, which returns the board page.
                        case "/api/apply" when request.Value.Method == "POST":
                            {
                                DealOrNoDeal.Models.ApplicantSubmitResult result;
                                if (_applicantSubmitHandler == null)
                                {
                                    result = new DealOrNoDeal.Models.ApplicantSubmitResult { Ok = false, Message = "Contestant sign-ups are not active right now." };
                                }
                                else
                                {
                                    // A missing, non-string or unparsable name field reaches the
                                    // handler as an empty string, leaving validation to the
                                    // handler.
                                    var rawName = string.Empty;
                                    try
                                    {
                                        using var doc = JsonDocument.Parse(request.Value.Body);
                                        // The property lookup is case-sensitive and matches the
                                        // lower-case key the apply page posts.
                                        if (doc.RootElement.TryGetProperty("name", out var nameElement) && nameElement.ValueKind == JsonValueKind.String)
                                        {
                                            rawName = nameElement.GetString() ?? string.Empty;
                                        }
                                    }
                                    catch
                                    {
                                        rawName = string.Empty;
                                    }
                                    result = _applicantSubmitHandler(rawName);
                                }
                                var json = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(result));
                                await WriteResponseAsync(stream, "application/json; charset=utf-8", json, ct, cacheControl: "no-store");
                                break;
                            }
                        // All three paths serve the same sign-up page.
                        case "/apply":
                        case "/join":
                        case "/signup":
                            {
                                var bytes = Encoding.UTF8.GetBytes(ApplyHtml);
                                await WriteResponseAsync(stream, "text/html; charset=utf-8", bytes, ct, cacheControl: "no-store");
                                break;
                            }
                        // Matches only after a logo has been published; before that, this path
                        // falls through to the board page. The parser has already dropped the ?v=
                        // query, so any version value serves the current bytes.
                        case "/assets/venue-logo" when _venueLogo is { } logo:
                            {
                                await WriteResponseAsync(stream, logo.ContentType, logo.Bytes, ct, cacheControl: StaticCacheControl);
                                break;
                            }
                        case "/assets/opening-bg.jpg":
                            {
                                // A missing bundled asset is served as an empty 200 body rather
                                // than as an error status.
                                var bytes = DealSoundService.ReadBundledAsset("assets/opening_bg.jpg") ?? Array.Empty<byte>();
                                await WriteResponseAsync(stream, "image/jpeg", bytes, ct, cacheControl: StaticCacheControl);
                                break;
                            }
                        case "/assets/opening-logo.png":
                            {
                                var bytes = DealSoundService.ReadBundledAsset("assets/opening_logo.png") ?? Array.Empty<byte>();
                                await WriteResponseAsync(stream, "image/png", bytes, ct, cacheControl: StaticCacheControl);
                                break;
                            }
                        // Keeps the connection open and writes frames until cancellation or a
                        // failed write.
                        case "/mjpeg":
                        case "/rotation":
                            await StreamMjpegAsync(stream, ct);
                            break;
                        // Any other path, including / and /board, gets the audience board page.
                        default:
                            {
                                var boardBytes = Encoding.UTF8.GetBytes(BoardHtml);
                                await WriteResponseAsync(stream, "text/html; charset=utf-8", boardBytes, ct, cacheControl: "no-store");
                                break;
                            }
                    }
                }
                catch (IOException) { /* peer reset */ }
                catch (SocketException) { /* peer reset */ }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    // Unexpected errors are logged; peer resets and cancellation, caught above,
                    // are dropped without logging.
                    Globals.LogError(LogSource, "DealWebCastServer.HandleClient", ex);
                }
            }
        }

        /// <summary>
        /// The parts are PNG images inside a multipart/x-mixed-replace response. Each part is a
        /// boundary line, its own headers, the image bytes and a trailing CRLF.
        /// </summary>
        private async Task StreamMjpegAsync(NetworkStream stream, CancellationToken ct)
        {
            if (_captureRenderer == null)
            {
                await WriteResponseAsync(stream, "text/plain", Encoding.UTF8.GetBytes("Capture unavailable"), ct, "503 Service Unavailable", "no-store");
                return;
            }

            // No Content-Length is sent; the response is open-ended and ends only when the socket
            // closes.
            await stream.WriteAsync(Encoding.ASCII.GetBytes(
                "HTTP/1.1 200 OK\r\n" +
                $"Content-Type: multipart/x-mixed-replace; boundary={MjpegBoundary}\r\n" +
                "Cache-Control: no-store\r\n" +
                "Access-Control-Allow-Origin: *\r\n" +
                "Connection: close\r\n\r\n"), ct);

            while (!ct.IsCancellationRequested)
            {
                // A null render skips that tick but keeps the stream open.
                var bmp = await _captureRenderer.RenderRotationAsync();
                if (bmp is not null)
                {
                    var png = BitmapToPng(bmp);
                    var header =
                        $"--{MjpegBoundary}\r\n" +
                        "Content-Type: image/png\r\n" +
                        $"Content-Length: {png.Length}\r\n\r\n";
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(header), ct);
                    await stream.WriteAsync(png, ct);
                    await stream.WriteAsync(Encoding.ASCII.GetBytes("\r\n"), ct);
                    await stream.FlushAsync(ct);
                }
                // This allows at most 2.5 frames per second (1000 / 400) before render and encode
                // time. Cancellation during the delay throws and ends the stream.
                await Task.Delay(400, ct);
            }
        }

        /// <summary>
        /// Reads until the headers and the declared body are buffered, then returns the method
        /// upper-cased, the path lower-cased with its query removed, and the UTF-8 body. Returns
        /// null if the socket closes first or the 12 KB buffer fills.
        /// </summary>
        private static async Task<(string Method, string Path, string Body)?> ReadHttpRequestAsync(NetworkStream stream, CancellationToken ct)
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Sets a 5-second deadline for the whole read. When it expires, ReadAsync throws
            // OperationCanceledException, which HandleClientAsync swallows.
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(5));

            // With the body at its 8,192-byte cap, this leaves 4,096 bytes for the request line
            // and headers.
            var buffer = new byte[12_288];
            var total = 0;
            var headerEndByteIdx = -1;
            var contentLength = 0;
            var method = "GET";
            var path = "/";

            while (total < buffer.Length)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(total, buffer.Length - total), timeoutCts.Token);
                if (read <= 0) break;
                total += read;

                if (headerEndByteIdx < 0)
                {
                    // Rescans from the start after each read; the header block ends at the first
                    // CRLF CRLF.
                    for (var i = 0; i <= total - 4; i++)
                    {
                        if (buffer[i] == 13 && buffer[i + 1] == 10 && buffer[i + 2] == 13 && buffer[i + 3] == 10)
                        {
                            // Index of the first body byte.
                            headerEndByteIdx = i + 4;
                            var headers = Encoding.ASCII.GetString(buffer, 0, i).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
                            if (headers.Length == 0) return null;

                            var startParts = headers[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                            if (startParts.Length >= 1) method = startParts[0].ToUpperInvariant();
                            // For example, 'GET /Assets/Venue-Logo?v=AB12 HTTP/1.1' yields the
                            // path '/assets/venue-logo'.
                            if (startParts.Length >= 2) path = startParts[1].Split('?')[0].ToLowerInvariant();
                            foreach (var header in headers.Skip(1))
                            {
                                if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase) &&
                                    int.TryParse(header.Substring("Content-Length:".Length).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedLen))
                                {
                                    // Clamped to 0–8192, so 'Content-Length: 20000' reads only
                                    // 8,192 body bytes and '-5' reads none.
                                    contentLength = Math.Clamp(parsedLen, 0, 8192);
                                }
                            }
                            break;
                        }
                    }
                }

                // Can already be true on the read that found the headers, when the body arrived
                // with them; bytes past the declared length are ignored.
                if (headerEndByteIdx >= 0 && total >= headerEndByteIdx + contentLength)
                {
                    var body = contentLength > 0
                        ? Encoding.UTF8.GetString(buffer, headerEndByteIdx, contentLength)
                        : string.Empty;
                    return (method, path, body);
                }
            }
            // Reached when the peer closes early or the buffer fills before the request is
            // complete.
            return null;
        }

        private static async Task WriteOptionsResponseAsync(NetworkStream stream, CancellationToken ct)
        {
            await stream.WriteAsync(Encoding.ASCII.GetBytes(
                "HTTP/1.1 204 No Content\r\n" +
                "Access-Control-Allow-Origin: *\r\n" +
                "Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n" +
                "Access-Control-Allow-Headers: Content-Type\r\n" +
                "Connection: close\r\n\r\n"), ct);
            // Every route writes through to the socket before HandleClientAsync disposes the
            // client.
            await stream.FlushAsync(ct);
        }

        /// <summary>
        /// Publishes a venue logo as an immutable, versioned asset so the audience page can poll
        /// state without dragging the logo bytes along every cycle. The version is derived from
        /// the logo content, so replacing the logo simply points the page at a new URL and the
        /// base64 payload is decoded at most once per logo change.
        /// </summary>
        private string? PublishVenueLogo(string? dataUri)
        {
            // Reads the volatile field once, so the comparison and the returned URL come from the
            // same asset.
            var current = _venueLogo;
            if (current != null && string.Equals(current.DataUri, dataUri, StringComparison.Ordinal))
            {
                // Same data URI as last time, so the cached URL is reused without decoding or
                // hashing.
                return current.Url;
            }
            if (string.IsNullOrEmpty(dataUri) || !dataUri.StartsWith("data:", StringComparison.Ordinal))
            {
                // Empty values and ordinary URLs pass through unchanged.
                return dataUri;
            }
            var separator = dataUri.IndexOf(',');
            var mimeEnd = dataUri.IndexOf(';');
            // Requires a ';' before the ','. For example, 'data:image/png;base64,...' gives
            // mimeEnd 14 and separator 21, while a data URI with no ';' is returned unchanged.
            if (separator < 0 || mimeEnd < 0 || separator < mimeEnd)
            {
                return dataUri;
            }

            // Everything after the comma is decoded as base64. Invalid base64 throws
            // FormatException, which HandleClientAsync logs, and the request gets no response.
            var bytes = Convert.FromBase64String(dataUri[(separator + 1)..]);
            // The version is the first 16 hex characters (64 bits) of the SHA-256 of the decoded
            // bytes, so identical images always produce the same URL.
            var version = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).Substring(0, 16);
            // The content type is the text between 'data:' and ';', for example 'image/png'.
            var asset = new VenueLogoAsset(
                dataUri,
                ContentType: dataUri[5..mimeEnd],
                Bytes: bytes,
                Url: "/assets/venue-logo?v=" + version);
            _venueLogo = asset;
            return asset.Url;
        }

        /// <summary>
        /// Writes a complete fixed-length response with Access-Control-Allow-Origin * and
        /// Connection: close; the status defaults to 200 and the cache policy to no-store.
        /// </summary>
        private static async Task WriteResponseAsync(NetworkStream stream, string contentType, byte[] body, CancellationToken ct, string status = "200 OK", string cacheControl = "no-store")
        {
            var header =
                $"HTTP/1.1 {status}\r\n" +
                $"Content-Type: {contentType}\r\n" +
                $"Content-Length: {body.Length}\r\n" +
                $"Cache-Control: {cacheControl}\r\n" +
                $"Access-Control-Allow-Origin: *\r\n" +
                "Connection: close\r\n\r\n";
            // The header block is ASCII-encoded, so the status and content type must be plain
            // ASCII.
            await stream.WriteAsync(Encoding.ASCII.GetBytes(header), ct);
            await stream.WriteAsync(body, ct);
            await stream.FlushAsync(ct);
        }

        /// <summary>
        /// Encodes one rendered bitmap as a standalone PNG, using a new encoder and memory stream
        /// on each call.
        /// </summary>
        private static byte[] BitmapToPng(BitmapSource bmp)
        {
            using var ms = new MemoryStream();
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            encoder.Save(ms);
            return ms.ToArray();
        }

        /// <summary>
        /// Dispose only stops the server; Start can still be called again afterwards.
        /// </summary>
        public void Dispose() => Stop();
    }
}
