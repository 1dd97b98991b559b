// Replacement for NAudio.Lame, which no registry here serves: only the members the recorder calls,
// handing the samples to Debian's LAME library (package libmp3lame0) to be encoded.
using System;
using System.IO;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace NAudio.Lame
{
    public class LameMP3FileWriter : Stream
    {
        private const string LameLibrary = "libmp3lame.so.0";

        private readonly FileStream _output;
        private readonly WaveFormat _format;
        private IntPtr _lame;

        /// <summary>
        /// Unlike NAudio.Lame, whose constructors can also take a LAME preset or ID3 tag data, this
        /// one takes only a bit rate in kbps, so the file never gets an ID3 tag.
        /// </summary>
        public LameMP3FileWriter(string outFileName, WaveFormat format, int bitRate)
        {
            if (format.BitsPerSample != 32 && format.BitsPerSample != 16)
            {
                throw new ArgumentException("Only 32-bit IEEE float and 16-bit PCM are encoded.", nameof(format));
            }

            _format = format;
            _lame = lame_init();
            lame_set_in_samplerate(_lame, format.SampleRate);
            lame_set_out_samplerate(_lame, format.SampleRate);
            lame_set_num_channels(_lame, format.Channels);
            lame_set_brate(_lame, bitRate);
            // An Info frame would have to be rewritten at the start of the file once it is done.
            lame_set_bWriteVbrTag(_lame, 0);
            if (lame_init_params(_lame) < 0)
            {
                lame_close(_lame);
                throw new ArgumentException("LAME does not accept this format.", nameof(format));
            }
            _output = new FileStream(outFileName, FileMode.Create, FileAccess.Write, FileShare.Read);
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count)
        {
            // LAME takes each channel apart, as floats in -1..1; a mono input uses only the left.
            int bytesPerSample = _format.BitsPerSample / 8;
            int channels = _format.Channels;
            int frames = count / (bytesPerSample * channels);
            float[] left = new float[frames];
            float[] right = new float[frames];
            for (int i = 0; i < frames; i++)
            {
                int index = offset + i * channels * bytesPerSample;
                left[i] = Sample(buffer, index);
                right[i] = channels > 1 ? Sample(buffer, index + bytesPerSample) : left[i];
            }

            byte[] mp3 = new byte[frames * 5 / 4 + 7200];
            WriteEncoded(mp3, lame_encode_buffer_ieee_float(_lame, left, right, frames, mp3, mp3.Length));
        }

        public override void Flush()
        {
            _output.Flush();
        }

        protected override void Dispose(bool disposing)
        {
            if (_lame != IntPtr.Zero)
            {
                // The last frames are still inside LAME until it is flushed.
                byte[] mp3 = new byte[7200];
                int length = lame_encode_flush(_lame, mp3, mp3.Length);
                lame_close(_lame);
                _lame = IntPtr.Zero;
                WriteEncoded(mp3, length);
                _output.Dispose();
            }
            base.Dispose(disposing);
        }

        private float Sample(byte[] buffer, int index)
        {
            return _format.BitsPerSample == 32 ? BitConverter.ToSingle(buffer, index) : BitConverter.ToInt16(buffer, index) / 32768f;
        }

        private void WriteEncoded(byte[] mp3, int length)
        {
            if (length < 0)
            {
                throw new IOException("LAME failed with code " + length + ".");
            }
            _output.Write(mp3, 0, length);
        }

        [DllImport(LameLibrary)] private static extern IntPtr lame_init();
        [DllImport(LameLibrary)] private static extern int lame_set_in_samplerate(IntPtr lame, int rate);
        [DllImport(LameLibrary)] private static extern int lame_set_out_samplerate(IntPtr lame, int rate);
        [DllImport(LameLibrary)] private static extern int lame_set_num_channels(IntPtr lame, int channels);
        [DllImport(LameLibrary)] private static extern int lame_set_brate(IntPtr lame, int kbps);
        [DllImport(LameLibrary)] private static extern int lame_set_bWriteVbrTag(IntPtr lame, int write);
        [DllImport(LameLibrary)] private static extern int lame_init_params(IntPtr lame);
        [DllImport(LameLibrary)] private static extern int lame_encode_buffer_ieee_float(IntPtr lame, float[] left, float[] right, int samples, byte[] mp3, int size);
        [DllImport(LameLibrary)] private static extern int lame_encode_flush(IntPtr lame, byte[] mp3, int size);
        [DllImport(LameLibrary)] private static extern int lame_close(IntPtr lame);
    }
}
