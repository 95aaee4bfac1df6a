// Stand-in for the program that Update updates (StreamParty.exe): prints its name and version and waits for Enter,
// so that a running copy can be left for the updater to end.
using System;
using System.Diagnostics;
using System.Reflection;

namespace StreamParty
{
    class Program
    {
        static void Main()
        {
            string exe = Assembly.GetExecutingAssembly().Location;
            Console.WriteLine("StreamParty " + FileVersionInfo.GetVersionInfo(exe).FileVersion);
            Console.ReadLine();
        }
    }
}
