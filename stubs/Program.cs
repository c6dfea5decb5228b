// Stand-in for the real desktop application that the launcher unpacks and starts; the real one is
// another program and not part of this project. It only names the folder it was started in.
using System;

internal static class Program
{
    private static int Main()
    {
        Console.WriteLine("Stand-in started in " + Environment.CurrentDirectory);
        return 0;
    }
}
