/*
 * Records two streams per session: the default microphone, and a loopback capture of the default
 * output device. Each stream goes into 5-minute MP3 segments in a folder named after the session's
 * Guid. Start builds both captures, each wired to a RecordingChannel. StopAsync stops them, waits
 * until both channels report stopped, and collects each channel's segment list into a StopResult.
 * The data classes carry requests and results; SegmentFile and StopResult use lowercase property
 * names, which become the JSON keys unchanged. RecorderService state is guarded by one lock, and
 * each channel keeps its own lock for writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Lame;
using NAudio.Wave;

namespace RenneLin.RTCRecorder
{
    internal sealed class StartRequest
    {
        public string SessionId { get; set; }
        public string StudentId { get; set; }
        public string StudentNumber { get; set; }
        public string Callsign { get; set; }
        public string ExerciseName { get; set; }
    }

    internal sealed class StartResult
    {
        public string SessionId { get; set; }
        public string StartedAt { get; set; }
        public string MicrophoneName { get; set; }
        public string OutputName { get; set; }
        public int SegmentMinutes { get; set; }
    }

    internal sealed class RecorderStatus
    {
        public bool Ready { get; set; }
        public bool Recording { get; set; }
        public string Error { get; set; }
        public object Microphone { get; set; }
        public object Output { get; set; }
    }

    internal sealed class SegmentFile
    {
        /// <summary>
        /// These names are serialized as written, so they are the JSON field names a client sees.
        /// </summary>
        public string channel { get; set; }
        public int segmentIndex { get; set; }
        public string fileName { get; set; }
        public string contentType { get; set; }
        public long sizeBytes { get; set; }
        public string sha256 { get; set; }
        public string startedAt { get; set; }
        public string endedAt { get; set; }
        public int durationSeconds { get; set; }
        public bool studentAudioPresent { get; set; }
        public bool atcAudioPresent { get; set; }
        public string url { get; set; }
    }

    internal sealed class StopResult
    {
        public string sessionId { get; set; }
        public string startedAt { get; set; }
        public string endedAt { get; set; }
        public string microphoneName { get; set; }
        public string outputName { get; set; }
        public List<SegmentFile> files { get; set; }
    }

    internal sealed class RecorderService
    {
        /// <summary>
        /// Passed to every RecordingChannel and reported back in StartResult.
        /// </summary>
        private const int SegmentMinutes = 5;

        private readonly string _sessionsDirectory;
        private readonly object _sync = new object();
        // A stop takes the captures at once, so a second stop finds none while the first runs.
        private IWaveIn[] _captures;
        /// <summary>
        /// A non-null value means a recording is active. It stays set until StopAsync has finished,
        /// so Start still refuses and status still shows Recording during a stop.
        /// </summary>
        private RecordingChannel[] _channels;
        private StartResult _started;
        /// <summary>
        /// Holds the message of the last capture that stopped with an exception. Start clears it.
        /// </summary>
        private string _error;

        public RecorderService(string sessionsDirectory)
        {
            _sessionsDirectory = sessionsDirectory;
        }

        /// <summary>
        /// Devices are looked up outside the lock. A missing default device takes precedence over a
        /// stored capture error in the Error field.
        /// </summary>
        public RecorderStatus GetStatus()
        {
            MMDevice microphone = FindDefault(DataFlow.Capture);
            MMDevice output = FindDefault(DataFlow.Render);
            lock (_sync)
            {
                return new RecorderStatus
                {
                    Ready = microphone != null && output != null,
                    Recording = _channels != null,
                    Microphone = microphone == null ? null : new { id = microphone.ID, name = microphone.FriendlyName },
                    Output = output == null ? null : new { id = output.ID, name = output.FriendlyName },
                    Error = DeviceError(microphone, output) ?? _error
                };
            }
        }

        public object GetDevices()
        {
            return new { ok = true, microphones = ListDevices(DataFlow.Capture), outputs = ListDevices(DataFlow.Render) };
        }

        /// <summary>
        /// Holding the lock for the whole setup keeps two concurrent starts from both passing the
        /// _channels check. State fields are assigned only after both captures have started.
        /// </summary>
        public StartResult Start(StartRequest request)
        {
            lock (_sync)
            {
                if (_channels != null)
                {
                    throw new InvalidOperationException("Ya hay una grabación en curso.");
                }
                MMDevice microphone = FindDefault(DataFlow.Capture);
                MMDevice output = FindDefault(DataFlow.Render);
                string deviceError = DeviceError(microphone, output);
                if (deviceError != null)
                {
                    throw new InvalidOperationException(deviceError);
                }

                string sessionId = NormalizeSessionId(request.SessionId);
                string directory = Path.Combine(_sessionsDirectory, sessionId);
                Directory.CreateDirectory(directory);
                // Index 0 is the microphone and index 1 the loopback of the output; Connect wires
                // each to its channel before recording starts, so no buffer is missed.
                IWaveIn[] captures = { new WasapiCapture(microphone), new WasapiLoopbackCapture(output) };
                RecordingChannel[] channels =
                {
                    Connect(captures[0], new RecordingChannel("mic", directory, sessionId, captures[0].WaveFormat, SegmentMinutes)),
                    Connect(captures[1], new RecordingChannel("output", directory, sessionId, captures[1].WaveFormat, SegmentMinutes))
                };
                try
                {
                    foreach (IWaveIn capture in captures)
                    {
                        capture.StartRecording();
                    }
                }
                catch
                {
                    // If either capture fails to start, both are disposed and the exception is
                    // rethrown. The fields stay unset so a later Start can try again, though the
                    // session folder remains.
                    foreach (IWaveIn capture in captures)
                    {
                        capture.Dispose();
                    }
                    throw;
                }

                _captures = captures;
                _channels = channels;
                _error = null;
                _started = new StartResult { SessionId = sessionId, StartedAt = DateTime.UtcNow.ToString("o"), MicrophoneName = microphone.FriendlyName, OutputName = output.FriendlyName, SegmentMinutes = SegmentMinutes };
                return _started;
            }
        }

        public async Task<StopResult> StopAsync()
        {
            IWaveIn[] captures;
            RecordingChannel[] channels;
            lock (_sync)
            {
                // A second stop, or a stop with nothing running, throws here, and the HTTP layer
                // reports that as 409.
                if (_captures == null)
                {
                    throw new InvalidOperationException("No hay ninguna grabación en curso.");
                }
                captures = _captures;
                channels = _channels;
                _captures = null;
            }

            foreach (IWaveIn capture in captures)
            {
                // StopRecording makes each capture raise RecordingStopped, whose handler from
                // Connect closes the channel and completes its Stopped task.
                capture.StopRecording();
            }
            // Captures are disposed only after every channel has closed its last segment, and
            // segment lists are read only then, when they are complete.
            await Task.WhenAll(channels.Select(channel => channel.Stopped)).ConfigureAwait(false);
            foreach (IWaveIn capture in captures)
            {
                capture.Dispose();
            }

            lock (_sync)
            {
                StopResult result = new StopResult
                {
                    sessionId = _started.SessionId,
                    startedAt = _started.StartedAt,
                    endedAt = DateTime.UtcNow.ToString("o"),
                    microphoneName = _started.MicrophoneName,
                    outputName = _started.OutputName,
                    files = channels.SelectMany(channel => channel.Files).ToList()
                };
                // Cleared last, while the lock is still held, so Start is refused until the result
                // has been built.
                _channels = null;
                return result;
            }
        }

        /// <summary>
        /// A session currently recording cannot be deleted. Because _channels stays set during a
        /// stop, that also covers a stop in progress. A folder that does not exist is not an error.
        /// </summary>
        public void CleanupSession(string sessionId)
        {
            string id = NormalizeSessionId(sessionId);
            if (id == null)
            {
                throw new ArgumentException("sessionId no válido.");
            }
            lock (_sync)
            {
                if (_channels != null && id == _started.SessionId)
                {
                    throw new InvalidOperationException("La sesión se está grabando.");
                }
                string directory = Path.Combine(_sessionsDirectory, id);
                if (Directory.Exists(directory))
                {
                    Directory.Delete(directory, true);
                }
            }
        }

        public string ResolveSessionFile(string sessionId, string fileName)
        {
            string id = NormalizeSessionId(sessionId);
            if (id == null || string.IsNullOrEmpty(fileName))
            {
                return null;
            }
            // Only a plain name inside the session's folder: separators and ".." would leave it.
            string directory = Path.GetFullPath(Path.Combine(_sessionsDirectory, id));
            // For "../x.mp3" the full path's parent is the sessions folder, not the session
            // folder, so null is returned. A rooted fileName replaces the folder in Path.Combine
            // and fails the same comparison.
            string path = Path.GetFullPath(Path.Combine(directory, fileName));
            return Path.GetDirectoryName(path) == directory ? path : null;
        }

        private RecordingChannel Connect(IWaveIn capture, RecordingChannel channel)
        {
            // Callbacks come on the capture's own thread and reuse the buffer, so it is written at once.
            capture.DataAvailable += (sender, e) => channel.Write(e.Buffer, e.BytesRecorded);
            // Runs on a normal stop and on a capture failure alike. Only a failure records an
            // error; the channel is closed either way.
            capture.RecordingStopped += (sender, e) =>
            {
                if (e.Exception != null)
                {
                    lock (_sync)
                    {
                        _error = e.Exception.Message;
                    }
                }
                channel.Close();
            };
            return channel;
        }

        private static string DeviceError(MMDevice microphone, MMDevice output)
        {
            return microphone == null ? "No se encontró un micrófono predeterminado."
                : output == null ? "No se encontró una salida de audio predeterminada." : null;
        }

        /// <summary>
        /// For example, "{...}" braces or an uppercase form both map to the lowercase hyphenated
        /// "D" form, and a non-Guid string gives null.
        /// </summary>
        private static string NormalizeSessionId(string sessionId)
        {
            // One folder name per session, whatever form of the Guid the caller uses.
            Guid id;
            return Guid.TryParse(sessionId, out id) ? id.ToString("D") : null;
        }

        private static MMDevice FindDefault(DataFlow dataFlow)
        {
            using (MMDeviceEnumerator enumerator = new MMDeviceEnumerator())
            {
                // Uses the Multimedia role. Null is returned when no default endpoint exists for
                // that direction.
                return enumerator.HasDefaultAudioEndpoint(dataFlow, Role.Multimedia) ? enumerator.GetDefaultAudioEndpoint(dataFlow, Role.Multimedia) : null;
            }
        }

        private static List<object> ListDevices(DataFlow dataFlow)
        {
            MMDevice defaultDevice = FindDefault(dataFlow);
            using (MMDeviceEnumerator enumerator = new MMDeviceEnumerator())
            {
                // Only active endpoints are listed. isDefault compares endpoint IDs with the
                // current default for the same direction.
                return enumerator.EnumerateAudioEndPoints(dataFlow, DeviceState.Active)
                    .Select(device => (object)new { id = device.ID, name = device.FriendlyName, isDefault = defaultDevice != null && device.ID == defaultDevice.ID })
                    .ToList();
            }
        }
    }

    /// <summary>
    /// One channel of a recording: its audio goes to MP3 segments of a fixed length of audio, named
    /// {channel}_{index}.mp3 from 1.
    /// </summary>
    internal sealed class RecordingChannel
    {
        /// <summary>
        /// Bit rate in kbps given to the LAME writer for every segment.
        /// </summary>
        private const int BitRate = 128;
        // Peaks below this (about -40 dBFS) count as silence.
        private const float AudioThreshold = 0.01f;

        private readonly object _sync = new object();
        private readonly string _channel;
        private readonly string _directory;
        private readonly string _sessionId;
        private readonly WaveFormat _format;
        /// <summary>
        /// Segment length in raw input bytes. With 48 kHz stereo 32-bit float, that is 384000 bytes
        /// per second, times 60, times 5, giving 115,200,000 bytes.
        /// </summary>
        private readonly long _segmentBytes;
        private readonly List<SegmentFile> _files = new List<SegmentFile>();
        // Continuations run elsewhere, so no stop waits on the capture thread that raised it.
        private readonly TaskCompletionSource<bool> _stopped = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private LameMP3FileWriter _writer;
        private string _fileName;
        private string _segmentStartedAt;
        /// <summary>
        /// Numbering starts at 1 because it is incremented before the first file name is built.
        /// </summary>
        private int _index;
        /// <summary>
        /// Input bytes written to the current segment; compared with _segmentBytes to decide when
        /// to close it.
        /// </summary>
        private long _written;
        private bool _audioPresent;
        /// <summary>
        /// Set by Close. After that, any late DataAvailable callback writes nothing and opens no
        /// new file.
        /// </summary>
        private bool _closed;

        public RecordingChannel(string channel, string directory, string sessionId, WaveFormat format, int segmentMinutes)
        {
            _channel = channel;
            _directory = directory;
            _sessionId = sessionId;
            _format = format;
            _segmentBytes = (long)format.AverageBytesPerSecond * 60 * segmentMinutes;
        }

        public Task Stopped => _stopped.Task;

        // Complete once Stopped is.
        public List<SegmentFile> Files => _files;

        /// <summary>
        /// Opens a segment lazily on the first data, so a channel that never receives data produces
        /// no files. A buffer is split across segment boundaries: with 300 bytes left in the
        /// segment and 1000 bytes arriving, 300 go to the current file, it is closed, and 700 open
        /// the next one.
        /// </summary>
        public void Write(byte[] buffer, int count)
        {
            lock (_sync)
            {
                int offset = 0;
                while (!_closed && offset < count)
                {
                    if (_writer == null)
                    {
                        _index++;
                        _fileName = _channel + "_" + _index + ".mp3";
                        _writer = new LameMP3FileWriter(Path.Combine(_directory, _fileName), _format, BitRate);
                        _segmentStartedAt = DateTime.UtcNow.ToString("o");
                        _written = 0;
                        _audioPresent = false;
                    }

                    int length = (int)Math.Min(count - offset, _segmentBytes - _written);
                    _writer.Write(buffer, offset, length);
                    DetectAudio(buffer, offset, length);
                    _written += length;
                    offset += length;
                    if (_written == _segmentBytes)
                    {
                        CloseSegment();
                    }
                }
            }
        }

        /// <summary>
        /// Closes an open segment, then marks the channel closed. Stopped completes outside the
        /// lock and may be completed more than once without error.
        /// </summary>
        public void Close()
        {
            lock (_sync)
            {
                if (_writer != null)
                {
                    CloseSegment();
                }
                _closed = true;
            }
            _stopped.TrySetResult(true);
        }

        /// <summary>
        /// Scans samples only until one exceeds the threshold. Every channel of an interleaved
        /// frame is checked the same way. A 4-byte sample is read as float; any other width is read
        /// as 16-bit and scaled to the range -1 to 1.
        /// </summary>
        private void DetectAudio(byte[] buffer, int offset, int length)
        {
            int bytesPerSample = _format.BitsPerSample / 8;
            for (int i = offset; !_audioPresent && i + bytesPerSample <= offset + length; i += bytesPerSample)
            {
                float sample = bytesPerSample == 4 ? BitConverter.ToSingle(buffer, i) : BitConverter.ToInt16(buffer, i) / 32768f;
                _audioPresent = Math.Abs(sample) > AudioThreshold;
            }
        }

        private void CloseSegment()
        {
            // Disposing the writer finishes the MP3 file, so the hash and size read next describe
            // its final content.
            _writer.Dispose();
            _writer = null;
            string path = Path.Combine(_directory, _fileName);
            string sha256;
            using (SHA256 hash = SHA256.Create())
            using (FileStream file = File.OpenRead(path))
            {
                // The SHA-256 is stored as lowercase hex with no separators.
                sha256 = BitConverter.ToString(hash.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
            }

            _files.Add(new SegmentFile
            {
                channel = _channel,
                segmentIndex = _index,
                fileName = _fileName,
                contentType = "audio/mpeg",
                sizeBytes = new FileInfo(path).Length,
                sha256 = sha256,
                startedAt = _segmentStartedAt,
                endedAt = DateTime.UtcNow.ToString("o"),
                durationSeconds = (int)Math.Round((double)_written / _format.AverageBytesPerSecond),
                studentAudioPresent = _channel == "mic" && _audioPresent,
                atcAudioPresent = _channel == "output" && _audioPresent,
                url = "/session/" + _sessionId + "/file/" + _fileName
            });
        }
    }
}
