// Stand-in for the game and its settings program (config.exe), which can't be had here: it
// appends "<its own file name> started in <working directory>" to stand-in.log and exits.
using System;
using System.IO;
using System.Reflection;

internal static class Program
{
    private static void Main()
    {
        string name = Path.GetFileName(Assembly.GetEntryAssembly().Location);
        File.AppendAllText("stand-in.log", name + " started in " + Environment.CurrentDirectory + Environment.NewLine);
    }
}
