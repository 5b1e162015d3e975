// Stand-in for the game FenvoVio.exe that the launcher installs and starts: the demo release built by
// stubs/release-server/setup. It notes each start in the file named by FENVOVIO_DEMO_LOG (if set) and exits.
using System;
using System.IO;

static class DemoGame
{
    static void Main()
    {
        string line = "FenvoVio demo game started in " + Environment.CurrentDirectory;
        Console.WriteLine(line);
        string log = Environment.GetEnvironmentVariable("FENVOVIO_DEMO_LOG");
        if (!string.IsNullOrEmpty(log)) File.AppendAllText(log, line + Environment.NewLine);
    }
}
