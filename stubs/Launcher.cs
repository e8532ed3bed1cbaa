// Stand-in for the installed launcher that the updater starts at the end of each run (not the real
// launcher): it appends its arguments and the folder it was started in to launcher-record.txt
// beside itself, and exits.
using System;
using System.IO;

static class Launcher
{
    static void Main(string[] args)
    {
        // The updater names this program with backslashes, which Mono keeps in the assembly's path.
        string folder = Path.GetDirectoryName(typeof(Launcher).Assembly.Location.Replace('\\', '/'));
        string record = Path.Combine(folder, "launcher-record.txt");
        File.AppendAllText(record, "arguments: " + string.Join(" ", args) + Environment.NewLine
            + "folder: " + Environment.CurrentDirectory + Environment.NewLine);
    }
}
