/*
 * Tests the audio path below the HTTP layer. One test encodes three seconds of a stereo tone with
 * LameMP3FileWriter and adds up the lengths of the MP3 frames written. The other feeds a
 * RecordingChannel one long buffer and checks where it cuts files and which of them carry sound.
 * Each instance writes into its own temporary folder, removed in Dispose.
 */
using System;
using System.IO;
using System.Linq;
using NAudio.Lame;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Xunit;

namespace RenneLin.RTCRecorder.Tests
{
    public sealed class AudioTests : IDisposable
    {
        private readonly string _directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        [Fact]
        public void EncodesAToneToMp3FramesOfItsDuration()
        {
            ISampleProvider tone = new SignalGenerator(44100, 2) { Frequency = 440, Gain = 0.5 }.Take(TimeSpan.FromSeconds(3));
            // 44100 frames per second × 2 channels × 3 s = 264,600 floats, which become 1,058,400
            // bytes.
            float[] samples = new float[44100 * 2 * 3];
            tone.Read(samples, 0, samples.Length);
            byte[] bytes = new byte[samples.Length * 4];
            Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
            string path = Path.Combine(_directory, "tone.mp3");
            using (LameMP3FileWriter writer = new LameMP3FileWriter(path, tone.WaveFormat, 128))
            {
                writer.Write(bytes, 0, bytes.Length);
            }

            double seconds = 0;
            using (FileStream file = File.OpenRead(path))
            {
                for (Mp3Frame frame = Mp3Frame.LoadFromStream(file); frame != null; frame = Mp3Frame.LoadFromStream(file))
                {
                    // Each frame adds SampleCount / SampleRate, for example 1152 / 44100 ≈ 26.1
                    // ms. The 0.1 s tolerance leaves room for the encoder's padding frames.
                    seconds += (double)frame.SampleCount / frame.SampleRate;
                }
            }
            Assert.InRange(seconds, 3.0, 3.1);
        }

        [Fact]
        public void StartsANewSegmentAtEachSegmentLengthOfAudio()
        {
            WaveFormat format = WaveFormat.CreateIeeeFloatWaveFormat(8000, 1);
            RecordingChannel channel = new RecordingChannel("mic", _directory, "id", format, 1);
            // 61 seconds in one buffer, silent but for its last second, so the cut falls inside it.
            byte[] audio = new byte[format.AverageBytesPerSecond * 61];
            // At 8000 Hz mono float, AverageBytesPerSecond is 32,000, so the buffer is 1,952,000
            // bytes. The last 32,000 bytes, from offset 1,920,000, hold 8000 samples of 0.5.
            Buffer.BlockCopy(Enumerable.Repeat(0.5f, 8000).ToArray(), 0, audio, format.AverageBytesPerSecond * 60, format.AverageBytesPerSecond);
            channel.Write(audio, audio.Length);
            channel.Close();

            // The cut at 60 s gives a silent 60-second first file and a 1-second second file that
            // holds the sound.
            Assert.Equal(new[] { "mic_1.mp3", "mic_2.mp3" }, channel.Files.Select(file => file.fileName));
            Assert.Equal(new[] { 60, 1 }, channel.Files.Select(file => file.durationSeconds));
            Assert.Equal(new[] { false, true }, channel.Files.Select(file => file.studentAudioPresent));
        }

        public void Dispose()
        {
            Directory.Delete(_directory, true);
        }
    }
}
