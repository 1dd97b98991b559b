/*
 * Serves a small HTTP/1.1 API on the loopback interface so a web page in the local browser can
 * drive the recorder: check health, list devices, start and stop a recording, download segment
 * files and delete a session. LocalApiServer accepts TCP connections in a background loop and
 * handles each one on its own task. HttpRequestData parses one request from the raw stream. The
 * handler screens the Origin and Host headers, dispatches on method and path to RecorderService,
 * and writes one response with CORS headers before closing the connection. Start must be called
 * before requests are served, and Dispose stops the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace RenneLin.RTCRecorder
{
    internal sealed class LocalApiServer : IDisposable
    {
        /// <summary>
        /// Origins are matched as whole strings, scheme and port included, ignoring case. A request
        /// with no Origin header at all, as from a non-browser client, is never tested against this
        /// set.
        /// </summary>
        private static readonly HashSet<string> AllowedOrigins = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "https://performances.example",
            "https://portal.example",
            "https://www.portal.example",
            "http://localhost:3000",
            "http://127.0.0.1:3000"
        };

        private readonly RecorderService _recorder;
        private readonly TcpListener _listener;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// The 1 MiB limit on JSON text matches the request body cap that HttpRequestData.ReadAsync
        /// enforces.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = 1048576 };
        /// <summary>
        /// Kept so Dispose can wait briefly for the accept loop to finish.
        /// </summary>
        private Task _loop;

        public LocalApiServer(RecorderService recorder, int port)
        {
            _recorder = recorder;
            // Binding to the loopback address means only processes on this machine can connect,
            // whatever port is given.
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            _listener.Start();
            // The accept loop runs on the thread pool, so Start returns at once; it is meant to be
            // called once per instance.
            _loop = Task.Run(AcceptLoopAsync);
        }

        private async Task AcceptLoopAsync()
        {
            // Dispose cancels the token and stops the listener. The pending accept then throws,
            // the catch sees cancellation and skips the delay, and the loop ends.
            while (!_cts.IsCancellationRequested)
            {
                TcpClient client = null;
                try
                {
                    client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    // Deliberately not awaited, so a slow client never holds up the next accept.
                    // HandleClientAsync catches its own exceptions and disposes the client.
                    Task.Run(() => HandleClientAsync(client));
                }
                catch
                {
                    if (!_cts.IsCancellationRequested)
                    {
                        // Pausing 200 ms after a failed accept while still running keeps a
                        // repeating error from spinning the loop.
                        await Task.Delay(200).ConfigureAwait(false);
                    }

                    if (client != null)
                    {
                        client.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Each connection carries exactly one request and one response, marked "Connection:
        /// close". The checks run in a fixed order: origin, then host, then the preflight, then the
        /// routes. Because of this, a preflight from an unlisted origin also gets 403. Any
        /// exception that escapes a route, such as malformed JSON on /start, becomes a 500 with the
        /// message as error.
        /// </summary>
        private async Task HandleClientAsync(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    HttpRequestData request = await HttpRequestData.ReadAsync(stream).ConfigureAwait(false);
                    if (request == null)
                    {
                        // A null request means the peer closed before a full header arrived, or
                        // the request line had fewer than two words, so nothing is written back.
                        return;
                    }

                    // An absent Origin header becomes an empty string. That skips the allowlist
                    // test and, further on, leaves out all CORS headers in WriteResponseAsync.
                    string origin = request.Headers.ContainsKey("Origin") ? request.Headers["Origin"] : "";
                    if (!string.IsNullOrWhiteSpace(origin) && !AllowedOrigins.Contains(origin))
                    {
                        await WriteJsonAsync(stream, 403, new { ok = false, error = "Origen no autorizado." }, origin).ConfigureAwait(false);
                        return;
                    }

                    // A browser's Host other than loopback's is a foreign hostname rebound here.
                    string host = request.Headers.ContainsKey("Host") ? request.Headers["Host"].Split(':')[0] : "localhost";
                    // A missing Host header counts as "localhost". The port part is dropped before
                    // comparing, so "localhost:17845" passes.
                    if (host != "127.0.0.1" && !host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
                    {
                        await WriteJsonAsync(stream, 403, new { ok = false, error = "Host no autorizado." }, origin).ConfigureAwait(false);
                        return;
                    }

                    if (request.Method == "OPTIONS")
                    {
                        // Preflight replies carry no body; the CORS headers added in
                        // WriteResponseAsync are what the browser needs.
                        await WriteResponseAsync(stream, 204, "No Content", "text/plain", new byte[0], origin, null).ConfigureAwait(false);
                        return;
                    }

                    if (request.Method == "GET" && request.Path == "/health")
                    {
                        RecorderStatus status = _recorder.GetStatus();
                        // "ok" mirrors Ready, so a page can treat health as failed whenever a
                        // default microphone or output is missing.
                        await WriteJsonAsync(stream, 200, new
                        {
                            ok = status.Ready,
                            service = "RenneLin RTC Recorder",
                            version = "1.1.0",
                            recording = status.Recording,
                            ready = status.Ready,
                            microphone = status.Microphone,
                            output = status.Output,
                            error = status.Error
                        }, origin).ConfigureAwait(false);
                        return;
                    }

                    if (request.Method == "GET" && request.Path == "/devices")
                    {
                        await WriteJsonAsync(stream, 200, _recorder.GetDevices(), origin).ConfigureAwait(false);
                        return;
                    }

                    if (request.Method == "POST" && request.Path == "/start")
                    {
                        // A missing body is treated as empty. JSON the serializer cannot parse
                        // throws here and reaches the outer catch as a 500.
                        StartRequest startRequest = _json.Deserialize<StartRequest>(Encoding.UTF8.GetString(request.Body ?? new byte[0]));
                        Guid unusedSession;
                        // Only the sessionId's form as a Guid is checked here; RecorderService
                        // normalizes it again to pick the folder name.
                        if (startRequest == null || !Guid.TryParse(startRequest.SessionId, out unusedSession))
                        {
                            await WriteJsonAsync(stream, 400, new { ok = false, error = "sessionId no válido." }, origin).ConfigureAwait(false);
                            return;
                        }

                        try
                        {
                            StartResult result = _recorder.Start(startRequest);
                            await WriteJsonAsync(stream, 200, new
                            {
                                ok = true,
                                sessionId = result.SessionId,
                                startedAt = result.StartedAt,
                                microphoneName = result.MicrophoneName,
                                outputName = result.OutputName,
                                segmentMinutes = result.SegmentMinutes
                            }, origin).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            // Failures from RecorderService.Start, such as a recording already
                            // running or no default device, are reported as 409 conflicts with
                            // their message.
                            await WriteJsonAsync(stream, 409, new { ok = false, error = ex.Message }, origin).ConfigureAwait(false);
                        }
                        return;
                    }

                    if (request.Method == "POST" && request.Path == "/stop")
                    {
                        try
                        {
                            // StopAsync throws when nothing is recording, which gives a 409. On
                            // success the StopResult, with its segment list, is nested under
                            // "session".
                            StopResult result = await _recorder.StopAsync().ConfigureAwait(false);
                            await WriteJsonAsync(stream, 200, new { ok = true, session = result }, origin).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            await WriteJsonAsync(stream, 409, new { ok = false, error = ex.Message }, origin).ConfigureAwait(false);
                        }
                        return;
                    }

                    if (request.Method == "DELETE" && request.Path.StartsWith("/session/", StringComparison.OrdinalIgnoreCase))
                    {
                        // Everything after "/session/" is taken as the id and unescaped.
                        // CleanupSession rejects anything that is not a Guid with an
                        // ArgumentException, which also becomes a 409.
                        string sessionId = Uri.UnescapeDataString(request.Path.Substring("/session/".Length));
                        try
                        {
                            _recorder.CleanupSession(sessionId);
                            await WriteJsonAsync(stream, 200, new { ok = true }, origin).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            await WriteJsonAsync(stream, 409, new { ok = false, error = ex.Message }, origin).ConfigureAwait(false);
                        }
                        return;
                    }

                    if (request.Method == "GET" && request.Path.StartsWith("/session/", StringComparison.OrdinalIgnoreCase))
                    {
                        // For "/session/abc/file/mic_1.mp3" the parts are
                        // ["session","abc","file","mic_1.mp3"], so four parts with "file" third.
                        // Unescaping happens after the split, so an encoded slash stays inside one
                        // part and is then rejected by ResolveSessionFile.
                        string[] parts = request.Path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length == 4 && string.Equals(parts[2], "file", StringComparison.OrdinalIgnoreCase))
                        {
                            string sessionId = Uri.UnescapeDataString(parts[1]);
                            string fileName = Uri.UnescapeDataString(parts[3]);
                            string path = _recorder.ResolveSessionFile(sessionId, fileName);
                            if (path != null && File.Exists(path))
                            {
                                byte[] body = await ReadAllBytesAsync(path).ConfigureAwait(false);
                                await WriteResponseAsync(stream, 200, "OK", "audio/mpeg", body, origin, Path.GetFileName(path)).ConfigureAwait(false);
                                return;
                            }
                        }
                    }

                    // Unknown routes, file paths of the wrong shape, and files that fail to
                    // resolve or no longer exist all end up here as 404.
                    await WriteJsonAsync(stream, 404, new { ok = false, error = "Ruta no encontrada." }, origin).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    try
                    {
                        // An empty origin means the error reply carries no CORS headers. The inner
                        // catch swallows a second failure, for example when the peer has already
                        // gone.
                        await WriteJsonAsync(stream, 500, new { ok = false, error = ex.Message }, "").ConfigureAwait(false);
                    }
                    catch
                    {
                    }
                }
            }
        }

        private async Task WriteJsonAsync(NetworkStream stream, int status, object value, string origin)
        {
            byte[] body = Encoding.UTF8.GetBytes(_json.Serialize(value));
            // The reason phrase is only "OK" or "Error"; clients are expected to rely on the
            // numeric status.
            await WriteResponseAsync(stream, status, status == 200 ? "OK" : "Error", "application/json; charset=utf-8", body, origin, null).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds the status line and headers as ASCII text, ending with the blank line, then sends
        /// the body separately. Content-Length is always set, so a client can read the whole reply
        /// before the connection closes.
        /// </summary>
        private static async Task WriteResponseAsync(NetworkStream stream, int status, string reason, string contentType, byte[] body, string origin, string downloadName)
        {
            StringBuilder header = new StringBuilder();
            header.Append("HTTP/1.1 ").Append(status).Append(' ').Append(reason).Append("\r\n");
            header.Append("Content-Type: ").Append(contentType).Append("\r\n");
            header.Append("Content-Length: ").Append(body.Length).Append("\r\n");
            header.Append("Cache-Control: no-store\r\n");
            header.Append("Connection: close\r\n");
            // The CORS headers echo back whatever origin the caller passes. The
            // GET,POST,DELETE,OPTIONS list covers every method the handler routes.
            if (!string.IsNullOrWhiteSpace(origin))
            {
                header.Append("Access-Control-Allow-Origin: ").Append(origin).Append("\r\n");
                header.Append("Vary: Origin\r\n");
                header.Append("Access-Control-Allow-Headers: Content-Type\r\n");
                header.Append("Access-Control-Allow-Methods: GET,POST,DELETE,OPTIONS\r\n");
                // This header answers the browser's private-network preflight, which a page served
                // from a public origin needs before it may call a loopback address.
                header.Append("Access-Control-Allow-Private-Network: true\r\n");
            }
            if (!string.IsNullOrWhiteSpace(downloadName))
            {
                // Double quotes are removed so the name cannot end the quoted filename value
                // early.
                header.Append("Content-Disposition: attachment; filename=\"")
                    .Append(downloadName.Replace("\"", ""))
                    .Append("\"\r\n");
            }
            header.Append("\r\n");

            byte[] headerBytes = Encoding.ASCII.GetBytes(header.ToString());
            await stream.WriteAsync(headerBytes, 0, headerBytes.Length).ConfigureAwait(false);
            if (body.Length > 0)
            {
                await stream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Opens the file for asynchronous reads, sizes the buffer from the length seen at open,
        /// and loops because one ReadAsync may return fewer bytes than asked. A read of 0 ends the
        /// loop early.
        /// </summary>
        private static async Task<byte[]> ReadAllBytesAsync(string path)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true))
            {
                byte[] buffer = new byte[fs.Length];
                int offset = 0;
                while (offset < buffer.Length)
                {
                    int read = await fs.ReadAsync(buffer, offset, buffer.Length - offset).ConfigureAwait(false);
                    if (read == 0)
                    {
                        break;
                    }
                    offset += read;
                }
                return buffer;
            }
        }

        /// <summary>
        /// Cancel comes first so the accept loop treats the exception from Stop as shutdown rather
        /// than retrying. The wait is capped at one second, and errors from both calls are ignored.
        /// </summary>
        public void Dispose()
        {
            _cts.Cancel();
            try { _listener.Stop(); } catch { }
            try { _loop?.Wait(1000); } catch { }
            _cts.Dispose();
        }
    }

    internal sealed class HttpRequestData
    {
        public string Method;
        public string Path;
        public Dictionary<string, string> Headers;
        public byte[] Body;

        /// <summary>
        /// Reads one request. The header is read a byte at a time so no body bytes are consumed
        /// past the blank line; the body is then read directly by Content-Length. The header is
        /// capped at 65536 bytes, and whatever was read by then is parsed. A body over 1 MiB
        /// throws.
        /// </summary>
        public static async Task<HttpRequestData> ReadAsync(NetworkStream stream)
        {
            List<byte> headerBytes = new List<byte>();
            byte[] one = new byte[1];
            int matched = 0;
            while (headerBytes.Count < 65536)
            {
                int read = await stream.ReadAsync(one, 0, 1).ConfigureAwait(false);
                if (read == 0)
                {
                    return null;
                }
                byte b = one[0];
                headerBytes.Add(b);
                // A small state machine for the sequence CR LF CR LF. States 0 and 2 expect 13,
                // states 1 and 3 expect 10. A mismatched CR restarts at 1, anything else at 0.
                // Tracing "\r\r\n\r\n" gives 1, 1, 2, 3, 4.
                matched = (b == (matched == 0 || matched == 2 ? 13 : 10))
                    ? matched + 1
                    : (b == 13 ? 1 : 0);
                if (matched == 4)
                {
                    break;
                }
            }

            string[] lines = Encoding.ASCII.GetString(headerBytes.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
            // Only the method and target are used; the protocol version, if present, is ignored.
            string[] requestLine = lines[0].Split(' ');
            if (requestLine.Length < 2)
            {
                return null;
            }

            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0)
                {
                    // Header names ignore case. A repeated header keeps its last value, and lines
                    // without a colon, or starting with one, are skipped.
                    headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
                }
            }

            int length = 0;
            if (headers.ContainsKey("Content-Length"))
            {
                // A missing or unparsable Content-Length leaves length at 0, so no body is read.
                int.TryParse(headers["Content-Length"], out length);
            }
            if (length < 0 || length > 1048576)
            {
                throw new InvalidOperationException("Solicitud demasiado grande.");
            }

            byte[] body = new byte[length];
            int offset = 0;
            while (offset < length)
            {
                // The loop stops if the stream ends before the declared length has arrived.
                int read = await stream.ReadAsync(body, offset, length - offset).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }
                offset += read;
            }

            string path = requestLine[1];
            int query = path.IndexOf('?');
            if (query >= 0)
            {
                // The query string is cut off, so routes match on the path alone, and the method
                // is upper-cased so "get" matches "GET".
                path = path.Substring(0, query);
            }

            return new HttpRequestData { Method = requestLine[0].ToUpperInvariant(), Path = path, Headers = headers, Body = body };
        }
    }
}
