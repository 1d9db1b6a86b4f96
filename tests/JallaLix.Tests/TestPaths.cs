/*
 * Finds the repository root by walking up from the test binary folder to the first directory that
 * holds stubs, or returns null at the drive root.
 */
using System;
using System.IO;

namespace JallaLix.Tests
{
    internal static class TestPaths
    {
        internal static string RepoRoot
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (dir != null && !Directory.Exists(Path.Combine(dir, "stubs")))
                {
                    dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
                }
                return dir;
            }
        }
    }
}
