/*
 * Locates fixture files copied beside the test assembly and hands out fresh temporary folders for
 * output.
 */
using System;
using System.IO;

namespace GovPortalsApp.Tests
{
    internal static class TestFiles
    {
        public static string Fixture(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Fixtures", name);
        }

        public static string NewTempDir()
        {
            // The GUID in "N" form keeps each folder unique; the folders are not deleted
            // afterwards.
            string dir = Path.Combine(Path.GetTempPath(), "govportals-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
