using System;
using System.IO;
using Xunit;

namespace SelraRix.FloatTray.Tests
{
    // Keeps every test out of the real profile (on Mono LocalApplicationData follows XDG_DATA_HOME).
    public sealed class Profile : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "FloatTray.Tests." + Guid.NewGuid().ToString("N"));

        public Profile()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        }

        public static void Clear()
        {
            if (Directory.Exists(AppPaths.LocalRoot)) Directory.Delete(AppPaths.LocalRoot, true);
        }

        public void Dispose()
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }

    [CollectionDefinition("Profile")]
    public sealed class ProfileCollection : ICollectionFixture<Profile> { }
}
