using System.Collections.Generic;
using System.IO.Compression;
using System.Security.Cryptography;
using NAudio.Lame;
using NAudio.Wave;

namespace RenneLin.RTCRecorder
{
    /// <summary>
    /// Filled from the JSON body of POST /start; only SessionId is checked there, and it must parse
    /// as a Guid.
    /// </summary>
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

    /// <summary>
    /// JavaScriptSerializer writes property names as they stand, so these lower-case names become
    /// the JSON keys.
    /// </summary>
    internal sealed class SegmentFile
    {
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

    /// <summary>
    /// Returned under "session" in the /stop response, with its property names used verbatim as
    /// keys.
    /// </summary>
    internal sealed class StopResult
    {
        public string sessionId { get; set; }
        public string startedAt { get; set; }
        public string endedAt { get; set; }
        public string microphoneName { get; set; }
        public string outputName { get; set; }
        public List<SegmentFile> files { get; set; }
    }
}
