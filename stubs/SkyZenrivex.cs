// Stand-in for the launcher SkyZenrivex.exe, another program that the setup installs and starts.
// stubs/build.sh compiles it and zips it into src/Embedded/launcher.zip.
using System;
using System.IO;

internal static class SkyZenrivex
{
    private static void Main() =>
        Console.WriteLine($"SkyZenrivex (stand-in) runs from {AppDomain.CurrentDomain.BaseDirectory} in {Directory.GetCurrentDirectory()}");
}
