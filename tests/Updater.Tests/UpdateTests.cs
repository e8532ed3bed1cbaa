/*
 * Exercises the update path on an installation the constructor writes before each test. The cases
 * are a newer manifest, a manifest equal to the installed one, and an unreachable server. Each
 * test checks which files were copied and that the launcher was still started.
 */
using System.IO;
using CyteRa.Properties;
using Xunit;

namespace CyteRa.Tests
{
    public class UpdateTests : Harness
    {
        public UpdateTests()
        {
            WriteInstallation(Installation);
        }

        [Fact]
        public void NewerManifestCopiesTheFilesAndKeepsTheManifest()
        {
            // Version 2 with the matching ProductKey passes the manifest checks.
            ServeUpdate(2, Settings.Default.ProductKey);

            Assert.Empty(Start());

            Assert.Equal("readme 2", File.ReadAllText(InLauncher("readme.txt")));
            Assert.Equal("pak 2", File.ReadAllText(InLauncher("Client", "Paks", "Extra.pak")));
            // The existing pak file is untouched: only the listed files are added beside it.
            Assert.Equal("pak 1", File.ReadAllText(InLauncher("Client", "Paks", Settings.Default.KSGMLauncherPakFile)));
            Assert.Equal("data 2", File.ReadAllText(Path.Combine(Installation, Settings.Default.GameSubFolder, "Content", "data.txt")));
            // The served manifest is saved in the installation root.
            Assert.Contains("\"version\": 2", File.ReadAllText(Path.Combine(Installation, Settings.Default.JsonUpdateFile)));
            Assert.NotNull(LauncherRecord());
        }

        [Fact]
        public void ManifestOfTheInstalledVersionCopiesNothing()
        {
            ServeUpdate(2, Settings.Default.ProductKey);
            // Copying the served manifest into the installation root makes the installed version
            // equal the served one, so neither update is applied.
            File.Copy(Path.Combine(Root, Settings.Default.UrlUpdates, Settings.Default.JsonUpdateFile),
                Path.Combine(Installation, Settings.Default.JsonUpdateFile));

            Assert.Empty(Start());

            Assert.False(File.Exists(InLauncher("readme.txt")));
            Assert.False(Directory.Exists(Path.Combine(Installation, Settings.Default.GameSubFolder)));
            Assert.NotNull(LauncherRecord());
        }

        [Fact]
        public void UnreachableServerStillStartsTheLauncher()
        {
            // A freshly released port with no listener makes every request fail to connect, yet
            // the launcher is still expected to start.
            Settings.Default["HttpServer"] = "http://127.0.0.1:" + FreePort() + "/";

            Assert.Empty(Start());

            Assert.NotNull(LauncherRecord());
        }
    }
}
