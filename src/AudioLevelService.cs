/*
 * Captures the default WASAPI recording device and keeps the loudest sample of each buffer as a
 * peak shared under a lock. Every 16 ms a timer reads that peak, converts it to a 0..1 dBFS scale
 * and hands five bar heights to the callback. Start calls Stop first, so a repeated Start replaces
 * the capture and the timer. Stop zeroes the peak. If capture setup throws before the timer
 * exists, the callback is never invoked.
 */
using System;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace WelteVik.Services
{
    /// <summary>
    /// Captures audio from the default Windows recording device (microphone input)
    /// and computes a peak level for the UI visualizer.
    /// </summary>
    public class AudioLevelService
    {
        private WasapiCapture? _capture;
        private Timer? _levelTimer;
        /// <summary>
        /// Holds the peak of the most recent buffer, not a running maximum; the capture callback
        /// writes it and the timer reads it, both under _lock.
        /// </summary>
        private float _peakLevel;
        private readonly Action<double[]> _onLevels;
        private readonly object _lock = new();

        public AudioLevelService(Action<double[]> onLevels)
        {
            _onLevels = onLevels;
        }

        public void Start()
        {
            // Tears down any earlier capture and timer, so repeated calls don't leave them
            // running.
            Stop();
            try
            {
                _capture = new WasapiCapture();
                _capture.DataAvailable += OnDataAvailable;
                _capture.StartRecording();

                // Update visualization at ~60 Hz
                _levelTimer = new Timer(PushLevels, null, 0, 16);
            }
            catch
            {
                // Audio capture unavailable — visualizer will just be flat
            }
        }

        public void Stop()
        {
            // Disposes the timer first so no new PushLevels ticks start, though a tick already
            // running may still reach the callback.
            _levelTimer?.Dispose();
            _levelTimer = null;
            if (_capture != null)
            {
                try { _capture.StopRecording(); } catch { }
                _capture.DataAvailable -= OnDataAvailable;
                _capture.Dispose();
                _capture = null;
            }
            lock (_lock)
            {
                _peakLevel = 0;
            }
        }

        private void OnDataAvailable(object? sender, WaveInEventArgs e)
        {
            float max = 0;
            // When _capture is already null after Stop, this falls back to 2 bytes per sample;
            // 32-bit float gives 4.
            int bytesPerSample = _capture?.WaveFormat.BitsPerSample / 8 ?? 2;
            bool isFloat = _capture?.WaveFormat.Encoding == WaveFormatEncoding.IeeeFloat;

            for (int i = 0; i + bytesPerSample <= e.BytesRecorded; i += bytesPerSample)
            {
                float sample;
                // Only 32-bit float and 16-bit samples are read; any other width skips every
                // sample, so the peak stays 0.
                if (isFloat && bytesPerSample == 4)
                {
                    sample = Math.Abs(BitConverter.ToSingle(e.Buffer, i));
                }
                else if (bytesPerSample == 2)
                {
                    // Dividing by 32768 maps the 16-bit range -32768..32767 to roughly -1..1.
                    sample = Math.Abs(BitConverter.ToInt16(e.Buffer, i) / 32768f);
                }
                else continue;

                if (sample > max) max = sample;
            }

            lock (_lock)
            {
                // Capture peak; the level timer maps it to 5 bars
                _peakLevel = max;
            }
        }

        private void PushLevels(object? state)
        {
            float peak;
            lock (_lock)
            {
                peak = _peakLevel;
            }

            // Convert peak amplitude to dBFS and map the range [-60 dB .. 0 dB] to [0..1].
            double normalized;
            if (peak <= 0)
            {
                normalized = 0;
            }
            else
            {
                // For a peak of 0.1, 20·log10 gives -20 dB, and (-20+60)/60 ≈ 0.667; a peak at or
                // below 0.001 (-60 dB) gives 0.
                normalized = Math.Clamp((20.0 * Math.Log10(peak) + 60.0) / 60.0, 0, 1);
            }

            // Distribute across 5 bars with envelope shape
            var levels = new double[5];
            int center = 2;
            for (int i = 0; i < levels.Length; i++)
            {
                int distance = Math.Abs(i - center);
                // The weights are 0.5, 1.0, 1.5, 1.0 and 0.5, so a normalized 0.667 gives bars of
                // 0.33, 0.67, 1.0, 0.67 and 0.33.
                double envelope = 1.5 - (distance * 0.5);
                levels[i] = Math.Clamp(normalized * envelope, 0, 1);
            }

            // Runs on a thread-pool thread from System.Threading.Timer, not on the UI thread.
            _onLevels(levels);
        }
    }
}
