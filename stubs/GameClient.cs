// Stand-in for the game client: writes its working folder and then its arguments, one a line,
// to started.txt beside it.
using System;
using System.IO;

class GameClient
{
    static void Main(string[] args)
    {
        var lines = new string[args.Length + 1];
        lines[0] = Environment.CurrentDirectory;
        args.CopyTo(lines, 1);
        File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "started.txt"), lines);
    }
}
