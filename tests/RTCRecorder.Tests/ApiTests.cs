using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Xunit;

namespace RenneLin.RTCRecorder.Tests
{
    /// <summary>
    /// The routes, served by LocalApiServer on a free port over the real service and the stand-in
    /// sound card.
    /// </summary>
    public sealed class ApiTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts with an empty folder of
        /// its own, which Dispose deletes.
        /// </summary>
        private readonly string _directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        private readonly LocalApiServer _server;
        private readonly HttpClient _client;

        public ApiTests()
        {
            // Port 0 makes the OS pick a free port, and the listener is stopped at once so that
            // LocalApiServer can bind that same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _server = new LocalApiServer(new RecorderService(_directory), port);
            _server.Start();
            // The relative paths in SendAsync and the file urls resolve against this address.
            _client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + port) };
        }

        [Fact]
        public async Task HealthReportsTheDefaultDevices()
        {
            Dictionary<string, object> health = await SendAsync(HttpMethod.Get, "/health", HttpStatusCode.OK);
            // JavaScriptSerializer turns JSON booleans into boxed bools, so comparing with true
            // works on the object value.
            Assert.Equal(true, health["ready"]);
            Assert.NotNull(health["microphone"]);
        }

        [Fact]
        public async Task DevicesListsMicrophonesAndOutputs()
        {
            Dictionary<string, object> devices = await SendAsync(HttpMethod.Get, "/devices", HttpStatusCode.OK);
            Assert.Equal(true, Items(devices["microphones"]).Single()["isDefault"]);
            Assert.Equal(true, Items(devices["outputs"]).Single()["isDefault"]);
        }

        [Fact]
        public async Task RecordsBothChannelsAndServesTheirFiles()
        {
            string tone = Path.GetTempFileName();
            WaveFileWriter.CreateWaveFile16(tone, new SignalGenerator(22050, 1) { Frequency = 440, Gain = 0.5 }.Take(TimeSpan.FromSeconds(2)));
            Environment.SetEnvironmentVariable("RTCRECORDER_MIC_WAV", tone);
            Environment.SetEnvironmentVariable("RTCRECORDER_OUTPUT_WAV", null);
            // Recording runs 500 ms past the end of the tone, so each file should last at least 2
            // s, and only the microphone's file holds sound.
            Dictionary<string, object> session = await RecordAsync(Guid.NewGuid().ToString(), 2500);

            List<Dictionary<string, object>> files = Items(session["files"]);
            // The names are sorted, so the order in which the service lists the channels does not
            // matter.
            Assert.Equal(new[] { "mic_1.mp3", "output_1.mp3" }, files.Select(file => (string)file["fileName"]).OrderBy(name => name));
            foreach (Dictionary<string, object> file in files)
            {
                byte[] body = await _client.GetByteArrayAsync((string)file["url"]);
                // Convert.ToInt64 accepts the number whether the serializer returned it as an int
                // or as a long.
                Assert.Equal(Convert.ToInt64(file["sizeBytes"]), body.Length);
                // The downloaded bytes are hashed and written as lowercase hex without dashes,
                // which must match the sha256 the service reported.
                Assert.Equal(file["sha256"], BitConverter.ToString(SHA256.Create().ComputeHash(body)).Replace("-", "").ToLowerInvariant());
                Assert.True((int)file["durationSeconds"] >= 2);
                // Audio should be reported as present on the microphone channel only, because the
                // output played silence throughout.
                Assert.Equal((string)file["channel"] == "mic", (bool)file["studentAudioPresent"]);
                Assert.False((bool)file["atcAudioPresent"]);
            }
        }

        [Fact]
        public async Task DeletesASessionWithItsFiles()
        {
            string id = Guid.NewGuid().ToString();
            // Even half a second of recording must leave a mic_1.mp3 in the session's folder.
            await RecordAsync(id, 500);
            Assert.True(File.Exists(Path.Combine(_directory, id, "mic_1.mp3")));

            await SendAsync(HttpMethod.Delete, "/session/" + id, HttpStatusCode.OK);
            Assert.False(Directory.Exists(Path.Combine(_directory, id)));
        }

        [Fact]
        public async Task RefusesWhatTheRoutesCheck()
        {
            string id = Guid.NewGuid().ToString();
            // This sequence sets the checks out: "12" is refused as a session id, a missing body
            // is refused, and /stop with nothing recording is a conflict. After a good start, a
            // second /start with another id and a delete of the running session are both
            // conflicts, until /stop succeeds.
            await SendAsync(HttpMethod.Post, "/start", HttpStatusCode.BadRequest, "{\"sessionId\":\"12\"}");
            await SendAsync(HttpMethod.Post, "/start", HttpStatusCode.BadRequest);
            await SendAsync(HttpMethod.Post, "/stop", HttpStatusCode.Conflict);
            await SendAsync(HttpMethod.Post, "/start", HttpStatusCode.OK, "{\"sessionId\":\"" + id + "\"}");
            await SendAsync(HttpMethod.Post, "/start", HttpStatusCode.Conflict, "{\"sessionId\":\"" + Guid.NewGuid() + "\"}");
            await SendAsync(HttpMethod.Delete, "/session/" + id, HttpStatusCode.Conflict);
            await SendAsync(HttpMethod.Post, "/stop", HttpStatusCode.OK);

            // A file beside the session folders must not be reachable through a session's route.
            File.WriteAllText(Path.Combine(_directory, "other.mp3"), "x");
            // The %2F-encoded "../" must not lead out of the session's folder, and a file the
            // session lacks is also 404.
            await SendAsync(HttpMethod.Get, "/session/" + id + "/file/..%2Fother.mp3", HttpStatusCode.NotFound);
            await SendAsync(HttpMethod.Get, "/session/" + id + "/file/mic_9.mp3", HttpStatusCode.NotFound);
            // A delete whose path carries an encoded "../" is refused with 409, and the assertion
            // after it checks that the session's folder is still there.
            await SendAsync(HttpMethod.Delete, "/session/..%2F" + id, HttpStatusCode.Conflict);
            Assert.True(Directory.Exists(Path.Combine(_directory, id)));
        }

        [Fact]
        public async Task AnswersListedOriginsOnly()
        {
            HttpRequestMessage preflight = new HttpRequestMessage(HttpMethod.Options, "/start");
            preflight.Headers.Add("Origin", "http://localhost:3000");
            HttpResponseMessage response = await _client.SendAsync(preflight);
            // A preflight from a listed origin gets 204, with that origin echoed back rather than
            // a wildcard.
            Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
            Assert.Equal("http://localhost:3000", response.Headers.GetValues("Access-Control-Allow-Origin").Single());

            HttpRequestMessage unlisted = new HttpRequestMessage(HttpMethod.Get, "/health");
            unlisted.Headers.Add("Origin", "http://localhost:3001");
            // An origin differing only in port counts as unlisted and gets 403.
            Assert.Equal(HttpStatusCode.Forbidden, (await _client.SendAsync(unlisted)).StatusCode);

            HttpRequestMessage rebound = new HttpRequestMessage(HttpMethod.Get, "/health");
            rebound.Headers.Host = "rebound.example";
            // A Host header naming anything other than the loopback address is refused, even when
            // no Origin is sent.
            Assert.Equal(HttpStatusCode.Forbidden, (await _client.SendAsync(rebound)).StatusCode);
        }

        public void Dispose()
        {
            _client.Dispose();
            _server.Dispose();
            // The folder is deleted last, after the server that serves from it has been disposed.
            Directory.Delete(_directory, true);
        }

        private async Task<Dictionary<string, object>> RecordAsync(string sessionId, int milliseconds)
        {
            await SendAsync(HttpMethod.Post, "/start", HttpStatusCode.OK, "{\"sessionId\":\"" + sessionId + "\"}");
            await Task.Delay(milliseconds);
            // /stop's JSON holds the finished session under "session"; that object is returned.
            return (Dictionary<string, object>)(await SendAsync(HttpMethod.Post, "/stop", HttpStatusCode.OK))["session"];
        }

        private async Task<Dictionary<string, object>> SendAsync(HttpMethod method, string path, HttpStatusCode expected, string body = null)
        {
            HttpRequestMessage request = new HttpRequestMessage(method, path);
            if (body != null)
            {
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            }
            HttpResponseMessage response = await _client.SendAsync(request);
            Assert.Equal(expected, response.StatusCode);
            // The status is asserted before the body is parsed, so a wrong code fails with the
            // code and not with a parse error.
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync());
        }

        private static List<Dictionary<string, object>> Items(object list)
        {
            // The serializer gives JSON arrays as an enumerable of dictionaries, which is cast and
            // copied into a list.
            return ((IEnumerable)list).Cast<Dictionary<string, object>>().ToList();
        }
    }
}
