/*
 * Runs a first install end to end. The package's files are zipped flat under
 * UrlInitialInstallation, the installation settings are cleared, FirstRun is set, and Start
 * receives the target folder as its argument. The test then checks the installed layout, the
 * derived subfolder settings, the launcher's arguments, and the cleared FirstRun flag.
 */
using System.IO;
using CyteRa.Properties;
using Xunit;

namespace CyteRa.Tests
{
    public class InstallTests : Harness
    {
        [Fact]
        public void FirstRunInstallsThePackageAndStartsTheLauncher()
        {
            string package = NewFolder();
            WriteInstallation(package);
            Zip(package, Path.Combine(Root, Settings.Default.UrlInitialInstallation, Settings.Default.ZipInitialInstallation), false);
            Settings.Default.InstallationFolder = "";
            Settings.Default.CompleteLauncherSubFolder = "";
            Settings.Default.CompleteGameSubFolder = "";
            Settings.Default.FirstRun = true;

            Assert.Empty(Start(Installation));

            Assert.True(KFileManager.CheckInstallationFolder(Installation));
            // The subfolder settings are joined with a literal backslash, not Path.Combine.
            Assert.Equal(Installation + "\\" + Settings.Default.LauncherSubFolder, Settings.Default.CompleteLauncherSubFolder);
            Assert.Equal(Installation + "\\" + Settings.Default.GameSubFolder, Settings.Default.CompleteGameSubFolder);
            // The recorded line shows the launcher was started with the arguments localhost
            // -windowed.
            Assert.Contains("arguments: localhost -windowed", LauncherRecord());
            Assert.False(Settings.Default.FirstRun);
            Assert.Equal(Installation, Settings.Default.InstallationFolder);
        }
    }
}
