// Stand-in for the Windows default recording device (NAudio.Wasapi's WasapiCapture), used off Windows.
// The WAV file named by MIC_WAV plays the microphone, in real time and over and over.
using System;
using System.IO;
using System.Threading;
using NAudio.Wave;

namespace NAudio.CoreAudioApi
{
    public class WasapiCapture : IDisposable
    {
        private readonly WaveFileReader _reader;
        private Thread? _thread;
        private volatile bool _recording;

        public WasapiCapture()
        {
            string? path = Environment.GetEnvironmentVariable("MIC_WAV");
            if (!File.Exists(path))
                throw new InvalidOperationException("No recording device: MIC_WAV names no WAV file.");
            _reader = new WaveFileReader(path);
        }

        /// <summary>
        /// Gives the WAV file's format, whereas NAudio's WasapiCapture reports the default
        /// recording device's shared-mode mix format.
        /// </summary>
        public WaveFormat WaveFormat => _reader.WaveFormat;

        public event EventHandler<WaveInEventArgs>? DataAvailable;

        public void StartRecording()
        {
            _recording = true;
            _thread = new Thread(Record) { IsBackground = true };
            _thread.Start();
        }

        private void Record()
        {
            int blockAlign = WaveFormat.BlockAlign;
            var buffer = new byte[Math.Max(1, WaveFormat.AverageBytesPerSecond / 100 / blockAlign) * blockAlign];
            while (_recording)
            {
                int read = _reader.Read(buffer, 0, buffer.Length);
                if (read == 0)
                {
                    _reader.Position = 0;
                    continue;
                }
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, read));
                Thread.Sleep(read * 1000 / WaveFormat.AverageBytesPerSecond);
            }
        }

        public void StopRecording()
        {
            _recording = false;
            _thread?.Join();
        }

        public void Dispose()
        {
            StopRecording();
            _reader.Dispose();
        }
    }
}
