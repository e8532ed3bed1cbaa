/*
 * Checks how the updater's start handles bad input: a manifest that names another product, a first
 * run with no installation folder, a first-run package unpacked into a folder that already holds
 * its files, and a package without the launcher layout. Each test compares the message boxes that
 * Start returns, then checks the files or settings left behind.
 */
using System;
using System.IO;
using CyteRa.Properties;
using Xunit;

namespace CyteRa.Tests
{
    public class ErrorTests : Harness
    {
        [Fact]
        public void ManifestOfAnotherProductIsRefused()
        {
            WriteInstallation(Installation);
            ServeUpdate(2, "another product");

            Assert.Equal(new[] { Resources.JSON_INVALID }, Start());

            Assert.False(File.Exists(InLauncher("readme.txt")));
            // LauncherRecord(2) waits only two seconds, because a null result is expected here and
            // a longer poll would only slow the test.
            Assert.Null(LauncherRecord(2));
        }

        [Fact]
        public void FirstRunWithoutInstallationFolderDownloadsNothing()
        {
            Settings.Default.InstallationFolder = "";
            Settings.Default.FirstRun = true;

            Assert.Equal(new[] { Resources.INVALIDINSTALLATIONFOLDER_FAIL }, Start());

            // The harness server saw no request at all, so the check fails before any download is
            // tried.
            Assert.Empty(Requests);
        }

        [Fact]
        public void FirstRunIntoAFolderThatHoldsThePackagesFilesShowsTheUnpackError()
        {
            string package = NewFolder();
            WriteInstallation(package);
            // With includeFolder false, the package's files sit at the top of the archive.
            // Extracting it into Installation, which WriteInstallation already filled, meets files
            // that already exist.
            Zip(package, Path.Combine(Root, Settings.Default.UrlInitialInstallation, Settings.Default.ZipInitialInstallation), false);
            WriteInstallation(Installation);
            Settings.Default.FirstRun = true;

            Assert.Equal(new[] { Resources.EXTRACTZIP_FAIL }, Start(Installation));

            // FirstRun stays true after the failed unpack.
            Assert.True(Settings.Default.FirstRun);
        }

        [Fact]
        public void PackageWithoutTheLauncherStructureClearsTheInstallationFolder()
        {
            string package = NewFolder();
            Directory.CreateDirectory(Path.Combine(package, Settings.Default.LauncherSubFolder));
            File.WriteAllText(Path.Combine(package, Settings.Default.LauncherSubFolder, Settings.Default.LauncherExe), "exe");
            Zip(package, Path.Combine(Root, Settings.Default.UrlInitialInstallation, Settings.Default.ZipInitialInstallation), false);
            string installation = NewFolder();
            Settings.Default.FirstRun = true;

            // The package holds only LauncherExe and none of the client's pak or binaries files,
            // so the installation check fails. The message is formatted with the target folder and
            // a newline.
            Assert.Equal(new[] { string.Format(Resources.INVALIDINSTALLATIONSTRUCTURE, installation, Environment.NewLine) }, Start(installation));

            Assert.Equal("", Settings.Default.InstallationFolder);
            Assert.Equal("", Settings.Default.CompleteLauncherSubFolder);
        }
    }
}
