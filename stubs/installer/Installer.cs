// Stand-in of the update installer: appends "started: <args>" to installer-started.log beside the exe, exits 0
using System;
using System.IO;

class Installer
{
    static int Main(string[] args)
    {
        string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installer-started.log");
        File.AppendAllText(log, "started: " + string.Join(" ", args) + "\n");
        return 0;
    }
}
