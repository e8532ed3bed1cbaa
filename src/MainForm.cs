/*
 * Installs or updates the program's files on a background thread, then starts the launcher program
 * and exits. The constructor flag picks the job. When the form is first shown, MainForm_Shown
 * starts either ProceedInitialInstall or ProceedUpdate on a new thread and subscribes the matching
 * completion handler to CompletedThreadEvent. The worker writes progress to StatusLabel through
 * Invoke and ends by raising the event with a WorkerStatus. The handler then either shows the
 * error for that status or checks the installation and starts the launcher, and every branch of a
 * handler ends in Application.Exit. All paths, server parts and keys come from
 * Properties.Settings.Default, which the handlers update and save.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;

namespace CyteRa
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Outcome codes a worker passes through CompletedThreadEvent. DisplayError maps each
        /// non-zero value to a resource string. NoError (0) lets the handler go on to check the
        /// installation and start the launcher.
        /// </summary>
        private enum WorkerStatus: int
        {
            NoError = 0,
            DownloadFail = 1,
            ExtractFail = 2,
            UnauthorizedAccess = 3,
            PathTooLong = 4,
            FileNotFound = 5,
            InvalidData = 6,
            InvalidInstallationFolder = 7,
            InvalidJson = 8,
            UpdateFileFail = 9,
        }
        /// <summary>
        /// Set once from the constructor argument. True runs ProceedInitialInstall and false runs
        /// ProceedUpdate.
        /// </summary>
        private bool bInitialInstall;
        /// <summary>
        /// Guards MainForm_Shown so the worker thread is started at most once for this form
        /// instance.
        /// </summary>
        private bool bStarted;
        /// <summary>
        /// Holds the worker thread started by MainForm_Shown.
        /// </summary>
        private Thread workerThread = null;
        /// <summary>
        /// InitialInstall only records which worker to run; nothing starts here, so the designer
        /// layout exists before any thread touches StatusLabel.
        /// </summary>
        public MainForm(bool InitialInstall)
        {
            InitializeComponent();

            bInitialInstall = InitialInstall;
            bStarted = false;
        }

        /// <summary>
        /// Both labels are made visible on load, before any worker writes status text into
        /// StatusLabel.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            this.StatusLabel.Visible = true;
            this.StatusMedLabel.Visible = true;
        }

        /// <summary>
        /// Runs on the UI thread after the form appears. Starting the worker here rather than in
        /// the constructor means the window handle already exists, which the worker's Invoke calls
        /// need.
        /// </summary>
        private void MainForm_Shown(object sender, EventArgs e)
        {
            if (!bStarted)
            {
                bStarted = true;

                if (bInitialInstall)
                {
                    workerThread = new Thread(ProceedInitialInstall);
                    // The handler is added before Start so the worker cannot raise
                    // CompletedThreadEvent with no subscriber. With no subscriber,
                    // OnCompletedThreadEvent would drop the status and the form would stay open.
                    CompletedThreadEvent += new WaitCallback(CompletedInstall);
                    workerThread.Start();
                }
                else
                {
                    workerThread = new Thread(ProceedUpdate);
                    // Same order as the install branch: CompletedUpdate is subscribed first, then
                    // ProceedUpdate starts.
                    CompletedThreadEvent += new WaitCallback(CompletedUpdate);
                    workerThread.Start();
                }
            }
        }
        /// <summary>
        /// Raises CompletedThreadEvent on the calling thread, which is the worker thread, so the
        /// subscribed handlers run there and not on the UI thread. The enum value is boxed into the
        /// WaitCallback's object argument, and the handlers cast it back.
        /// </summary>
        private void OnCompletedThreadEvent(WorkerStatus c)
        {
            if (CompletedThreadEvent != null)
                CompletedThreadEvent(c);
        }
        /// <summary>
        /// Handler for the initial install. A failed status shows its message and exits. On success
        /// it derives the complete launcher and game subfolders from the installation root, clears
        /// FirstRun and saves. It then validates the folder with CheckInstallation and starts the
        /// launcher, showing a message box first when validation or the start fails.
        /// </summary>
        private void CompletedInstall(object state)
        {
            if ((WorkerStatus)state != WorkerStatus.NoError)
            {
                DisplayError((WorkerStatus)state);

                Application.Exit();
            }
            else
            {
                // Both derived paths must be stored before StartKSGMLauncher, which uses
                // CompleteLauncherSubFolder as the working directory. ProceedUpdate later requires
                // both to be non-empty.
                Properties.Settings.Default.CompleteLauncherSubFolder = KFileManager.GetLauncherSubFolderFromRoot(Properties.Settings.Default.InstallationFolder);
                Properties.Settings.Default.CompleteGameSubFolder = KFileManager.GetGameSubFolderFromRoot(Properties.Settings.Default.InstallationFolder);

                // FirstRun is cleared and saved before validation, so it stays false even if
                // CheckInstallation then blanks the folder settings.
                Properties.Settings.Default.FirstRun = false;
                Properties.Settings.Default.Save();

                // The folder is read before CheckInstallation because that method blanks the
                // setting on failure, and the message still needs the original path.
                string installationFolder = Properties.Settings.Default.InstallationFolder;
                if (!CheckInstallation())
                {
                    // The folder path and a newline are passed as the two format arguments of the
                    // resource text.
                    string msgNotFound = string.Format(Properties.Resources.INVALIDINSTALLATIONSTRUCTURE, installationFolder, Environment.NewLine);
                    MessageBox.Show(msgNotFound);
                    Application.Exit();
                }
                else if (!StartKSGMLauncher())
                {
                    MessageBox.Show(Properties.Resources.CANNOTSTART_KSGMLAUNCHER);
                    Application.Exit();
                }
                else
                    Application.Exit();
            }
        }
        /// <summary>
        /// Handler for the update worker. Unlike CompletedInstall, it does not change the folder
        /// settings or FirstRun. It reports a failed status and exits, or it validates the
        /// installation, starts the launcher and exits. NoError also arrives when no update was
        /// needed or the manifest download failed, so in those cases the launcher starts with the
        /// files already in place.
        /// </summary>
        private void CompletedUpdate(object state)
        {
            if ((WorkerStatus)state != WorkerStatus.NoError)
            {
                this.DisplayError((WorkerStatus)state);

                Application.Exit();
            }
            else
            {
                // Read before CheckInstallation for the same reason as in CompletedInstall: a
                // failed check blanks this setting.
                string installationFolder = Properties.Settings.Default.InstallationFolder;
                if (!CheckInstallation())
                {
                    string msgNotFound = string.Format(Properties.Resources.INVALIDINSTALLATIONSTRUCTURE, installationFolder, Environment.NewLine);
                    MessageBox.Show(msgNotFound);
                    Application.Exit();
                }
                else if (!StartKSGMLauncher())
                {
                    MessageBox.Show(Properties.Resources.CANNOTSTART_KSGMLAUNCHER);
                    Application.Exit();
                }
                else
                    Application.Exit();
            }
        }
        /// <summary>
        /// Validates the stored installation folder through KFileManager. On success the settings
        /// are saved unchanged. On failure the installation folder and both derived subfolders are
        /// set to empty strings and saved, so ProceedUpdate would report InvalidInstallationFolder
        /// with these settings.
        /// </summary>
        private bool CheckInstallation()
        {
            if (KFileManager.CheckInstallationFolder(Properties.Settings.Default.InstallationFolder))
            {
                Properties.Settings.Default.Save();
                return true;
            }
            else
            {
                Properties.Settings.Default.InstallationFolder = "";
                Properties.Settings.Default.CompleteLauncherSubFolder = "";
                Properties.Settings.Default.CompleteGameSubFolder = "";
                Properties.Settings.Default.Save();
                return false;
            }
        }
        /// <summary>
        /// Starts the launcher as a separate process and reports only whether that threw. The
        /// arguments are the server setting and the argument string joined by one space. Disposing
        /// the Process object releases only the local handle; the started program keeps running.
        /// Any exception, such as an executable that is not there, yields false.
        /// </summary>
        private bool StartKSGMLauncher()
        {
            try
            {
                using (Process myProcess = new Process())
                {
                    // Built from three settings joined by backslashes. For example,
                    // InstallationFolder C:\Inst, LauncherSubFolder bin and LauncherExe app.exe
                    // give C:\Inst\bin\app.exe.
                    myProcess.StartInfo.FileName = Properties.Settings.Default.InstallationFolder + "\\" + Properties.Settings.Default.LauncherSubFolder + "\\" + Properties.Settings.Default.LauncherExe;
                    myProcess.StartInfo.Arguments = Properties.Settings.Default.ProcessKSGMLauncherServer + " " + Properties.Settings.Default.ProcessKSGMLauncherArgs;
                    myProcess.StartInfo.WorkingDirectory = Properties.Settings.Default.CompleteLauncherSubFolder;
                    // With UseShellExecute false the file is started directly, and
                    // WorkingDirectory becomes the new process's current directory.
                    myProcess.StartInfo.UseShellExecute = false;
                    myProcess.Start();
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Shows one message box for a failed status. Each known failure maps to its resource text.
        /// NoError, a value outside the switch, or a resource that is an empty string leaves msgerr
        /// empty, so the UNKNOWN_ERROR text is shown instead.
        /// </summary>
        private void DisplayError(WorkerStatus status)
        {
            string msgerr = "";
            switch (status)
            {
                case WorkerStatus.DownloadFail: msgerr = Properties.Resources.DOWNLOAD_FILE_FAIL; break;
                case WorkerStatus.ExtractFail: msgerr = Properties.Resources.EXTRACTZIP_FAIL; break;
                case WorkerStatus.UnauthorizedAccess: msgerr = Properties.Resources.UNAUTHORIZEDACCESS_FAIL; break;
                case WorkerStatus.PathTooLong: msgerr = Properties.Resources.PATHTOOLONG_FAIL; break;
                case WorkerStatus.FileNotFound: msgerr = Properties.Resources.FILENOTFOUND_FAIL; break;
                case WorkerStatus.InvalidData: msgerr = Properties.Resources.INVALIDZIP_FAIL; break;
                case WorkerStatus.InvalidInstallationFolder: msgerr = Properties.Resources.INVALIDINSTALLATIONFOLDER_FAIL; break;
                case WorkerStatus.InvalidJson: msgerr = Properties.Resources.JSON_INVALID; break;
                case WorkerStatus.UpdateFileFail: msgerr = Properties.Resources.UPDATEFILE_FAIL; break;
            }
            if (msgerr.Length > 0)
                MessageBox.Show(msgerr);
            else
                MessageBox.Show(Properties.Resources.UNKNOWN_ERROR);
        }
        /// <summary>
        /// Initial-install worker, run on its own thread. It needs a non-empty InstallationFolder.
        /// It downloads the installation zip into the temp folder and extracts it into the
        /// installation folder. Each return path raises CompletedThreadEvent once with
        /// InvalidInstallationFolder, DownloadFail, FileNotFound, an extraction status or NoError.
        /// UI changes go through Invoke because this code runs off the UI thread.
        /// </summary>
        private void ProceedInitialInstall()
        {
            if (Properties.Settings.Default.InstallationFolder.Length > 0)
            {
                // Invoke blocks until the UI thread has run the lambda, so each status text is set
                // before the worker continues.
                this.Invoke((MethodInvoker)(() => this.StatusLabel.Visible = true));
                this.Invoke((MethodInvoker)(() => this.StatusLabel.Text = Properties.Resources.DOWNLOAD_FILE));

                string errmsg = "";
                string fn = Path.GetTempPath() + "\\" + Properties.Settings.Default.ZipInitialInstallation;
                // Any copy of the zip left by an earlier run is removed first. A failed delete is
                // ignored and the download is attempted anyway.
                if (File.Exists(fn))
                {
                    try
                    {
                        File.Delete(fn);
                    }
                    catch (Exception)
                    {
                    }
                }

                string sUrl = Properties.Settings.Default.HttpServer + Properties.Settings.Default.UrlInitialInstallation + "/" + Properties.Settings.Default.ZipInitialInstallation;
                // Success comes back as the return value. errmsg is passed by reference, and its
                // text is shown in StatusLabel when the download fails.
                if (KFileManager.DownloadFileHttp(sUrl, fn, ref errmsg))
                {
                    this.Invoke((MethodInvoker)(() => this.StatusLabel.Text = Properties.Resources.INSTALLATION_INPROCESS));

                    WorkerStatus status = WorkerStatus.NoError;

                    // The downloaded file is checked again on disk. A reported success with no
                    // file gives FileNotFound without trying extraction.
                    if (File.Exists(fn))
                    {
                        try
                        {
                            // Extracts straight into the installation folder. This overload throws
                            // IOException when an archive entry already exists at the destination,
                            // which the last catch turns into ExtractFail. PathTooLongException
                            // and FileNotFoundException derive from IOException, so they are
                            // caught ahead of it to keep their own statuses.
                            ZipFile.ExtractToDirectory(fn, Properties.Settings.Default.InstallationFolder);
                        }
                        catch (UnauthorizedAccessException uae)
                        {
                            this.Invoke((MethodInvoker)(() => this.StatusLabel.Text = uae.Message));
                            status = WorkerStatus.UnauthorizedAccess;
                        }
                        catch (PathTooLongException ptle)
                        {
                            this.Invoke((MethodInvoker)(() => this.StatusLabel.Text = ptle.Message));
                            status = WorkerStatus.PathTooLong;
                        }
                        catch (FileNotFoundException fnfe)
                        {
                            this.Invoke((MethodInvoker)(() => this.StatusLabel.Text = fnfe.Message));
                            status = WorkerStatus.FileNotFound;
                        }
                        catch (InvalidDataException ide)
                        {
                            this.Invoke((MethodInvoker)(() => this.StatusLabel.Text = ide.Message));
                            status = WorkerStatus.InvalidData;
                        }
                        catch (IOException ioe)
                        {
                            this.Invoke((MethodInvoker)(() => this.StatusLabel.Text = ioe.Message));
                            status = WorkerStatus.ExtractFail;
                        }
                    }
                    else
                    {
                        status = WorkerStatus.FileNotFound;
                    }

                    // Raised with whatever status extraction left, after any exception text was
                    // written to StatusLabel.
                    this.OnCompletedThreadEvent(status);
                }
                else
                {
                    // The download error stays in StatusLabel while CompletedInstall shows
                    // DOWNLOAD_FILE_FAIL and exits.
                    this.Invoke((MethodInvoker)(() => this.StatusLabel.Text = errmsg));
                    OnCompletedThreadEvent(WorkerStatus.DownloadFail);
                }
            }
            else
            {
                // An empty installation folder leaves nowhere to extract, so nothing is
                // downloaded.
                OnCompletedThreadEvent(WorkerStatus.InvalidInstallationFolder);
            }
        }
        /// <summary>
        /// Update worker. It downloads a JSON manifest into temp, checks it against the product and
        /// company keys, and compares its version with the manifest stored in the installation
        /// folder. If the server's is newer, it downloads the launcher archive and, when one is
        /// named, a game-folder archive. It extracts each into temp, copies the listed files into
        /// CompleteLauncherSubFolder and CompleteGameSubFolder, and finally stores the new
        /// manifest, hidden, in the installation folder. Every return path raises
        /// CompletedThreadEvent first.
        /// </summary>
        private void ProceedUpdate()
        {
            // All three stored paths must be non-empty. CompletedInstall writes the two derived
            // ones, and CheckInstallation blanks all three when validation fails.
            if (Properties.Settings.Default.InstallationFolder.Length > 0 && Properties.Settings.Default.CompleteLauncherSubFolder.Length > 0 && Properties.Settings.Default.CompleteGameSubFolder.Length > 0)
            {
                this.Invoke((MethodInvoker)(() => this.StatusLabel.Visible = true));
                this.Invoke((MethodInvoker)(() => this.StatusLabel.Text = Properties.Resources.CONTACT_SERVER));

                string errmsg = "";
                // GetTempPath ends with a separator, so the manifest name is appended directly.
                string tmpjsonpath = Path.GetTempPath() + Properties.Settings.Default.JsonUpdateFile;
                if (File.Exists(tmpjsonpath))
                {
                    try
                    {
                        File.Delete(tmpjsonpath);
                    }
                    catch (Exception)
                    {
                    }
                }

                string sUrl = Properties.Settings.Default.HttpServer + Properties.Settings.Default.UrlUpdates + "/" + Properties.Settings.Default.JsonUpdateFile;
                // A failed manifest download is not treated as an error. NoError lets
                // CompletedUpdate start the launcher with the files already installed, so the
                // program still starts when the update server cannot be reached.
                if (!KFileManager.DownloadFileHttp(sUrl, tmpjsonpath, ref errmsg))
                {
                    OnCompletedThreadEvent(WorkerStatus.NoError);
                }
                else
                {
                    // The manifest is read as UTF-8. System.Text.Json matches property names
                    // case-sensitively by default, so the JSON names must match KUpdateInfo's
                    // member names, such as product and version, exactly.
                    string jsonString = File.ReadAllText(tmpjsonpath, Encoding.UTF8);
                    KUpdateInfo updateinfo = null;
                    try
                    {
                        // Malformed JSON throws and becomes InvalidJson. A manifest that is just
                        // the literal null deserializes to null, which the else branch below
                        // rejects.
                        updateinfo = JsonSerializer.Deserialize<KUpdateInfo>(jsonString);
                    }
                    catch (Exception)
                    {
                        OnCompletedThreadEvent(WorkerStatus.InvalidJson);
                        return;
                    }

                    // Each check rejects the manifest as InvalidJson. Product and company must
                    // equal the keys in settings, version must be positive, and updatefile and
                    // updatefolder must be non-empty. KSGMupdatefile may be empty, which means
                    // there is no game-folder archive.
                    if (updateinfo != null)
                    {
                        if (updateinfo.product != Properties.Settings.Default.ProductKey)
                        {
                            OnCompletedThreadEvent(WorkerStatus.InvalidJson);
                            return;
                        }
                        if (updateinfo.company != Properties.Settings.Default.CompanyKey)
                        {
                            OnCompletedThreadEvent(WorkerStatus.InvalidJson);
                            return;
                        }
                        if (updateinfo.version <= 0)
                        {
                            OnCompletedThreadEvent(WorkerStatus.InvalidJson);
                            return;
                        }
                        if (updateinfo.updatefile.Length == 0)
                        {
                            OnCompletedThreadEvent(WorkerStatus.InvalidJson);
                            return;
                        }
                        if (updateinfo.updatefolder.Length == 0)
                        {
                            OnCompletedThreadEvent(WorkerStatus.InvalidJson);
                            return;
                        }
                    }
                    else
                    {
                        OnCompletedThreadEvent(WorkerStatus.InvalidJson);
                        return;
                    }

                    // bUpdate starts true, so when the installation folder holds no stored
                    // manifest, the update is applied.
                    bool bUpdate = true;
                    // The stored manifest has the same file name as the downloaded one and sits in
                    // the installation root. It is replaced only at the end of an update in which
                    // every step succeeded.
                    string currentjson = Properties.Settings.Default.InstallationFolder + "\\" + Properties.Settings.Default.JsonUpdateFile;
                    if (File.Exists(currentjson))
                    {
                        string curr_jsonString = File.ReadAllText(currentjson, Encoding.UTF8);
                        KUpdateInfo curr_updateinfo = null;
                        try
                        {
                            curr_updateinfo = JsonSerializer.Deserialize<KUpdateInfo>(curr_jsonString);
                        }
                        catch (Exception)
                        {
                            // A stored manifest that cannot be parsed stops the update with
                            // InvalidJson instead of updating over it.
                            OnCompletedThreadEvent(WorkerStatus.InvalidJson);
                            return;
                        }

                        if (curr_updateinfo != null)
                        {
                            // Only a strictly newer server version updates. Stored 5 and server 5
                            // skip the update; stored 5 and server 6 proceed. A stored manifest
                            // that deserializes to null is ignored, and the update goes ahead.
                            if (curr_updateinfo.version >= updateinfo.version)
                                bUpdate = false;
                        }
                    }

                    if (bUpdate)
                    {
                        this.Invoke((MethodInvoker)(() => this.StatusLabel.Text = Properties.Resources.DOWNLOAD_FILE));

                        string tmpfilepath = Path.Combine(Path.GetTempPath(), updateinfo.updatefile);
                        // updatefile comes from the downloaded manifest, so the combined path must
                        // resolve inside temp. A name like ..\x.zip, or an absolute path (which
                        // Path.Combine returns unchanged), resolves elsewhere and is rejected as
                        // InvalidJson.
                        if (!IsPathInside(Path.GetTempPath(), tmpfilepath))
                        {
                            OnCompletedThreadEvent(WorkerStatus.InvalidJson);
                            return;
                        }
                        if (File.Exists(tmpfilepath))
                        {
                            try
                            {
                                File.Delete(tmpfilepath);
                            }
                            catch (Exception)
                            {
                            }
                        }

                        // The archive is fetched from the same server folder as the manifest.
                        sUrl = Properties.Settings.Default.HttpServer + Properties.Settings.Default.UrlUpdates + "/" + updateinfo.updatefile;
                        if (!KFileManager.DownloadFileHttp(sUrl, tmpfilepath, ref errmsg))
                        {
                            this.Invoke((MethodInvoker)(() => this.StatusLabel.Text = errmsg));
                            OnCompletedThreadEvent(WorkerStatus.DownloadFail);
                        }
                        else
                        {
                            // Stays empty when no game-folder archive is listed. The later
                            // game-folder step runs only when this is non-empty and the file
                            // exists.
                            string tmpfilepath_KSGM = "";

                            // The second archive is downloaded before anything is extracted or
                            // copied, so a failed download leaves both target folders untouched.
                            if (updateinfo.KSGMupdatefile.Length > 0)
                            {
                                tmpfilepath_KSGM = Path.Combine(Path.GetTempPath(), updateinfo.KSGMupdatefile);
                                if (!IsPathInside(Path.GetTempPath(), tmpfilepath_KSGM))
                                {
                                    OnCompletedThreadEvent(WorkerStatus.InvalidJson);
                                    return;
                                }
                                if (File.Exists(tmpfilepath_KSGM))
                                {
                                    try
                                    {
                                        File.Delete(tmpfilepath_KSGM);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }

                                sUrl = Properties.Settings.Default.HttpServer + Properties.Settings.Default.UrlUpdates + "/" + updateinfo.KSGMupdatefile;
                                if (!KFileManager.DownloadFileHttp(sUrl, tmpfilepath_KSGM, ref errmsg))
                                {
                                    this.Invoke((MethodInvoker)(() => this.StatusLabel.Text = errmsg));
                                    OnCompletedThreadEvent(WorkerStatus.DownloadFail);
                                    return;
                                }
                            }

                            this.Invoke((MethodInvoker)(() => this.StatusLabel.Text = Properties.Resources.INSTALLATION_INPROCESS));

                            WorkerStatus status = WorkerStatus.NoError;

                            if (File.Exists(tmpfilepath))
                            {
                                // Temp plus updatefolder, joined directly because GetTempPath ends
                                // with a separator. This path must also resolve inside temp.
                                string tmpextractpath = Path.GetTempPath() + updateinfo.updatefolder;
                                if (!IsPathInside(Path.GetTempPath(), tmpextractpath))
                                {
                                    OnCompletedThreadEvent(WorkerStatus.InvalidJson);
                                    return;
                                }
                                // A folder left from an earlier run is removed first, so only this
                                // archive's files are found there. Failing to remove it aborts
                                // with ExtractFail.
                                if (Directory.Exists(tmpextractpath))
                                {
                                    try
                                    {
                                        Directory.Delete(tmpextractpath, true);
                                    }
                                    catch (Exception e)
                                    {
                                        this.Invoke((MethodInvoker)(() => this.StatusLabel.Text = e.Message));
                                        OnCompletedThreadEvent(WorkerStatus.ExtractFail);
                                        return;
                                    }
                                }

                                try
                                {
                                    // The archive is extracted into the temp root, not into
                                    // tmpextractpath. Its entries are therefore expected under a
                                    // top-level folder named by updatefolder, where the listed
                                    // files are then looked up.
                                    ZipFile.ExtractToDirectory(tmpfilepath, Path.GetTempPath());
                                }
                                catch (UnauthorizedAccessException uae)
                                {
                                    this.Invoke((MethodInvoker)(() => this.StatusLabel.Text = uae.Message));
                                    status = WorkerStatus.UnauthorizedAccess;
                                }
                                catch (PathTooLongException ptle)
                                {
                                    this.Invoke((MethodInvoker)(() => this.StatusLabel.Text = ptle.Message));
                                    status = WorkerStatus.PathTooLong;
                                }
                                catch (FileNotFoundException fnfe)
                                {
                                    this.Invoke((MethodInvoker)(() => this.StatusLabel.Text = fnfe.Message));
                                    status = WorkerStatus.FileNotFound;
                                }
                                catch (InvalidDataException ide)
                                {
                                    this.Invoke((MethodInvoker)(() => this.StatusLabel.Text = ide.Message));
                                    status = WorkerStatus.InvalidData;
                                }

                                // An extraction error returns at once. The extracted folder is
                                // removed by the deletion step near the start of the next update.
                                if (status != WorkerStatus.NoError)
                                {
                                    OnCompletedThreadEvent(status);
                                    return;
                                }
                                else
                                {
                                    // Each entry in files is a path relative to both the extracted
                                    // folder and CompleteLauncherSubFolder. An entry ending in *
                                    // copies a whole directory tree through CopyAllFiles, and any
                                    // other entry copies one file. A single-file failure sets
                                    // UpdateFileFail and breaks out, so the temp folder is still
                                    // removed and the status is raised below. A CopyAllFiles
                                    // failure returns at once.
                                    foreach (string eachFile in updateinfo.files)
                                    {
                                        // For example, data\* copies the extracted data folder,
                                        // with its subfolders, into the launcher's data folder.
                                        if (eachFile.EndsWith("*"))
                                        {
                                            status = CopyAllFiles(tmpextractpath, Properties.Settings.Default.CompleteLauncherSubFolder, eachFile, ref errmsg);
                                            if (status != WorkerStatus.NoError)
                                            {
                                                MessageBox.Show(errmsg, "Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                                OnCompletedThreadEvent(status);
                                                return;
                                            }
                                        }
                                        else
                                        {
                                            string fn_of_zip = Path.Combine(tmpextractpath, eachFile);
                                            // Both the source and the destination of an entry must
                                            // stay inside their base folders. An entry like
                                            // ..\..\x fails here before anything is copied.
                                            if (!IsPathInside(tmpextractpath, fn_of_zip) || !IsPathInside(Properties.Settings.Default.CompleteLauncherSubFolder, Path.Combine(Properties.Settings.Default.CompleteLauncherSubFolder, eachFile)))
                                            {
                                                status = WorkerStatus.UpdateFileFail;
                                                MessageBox.Show(eachFile, "Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                                break;
                                            }
                                            if (File.Exists(fn_of_zip))
                                            {
                                                string fn_of_dest = Path.Combine(Properties.Settings.Default.CompleteLauncherSubFolder, eachFile);
                                                // An existing destination is overwritten. A new one
                                                // may need its parent folders created first, and is
                                                // then copied without overwrite.
                                                if (File.Exists(fn_of_dest))
                                                {
                                                    try
                                                    {
                                                        File.Copy(fn_of_zip, fn_of_dest, true);
                                                    }
                                                    catch (Exception e)
                                                    {
                                                        this.Invoke((MethodInvoker)(() => this.StatusLabel.Text = e.Message));
                                                        status = WorkerStatus.UpdateFileFail;
                                                        MessageBox.Show(fn_of_dest, "Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                                        break;
                                                    }
                                                }
                                                else
                                                {
                                                    string dirname = Path.GetDirectoryName(fn_of_dest);
                                                    if (!Directory.Exists(dirname))
                                                    {
                                                        try
                                                        {
                                                            Directory.CreateDirectory(dirname);
                                                        }
                                                        catch (Exception e)
                                                        {
                                                            this.Invoke((MethodInvoker)(() => this.StatusLabel.Text = e.Message));
                                                            status = WorkerStatus.UpdateFileFail;
                                                            MessageBox.Show(dirname, "Fail create directory", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                                            break;
                                                        }
                                                    }
                                                    try
                                                    {
                                                        File.Copy(fn_of_zip, fn_of_dest, false);
                                                    }
                                                    catch (Exception e)
                                                    {
                                                        this.Invoke((MethodInvoker)(() => this.StatusLabel.Text = e.Message));
                                                        status = WorkerStatus.UpdateFileFail;
                                                        MessageBox.Show(fn_of_dest, "Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                                        break;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // A listed file that is not in the extracted archive
                                                // fails the whole update.
                                                status = WorkerStatus.UpdateFileFail;
                                                MessageBox.Show(fn_of_zip, "Fail temp filename", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                                break;
                                            }
                                        }
                                    }

                                    // Runs after both a finished loop and a break, so the
                                    // extracted files are removed either way. A failed delete is
                                    // ignored here.
                                    if (Directory.Exists(tmpextractpath))
                                    {
                                        try
                                        {
                                            Directory.Delete(tmpextractpath, true);
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }
                                }
                            }

                            // Any launcher-file failure ends here, before the game archive is
                            // extracted and before the stored manifest is replaced. The old
                            // version number therefore stays, and the next run tries the update
                            // again.
                            if (status != WorkerStatus.NoError)
                            {
                                OnCompletedThreadEvent(status);
                            }
                            else
                            {
                                // Game-folder step. It follows the same flow as the launcher step,
                                // but uses KSGMupdatefolder, KSGMfiles and CompleteGameSubFolder.
                                if (tmpfilepath_KSGM.Length > 0 && File.Exists(tmpfilepath_KSGM))
                                {
                                    string tmpextractpath = Path.GetTempPath() + updateinfo.KSGMupdatefolder;
                                    if (!IsPathInside(Path.GetTempPath(), tmpextractpath))
                                    {
                                        OnCompletedThreadEvent(WorkerStatus.InvalidJson);
                                        return;
                                    }
                                    if (Directory.Exists(tmpextractpath))
                                    {
                                        try
                                        {
                                            Directory.Delete(tmpextractpath, true);
                                        }
                                        catch (Exception e)
                                        {
                                            this.Invoke((MethodInvoker)(() => this.StatusLabel.Text = e.Message));
                                            OnCompletedThreadEvent(WorkerStatus.ExtractFail);
                                            return;
                                        }
                                    }

                                    try
                                    {
                                        // Also extracted into the temp root, so its entries are
                                        // expected under a folder named KSGMupdatefolder.
                                        ZipFile.ExtractToDirectory(tmpfilepath_KSGM, Path.GetTempPath());
                                    }
                                    catch (UnauthorizedAccessException uae)
                                    {
                                        this.Invoke((MethodInvoker)(() => this.StatusLabel.Text = uae.Message));
                                        status = WorkerStatus.UnauthorizedAccess;
                                    }
                                    catch (PathTooLongException ptle)
                                    {
                                        this.Invoke((MethodInvoker)(() => this.StatusLabel.Text = ptle.Message));
                                        status = WorkerStatus.PathTooLong;
                                    }
                                    catch (FileNotFoundException fnfe)
                                    {
                                        this.Invoke((MethodInvoker)(() => this.StatusLabel.Text = fnfe.Message));
                                        status = WorkerStatus.FileNotFound;
                                    }
                                    catch (InvalidDataException ide)
                                    {
                                        this.Invoke((MethodInvoker)(() => this.StatusLabel.Text = ide.Message));
                                        status = WorkerStatus.InvalidData;
                                    }

                                    if (status != WorkerStatus.NoError)
                                    {
                                        OnCompletedThreadEvent(status);
                                        return;
                                    }
                                    else
                                    {
                                        // Same per-entry rules as the launcher list, with
                                        // destinations relative to CompleteGameSubFolder.
                                        foreach (string eachFile in updateinfo.KSGMfiles)
                                        {
                                            if (eachFile.EndsWith("*"))
                                            {
                                                status = CopyAllFiles(tmpextractpath, Properties.Settings.Default.CompleteGameSubFolder, eachFile, ref errmsg);
                                                if (status != WorkerStatus.NoError)
                                                {
                                                    MessageBox.Show(errmsg, "Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                                    OnCompletedThreadEvent(status);
                                                    return;
                                                }
                                            }
                                            else
                                            {
                                                string fn_of_zip = Path.Combine(tmpextractpath, eachFile);
                                                if (!IsPathInside(tmpextractpath, fn_of_zip) || !IsPathInside(Properties.Settings.Default.CompleteGameSubFolder, Path.Combine(Properties.Settings.Default.CompleteGameSubFolder, eachFile)))
                                                {
                                                    status = WorkerStatus.UpdateFileFail;
                                                    MessageBox.Show(eachFile, "Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                                    break;
                                                }
                                                if (File.Exists(fn_of_zip))
                                                {
                                                    string fn_of_dest = Path.Combine(Properties.Settings.Default.CompleteGameSubFolder, eachFile);
                                                    if (File.Exists(fn_of_dest))
                                                    {
                                                        try
                                                        {
                                                            File.Copy(fn_of_zip, fn_of_dest, true);
                                                        }
                                                        catch (Exception e)
                                                        {
                                                            this.Invoke((MethodInvoker)(() => this.StatusLabel.Text = e.Message));
                                                            status = WorkerStatus.UpdateFileFail;
                                                            MessageBox.Show(fn_of_dest, "Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                                            break;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        string dirname = Path.GetDirectoryName(fn_of_dest);
                                                        if (!Directory.Exists(dirname))
                                                        {
                                                            try
                                                            {
                                                                Directory.CreateDirectory(dirname);
                                                            }
                                                            catch (Exception e)
                                                            {
                                                                this.Invoke((MethodInvoker)(() => this.StatusLabel.Text = e.Message));
                                                                status = WorkerStatus.UpdateFileFail;
                                                                MessageBox.Show(dirname, "Fail create directory", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                                                break;
                                                            }
                                                        }
                                                        try
                                                        {
                                                            File.Copy(fn_of_zip, fn_of_dest, false);
                                                        }
                                                        catch (Exception e)
                                                        {
                                                            this.Invoke((MethodInvoker)(() => this.StatusLabel.Text = e.Message));
                                                            status = WorkerStatus.UpdateFileFail;
                                                            MessageBox.Show(fn_of_dest, "Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                                            break;
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    status = WorkerStatus.UpdateFileFail;
                                                    MessageBox.Show(fn_of_zip, "Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                                    break;
                                                }
                                            }
                                        }

                                        // Unlike the launcher step, failing to delete this
                                        // extraction folder aborts with ExtractFail. That also
                                        // leaves the stored manifest unchanged.
                                        if (Directory.Exists(tmpextractpath))
                                        {
                                            try
                                            {
                                                Directory.Delete(tmpextractpath, true);
                                            }
                                            catch (Exception e)
                                            {
                                                this.Invoke((MethodInvoker)(() => this.StatusLabel.Text = e.Message));
                                                OnCompletedThreadEvent(WorkerStatus.ExtractFail);
                                                return;
                                            }
                                        }
                                    }
                                }

                                // The new manifest is stored only when both file steps succeeded.
                                // Its version is what the next update compares against.
                                if (status == WorkerStatus.NoError)
                                {
                                    if (File.Exists(tmpjsonpath))
                                    {
                                        if (File.Exists(currentjson))
                                        {
                                            // Windows refuses to overwrite a hidden file, so the
                                            // Hidden attribute is cleared before the copy and set
                                            // again on the new copy.
                                            File.SetAttributes(currentjson, File.GetAttributes(currentjson) & ~FileAttributes.Hidden);
                                        }
                                        try
                                        {
                                            // A copy or attribute failure shows the target path
                                            // and reports UpdateFileFail.
                                            File.Copy(tmpjsonpath, currentjson, true);
                                            File.SetAttributes(currentjson, File.GetAttributes(currentjson) | FileAttributes.Hidden);
                                        }
                                        catch (Exception e)
                                        {
                                            this.Invoke((MethodInvoker)(() => this.StatusLabel.Text = e.Message));
                                            status = WorkerStatus.UpdateFileFail;
                                            MessageBox.Show(currentjson, "Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        }
                                    }
                                }

                                // Raised once for the whole update. It carries NoError only if
                                // every step above succeeded.
                                OnCompletedThreadEvent(status);
                            }
                        }
                    }
                    else
                    {
                        // The installed version is current or newer, so nothing is downloaded and
                        // the launcher starts as it is.
                        OnCompletedThreadEvent(WorkerStatus.NoError);
                    }
                }
            }
            else
            {
                // Missing folder settings stop the update before any network access.
                OnCompletedThreadEvent(WorkerStatus.InvalidInstallationFolder);
            }
        }

        /// <summary>
        /// Copies the directory tree named by a wildcard manifest entry. Only the directory part of
        /// filename is used. For data\sub\* that part is data\sub, so sourceFolder\data\sub is
        /// copied recursively into destinationFolder\data\sub; anything after the last separator,
        /// such as *.txt, is ignored. For a bare * the directory part is empty, and the whole
        /// sourceFolder is copied. Both resolved folders must lie inside their bases; otherwise
        /// errmsg is set to the entry and UpdateFileFail is returned.
        /// </summary>
        private WorkerStatus CopyAllFiles(string sourceFolder, string destinationFolder, string filename, ref string errmsg)
        {
            string path = Path.GetDirectoryName(filename);
            
            string sourceDir = Path.Combine(sourceFolder, path);
            string targetDir = Path.Combine(destinationFolder, path);

            if (!IsPathInside(sourceFolder, sourceDir) || !IsPathInside(destinationFolder, targetDir))
            {
                errmsg = filename;
                return WorkerStatus.UpdateFileFail;
            }

            DirectoryInfo source = new DirectoryInfo(sourceDir);
            DirectoryInfo target = new DirectoryInfo(targetDir);

            return CopyAll(source, target, ref errmsg);
        }
        /// <summary>
        /// Tells whether path resolves to baseFolder itself or somewhere below it. GetFullPath
        /// resolves . and .. segments, and resolves relative paths against the current directory.
        /// Trailing separators are trimmed so C:\Temp\ and C:\Temp compare equal. Case is ignored,
        /// as in Windows file names.
        /// </summary>
        private static bool IsPathInside(string baseFolder, string path)
        {
            string root = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The separator appended to root keeps a sibling with a longer name from matching.
            // With root C:\Temp, C:\TempOld\a does not start with C:\Temp\ and is rejected, while
            // C:\Temp\a is accepted. C:\Temp\..\x resolves to C:\x and is also rejected.
            return full.Equals(root, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Recursively copies every file and subfolder of source into target, overwriting existing
        /// files. It stops at the first failure, showing the failed item in a message box and
        /// returning UpdateFileFail.
        /// </summary>
        private WorkerStatus CopyAll(DirectoryInfo source, DirectoryInfo target, ref string errmsg)
        {
            // Copying a folder onto itself, compared case-insensitively, does nothing and reports
            // success.
            if(source.FullName.ToLower() == target.FullName.ToLower())
            {
                return WorkerStatus.NoError;
            }

            // The target is created before its files are copied, because CopyTo needs the
            // destination folder to exist.
            if (Directory.Exists(target.FullName) == false)
            {
                try
                {
                    Directory.CreateDirectory(target.FullName);
                }
                catch (Exception e)
                {
                    this.Invoke((MethodInvoker)(() => this.StatusLabel.Text = e.Message));
                    MessageBox.Show(target.FullName, "Fail create directory", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return WorkerStatus.UpdateFileFail;
                }
            }

            // COPIAR FICHEROS
            foreach (FileInfo fi in source.GetFiles())
            {
                try
                {
                    // target.ToString() gives the path target was created with. The true flag
                    // overwrites files already present.
                    fi.CopyTo(Path.Combine(target.ToString(), fi.Name), true);
                }
                catch (Exception e)
                {
                    this.Invoke((MethodInvoker)(() => this.StatusLabel.Text = e.Message));
                    MessageBox.Show(fi.Name, "Fail", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return WorkerStatus.UpdateFileFail;
                }
            }

            // COPIAR DIRECTORIOS
            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
            {
                // CreateSubdirectory returns the folder even if it already exists, so repeated
                // updates merge into existing trees.
                DirectoryInfo nextTargetSubDir =
                    target.CreateSubdirectory(diSourceSubDir.Name);

                // The first failing subfolder's status is returned at once. Files and folders
                // already copied stay in place.
                WorkerStatus st = CopyAll(diSourceSubDir, nextTargetSubDir, ref errmsg);
                if (st != WorkerStatus.NoError)
                {
                    return st;
                }
            }

            return WorkerStatus.NoError;
        }
    }
}
