// Part of the stand-in for the Firebase libraries: where they keep their files on this machine.
using System;
using System.IO;

namespace Firebase
{
    internal static class DataFolder
    {
        // ZALVEBEX_DATA, read on every use so that a test can point it at a fresh folder.
        public static string Get()
        {
            var dir = Environment.GetEnvironmentVariable("ZALVEBEX_DATA");
            if (string.IsNullOrWhiteSpace(dir))
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZALVEBEX");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
