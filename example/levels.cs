#:project ../src
// Prints the five visualizer levels of each frame; MIC_WAV names the WAV file that plays the microphone off Windows.
using WelteVik.Services;

var service = new AudioLevelService(levels => Console.WriteLine(string.Join(" ", levels.Select(l => l.ToString("0.00")))));
service.Start();
Console.ReadLine();
service.Stop();
