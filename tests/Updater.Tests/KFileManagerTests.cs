/*
 * Calls KFileManager's static helpers directly in the test process, using the harness's folders
 * and server. The tests cover locating the launcher folder, checking an installation's three
 * required files, and downloading over HTTP.
 */
using System.IO;
using CyteRa.Properties;
using Xunit;

namespace CyteRa.Tests
{
    public class KFileManagerTests : Harness
    {
        [Fact]
        public void LocateInstallationFolderFindsTheLauncherInTheRootOrItsSubFolder()
        {
            // An empty folder yields an empty string rather than a path.
            Assert.Equal("", KFileManager.LocateInstallationFolder(Installation));

            WriteInstallation(Installation);
            // With the layout written, the launcher is found in LauncherSubFolder, joined to the
            // root with a backslash.
            Assert.Equal(Installation + "\\" + Settings.Default.LauncherSubFolder, KFileManager.LocateInstallationFolder(Installation));

            File.WriteAllText(Path.Combine(Installation, Settings.Default.LauncherExe), "exe");
            // A LauncherExe placed directly in the root wins over the one in the subfolder, so the
            // root itself is returned.
            Assert.Equal(Installation, KFileManager.LocateInstallationFolder(Installation));
        }

        [Fact]
        public void CheckInstallationFolderNeedsEachOfItsThreeFiles()
        {
            WriteInstallation(Installation);
            Assert.True(KFileManager.CheckInstallationFolder(Installation));

            string launcher = Path.Combine(Installation, Settings.Default.LauncherSubFolder);
            string client = Path.Combine(launcher, Settings.Default.KSGMLauncherInFolder);
            foreach (string file in new[] { Path.Combine(launcher, Settings.Default.LauncherExe),
                Path.Combine(client, Settings.Default.KSGMLauncherPaksFolder, Settings.Default.KSGMLauncherPakFile),
                Path.Combine(client, Settings.Default.KSGMLauncherBinariesFolder, Settings.Default.KSGMLauncherBinariesExe) })
            {
                // Each file in turn is moved aside, then restored, so each check fails with only
                // that one file missing. The file's path labels a failing assertion.
                File.Move(file, file + ".moved");
                Assert.False(KFileManager.CheckInstallationFolder(Installation), file);
                File.Move(file + ".moved", file);
            }
        }

        [Fact]
        public void DownloadFileHttpSavesAServedFileAndReportsAMissingOne()
        {
            File.WriteAllText(Path.Combine(Root, "served.txt"), "served");
            string target = Path.Combine(Installation, "downloaded.txt");
            string errmsg = "";

            Assert.True(KFileManager.DownloadFileHttp(Settings.Default.HttpServer + "served.txt", target, ref errmsg));
            Assert.Equal("served", File.ReadAllText(target));
            Assert.Equal("", errmsg);

            // The server answers 404 here, which gives false and a non-empty errmsg. A separate
            // target keeps the first download's file out of the way.
            Assert.False(KFileManager.DownloadFileHttp(Settings.Default.HttpServer + "missing.txt", target + ".2", ref errmsg));
            Assert.NotEqual("", errmsg);
        }
    }
}
