// Stand-in for the sound card that NAudio.Wasapi reaches through Windows' WASAPI, which this
// machine lacks; it is not a driver. It has one microphone and one output, and a capture of either
// plays the WAV file named by RTCRECORDER_MIC_WAV or RTCRECORDER_OUTPUT_WAV in real time, then
// silence.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using NAudio.Wave;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow
    {
        /// <summary>
        /// NAudio's DataFlow also has All, which is not declared here.
        /// </summary>
        Render,
        Capture
    }

    public enum Role
    {
        /// <summary>
        /// Only Multimedia is declared, with NAudio's value of 1; NAudio also has Console and
        /// Communications.
        /// </summary>
        Multimedia = 1
    }

    [Flags]
    public enum DeviceState
    {
        Active = 1
    }

    public class MMDevice
    {
        internal MMDevice(string id, string friendlyName, string sourceVariable)
        {
            ID = id;
            FriendlyName = friendlyName;
            SourceVariable = sourceVariable;
        }

        public string ID { get; }
        public string FriendlyName { get; }
        internal string SourceVariable { get; }
    }

    // Enumerated only.
    public class MMDeviceCollection : List<MMDevice>
    {
    }

    public class MMDeviceEnumerator : IDisposable
    {
        private static readonly MMDevice Microphone = new MMDevice("standin-mic", "Stand-in microphone", "RTCRECORDER_MIC_WAV");
        private static readonly MMDevice Output = new MMDevice("standin-output", "Stand-in output", "RTCRECORDER_OUTPUT_WAV");

        public bool HasDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            // Always true here, while NAudio asks Windows whether that flow has a default endpoint
            // for that role.
            return true;
        }

        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            return dataFlow == DataFlow.Capture ? Microphone : Output;
        }

        public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask)
        {
            // The state mask is ignored and the one default device is always returned, where
            // NAudio lists every endpoint of the flow in the given states.
            return new MMDeviceCollection { GetDefaultAudioEndpoint(dataFlow, Role.Multimedia) };
        }

        public void Dispose()
        {
        }
    }

    public class WasapiCapture : IWaveIn
    {
        private readonly WaveFileReader _reader;
        private readonly ISampleProvider _source;
        private volatile bool _stopping;
        private Thread _thread;

        public WasapiCapture(MMDevice captureDevice)
        {
            string path = Environment.GetEnvironmentVariable(captureDevice.SourceVariable);
            if (!string.IsNullOrEmpty(path))
            {
                _reader = new WaveFileReader(path);
                _source = _reader.ToSampleProvider();
            }
            // Floats, as WASAPI's shared mode delivers them.
            WaveFormat = _source != null ? _source.WaveFormat : WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
        }

        public WaveFormat WaveFormat { get; set; }

        public event EventHandler<WaveInEventArgs> DataAvailable;
        public event EventHandler<StoppedEventArgs> RecordingStopped;

        public void StartRecording()
        {
            _stopping = false;
            _thread = new Thread(Capture) { IsBackground = true };
            _thread.Start();
        }

        public void StopRecording()
        {
            _stopping = true;
        }

        public void Dispose()
        {
            _stopping = true;
            if (_thread != null && _thread != Thread.CurrentThread)
            {
                _thread.Join();
            }
            _reader?.Dispose();
        }

        private void Capture()
        {
            Exception error = null;
            try
            {
                // Buffers of 20 ms, each handed on once the clock has reached its end.
                int frames = WaveFormat.SampleRate / 50;
                float[] samples = new float[frames * WaveFormat.Channels];
                byte[] buffer = new byte[samples.Length * 4];
                Stopwatch clock = Stopwatch.StartNew();
                long delivered = 0;
                while (!_stopping)
                {
                    if (clock.ElapsedMilliseconds * WaveFormat.SampleRate / 1000 < delivered + frames)
                    {
                        Thread.Sleep(5);
                        continue;
                    }
                    int read = _source == null ? 0 : _source.Read(samples, 0, samples.Length);
                    Array.Clear(samples, read, samples.Length - read);
                    Buffer.BlockCopy(samples, 0, buffer, 0, buffer.Length);
                    DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
                    delivered += frames;
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
        }
    }
}

namespace NAudio.Wave
{
    public class WasapiLoopbackCapture : CoreAudioApi.WasapiCapture
    {
        public WasapiLoopbackCapture(CoreAudioApi.MMDevice captureDevice)
            : base(captureDevice)
        {
        }
    }
}
