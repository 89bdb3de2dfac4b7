// Game stand-in: the real RalteVio.exe is another program. This one writes the arguments it was
// started with, one per line, to args.txt beside itself and stays up a few seconds, so that a game
// start and the launcher's game-running check can be seen. Build: mcs -out:DIR/RalteVio.exe RalteVio.cs
using System;
using System.IO;
using System.Threading;

public static class RalteVioGame
{
    public static void Main(string[] args)
    {
        File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "args.txt"), args);
        Thread.Sleep(5000);
    }
}
