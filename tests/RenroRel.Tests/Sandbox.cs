using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenroRel.Tests
{
    /// <summary>
    /// Points the per-user folders at a temporary one, so that no test touches a real session.
    /// </summary>
    internal static class Sandbox
    {
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "renrorel-tests-" + Guid.NewGuid().ToString("N"));

        static Sandbox()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        }

        internal static string SessionFile
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BELVILIX API", "desktop-session.dat");
            }
        }
    }
}
