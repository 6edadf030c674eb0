/*
 * Tests AudioLevelService by writing a WAV file of one constant sample value and pointing MIC_WAV
 * at it, so the capture stub plays it as the microphone. Each pushed level array is queued, and
 * tests poll the queue until the frame they want arrives. The cases check the levels for three
 * sample formats, a second Start followed by Stop, and a missing recording device.
 */
using System.Collections.Concurrent;
using NAudio.Wave;
using Xunit;

namespace WelteVik.Services.Tests
{
    // MIC_WAV is process-wide, so every test that sets it stays in this one class and runs in turn.
    public class AudioLevelServiceTests
    {
        /// <summary>
        /// ConcurrentQueue lets the service's callback add frames while the test thread counts and
        /// reads them; xUnit builds a fresh class instance per test, so each test starts with an
        /// empty queue.
        /// </summary>
        private readonly ConcurrentQueue<double[]> _frames = new();

        private AudioLevelService NewService() => new(levels => _frames.Enqueue(levels));

        private static void UseMicrophone(WaveFormat format, float peak)
        {
            string path = Path.Combine(Path.GetTempPath(), $"mic-{Guid.NewGuid()}.wav");
            using (var writer = new WaveFileWriter(path, format))
            {
                // Writes a tenth of a second of sound, e.g. 800 samples at 8000 Hz, all at the
                // same peak value; the stub replays it endlessly.
                for (int i = 0; i < format.SampleRate / 10; i++) writer.WriteSample(peak);
            }
            // Set only after the using block has closed the writer, so the capture never opens a
            // half-written file.
            Environment.SetEnvironmentVariable("MIC_WAV", path);
        }

        private double[] WaitForFrame(int number)
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (_frames.Count < number)
            {
                Assert.True(DateTime.UtcNow < deadline, $"frame {number} never came");
                Thread.Sleep(10);
            }
            // Returns the frame at that position in arrival order, even if later frames have
            // already been queued; a frame that takes more than 30 seconds fails the test.
            return _frames.ElementAt(number - 1);
        }

        [Theory]
        [InlineData(16, false, 0.1f, 1.0)]  // -20 dBFS
        [InlineData(32, true, 0.01f, 0.5)]  // -40 dBFS
        [InlineData(24, false, 0.5f, 0.0)]  // unmeasured sample width
        public void StartPushesThePeakAsFiveEnvelopedLevels(int bits, bool isFloat, float peak, double centre)
        {
            UseMicrophone(isFloat ? WaveFormat.CreateIeeeFloatWaveFormat(8000, 1) : new WaveFormat(8000, bits, 1), peak);
            var service = NewService();
            service.Start();
            var levels = WaitForFrame(20);
            service.Stop();

            // Expected bars are centre scaled by this envelope, e.g. centre 1.0 gives 0.33, 0.67,
            // 1, 0.67, 0.33, and centre 0.0 gives all zeros; values are compared to two decimals.
            double[] envelope = { 1 / 3.0, 2 / 3.0, 1, 2 / 3.0, 1 / 3.0 };
            for (int i = 0; i < 5; i++) Assert.Equal(centre * envelope[i], levels[i], 2);
        }

        [Fact]
        public void StartAgainBringsLevelsBackAndStopEndsThem()
        {
            UseMicrophone(new WaveFormat(8000, 16, 1), 0.1f);
            var service = NewService();
            service.Start();
            WaitForFrame(1);
            service.Start();
            // The target count is taken when the call is made, so this waits for 20 frames beyond
            // those already received and checks the middle bar.
            Assert.Equal(1.0, WaitForFrame(_frames.Count + 20)[2], 2);
            service.Stop();

            Thread.Sleep(100); // a frame already on its way may still land
            int stopped = _frames.Count;
            Thread.Sleep(300);
            Assert.Equal(stopped, _frames.Count);
        }

        [Fact]
        public void WithoutRecordingDeviceStartDoesNotThrowAndNoFrameComes()
        {
            // Null removes the variable, so File.Exists in the stub's constructor is false and it
            // throws; Start is expected to absorb that.
            Environment.SetEnvironmentVariable("MIC_WAV", null);
            var service = NewService();
            service.Start();
            Thread.Sleep(300);
            service.Stop();
            Assert.Empty(_frames);
        }
    }
}
