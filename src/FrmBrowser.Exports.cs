/*
 * Handles exports and page messaging for the browser form. The do…Export methods pick a folder
 * under the user's Downloads (or a given path), create it when missing, and store it in
 * moSaveLocations. They then point the WebView download or direct mode at it and set
 * currActiveExportType. GetCurrExportPath later reads that shared type to find where incoming
 * files go, so a folder method must run before its files arrive. doCNCExportPerPiece and
 * doBrowserFileExport write files from the page either silently or through save dialogs; CNC
 * pieces also get their G-code paths rewritten and the configured post-processor started. The rest
 * posts messages to the page, builds the title, and runs a close sequence and synchronous script
 * calls that pump UI messages while they wait.
 */
using Newtonsoft.Json;
using ElraRex.classes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ElraRex
{
    public partial class FrmBrowser : Form
    {
        /// <summary>
        /// Rewrites the field postProcessArgument in place and copies it to the ref parameter; the
        /// ref value passed in is never read. The file name is swapped first and origFileName is
        /// updated, so the next call replaces from the latest name. For example, old job1.nc and
        /// new job2.nc turn "…\job1.nc" into "…\job2.nc". Doubled backslashes are then collapsed
        /// before the folder is swapped, so the folder text must match the single-backslash form.
        /// </summary>
        private void FixPostProcessArgumentOnSaveAs(string exportPath, string newPath, string oldFileName, string newFileName, ref string changedPathPostProcessArgument) {
            // An empty old name counts as unchanged, so no Replace runs with an empty search
            // string.
            if (oldFileName == "") oldFileName = newFileName;
            if (oldFileName != newFileName) {
                postProcessArgument = postProcessArgument.Replace(oldFileName, newFileName);
                origFileName = newFileName;
            }
            postProcessArgument = postProcessArgument.Replace(@"\\", @"\");
            if (exportPath != newPath) {
                postProcessArgument = postProcessArgument.Replace(exportPath, newPath);
            }
            changedPathPostProcessArgument = postProcessArgument;
        }

        /// <summary>
        /// Returns its argument unchanged.
        /// </summary>
        private static object GetMyObject(object myObject)
        {
            return myObject;
        }



        private void PostMessageAsString(string webMessageAsString) {
            // The page always receives the fixed text sb-isUsingBrowser here.
            webView.CoreWebView2.PostWebMessageAsString("sb-isUsingBrowser");
        }

        private void PostCNCSaveAsFileName(string FileName) {
            // Posted for the first piece of a CNC export so the page learns the name the file was
            // saved under.
            webView.CoreWebView2.PostWebMessageAsString("sb-CncSaveAsFileName:" + FileName);
        }

        private void OpenSettings() {
            // Reuses the menu handler, which ignores its sender and event arguments.
            ApplicationSettingsMenuItem_Click(null, null);
        }

        /// <summary>
        /// Serializes the view model to JSON text first and places that text in the viewModel
        /// field, so the page receives viewModel as a string it must parse a second time.
        /// </summary>
        public void PostRelatedFileJsonSave(RelatedFileViewModel viewModel) {
            string json = JsonConvert.SerializeObject(viewModel, Newtonsoft.Json.Formatting.Indented);
            var outer = new RelatedFileDto
            {
                source = "relatedFileSave",
                viewModel = json
            };
            string jsonString = JsonConvert.SerializeObject(outer, Newtonsoft.Json.Formatting.Indented);
            webView.CoreWebView2.PostWebMessageAsJson(jsonString);
        }


        /// <summary>
        /// async void: callers cannot await it, and it returns to them at the first await.
        /// </summary>
        private async void PostCredentials() {
            // Give the page time to register its message listener before posting.
            await Task.Delay(TimeSpan.FromSeconds(1.5));
            var outer = new credentials {
                source = "sbcredentials",
                username = clsSettings.UserName,
                password = clsSettings.PasswordEncrypt
            };
            var jsonString = JsonConvert.SerializeObject(outer);
            // Checked after the delay, because the browser may not be initialised or may be gone
            // by then.
            if (webView.CoreWebView2 == null) {
                Log("credentials not posted - no CoreWebView2");
                return;
            }
            webView.CoreWebView2.PostWebMessageAsJson(jsonString);
            Log("credentials posted");
        }

        private string BaseTitle() {
            // When bIsGenStairs is set, the title never shows a host.
            if (clsSettings.bIsGenStairs) return " CalvaRix v" + AppVersion;
            // A web address whose host is h gives " CalvaRix v<AppVersion> - h". An empty or
            // relative sWebAddress makes the Uri constructor throw and falls back to the
            // version-only title.
            try { return " CalvaRix v" + AppVersion + " - " + new Uri(clsSettings.sWebAddress).Host; }
            catch { return " CalvaRix v" + AppVersion; }
        }

        private void doUpdateTitleBar(string value) {
            // Whitespace-only text gives the bare base title; other text is trimmed and joined
            // with two spaces.
            Text = BaseTitle() + (string.IsNullOrWhiteSpace(value) ? "" : "  " + value.Trim());
        }

        /// <summary>
        /// Rewrites the G-code file at path after it has been saved under a new name. Every
        /// occurrence of the old base name becomes the new base name, and cncPath followed by the
        /// new name becomes the new folder. newPath is set to the saved file's folder plus a
        /// backslash, and is only assigned when the file has at least one line.
        /// </summary>
        private void FixGCodeFilePathOnSaveAs(string path, string oldFilePath, ref string newPath) {
            string newFileName, currFileName;
            newFileName = Path.GetFileNameWithoutExtension(path);
            currFileName = Path.GetFileNameWithoutExtension(oldFilePath);
            // All lines are collected in memory and written to a temporary file first, so the
            // original is deleted only once the full replacement exists.
            var tempFile = Path.GetTempFileName();
            List<string> lines = new List<string>();
            foreach (var line in File.ReadLines(path)) {
                string newGcodeline = line;
                // Example: old "…\dl\job.nc" and new "…\out\job2.nc" turn any "job" in a line into
                // "job2".
                if (line.Contains(currFileName)) newGcodeline = line.Replace(currFileName, newFileName);
                newPath = Path.GetDirectoryName(path) + @"\";
                // Continuing the example, with cncPath "X:\cnc\", the text "X:\cnc\job2" becomes
                // "…\out\job2". The cncPath check keeps an empty prefix from matching every line.
                if (newGcodeline.Contains(cncPath + newFileName) && cncPath != "") newGcodeline = newGcodeline.Replace(cncPath + newFileName, newPath + newFileName);
                lines.Add(newGcodeline);
            }
            File.WriteAllLines(tempFile, lines);
            File.Delete(path);
            File.Move(tempFile, path);
            GiveFilePermission(path);
        }


        private void SetPrintBedSaveAs() {
            printBedSaveAs = true;
        }


        private void AttachRelatedFileFolderMap() {
            // FolderBrowserDialog needs a single-threaded apartment, so it runs on its own STA
            // thread; this method returns as soon as that thread starts.
            var staThread = new System.Threading.Thread(() => {
                try {
                    using (var folderBrowserDialog = new FolderBrowserDialog()) {
                        if (folderBrowserDialog.ShowDialog() == DialogResult.OK) {
                            string folderPath = folderBrowserDialog.SelectedPath;
                            // The chosen folder is handed back to the form thread through Invoke,
                            // because PostMessage touches the WebView.
                            this.Invoke(new Action(() => {
                                this.PostMessage("AttachedRelatedFile", folderPath);
                            }));
                        }
                    }
                }
                catch (Exception ex) {
                    // Shown from the dialog thread, with no owner window.
                    MessageBox.Show("Error: " + ex.Message);
                }
            });

            staThread.SetApartmentState(System.Threading.ApartmentState.STA);
            staThread.Start();
        }


        /// <summary>
        /// Prepares a batch of CNC pieces and hands it to doCNCExportPerPieceFinalize without
        /// waiting for it. A null list is logged, then fails at the sort.
        /// </summary>
        private void doCNCExportPerPiece(List<FilesModel> DLFiles, bool oneSavePrompt) {
            Log("doCNCExportPerPiece IN files=" + (DLFiles == null ? "null" : DLFiles.Count.ToString())
                + " oneSavePrompt=" + oneSavePrompt + " currActiveExportType=" + currActiveExportType.ToString());
            isDownloadOngoing = true;
            // Pieces are processed in ascending index order, and this sorted list is the one
            // passed on.
            DLFiles = DLFiles.OrderBy(x => x.index).ToList();
            var currentExportPath = GetCurrExportPath();
            for (int fileIndex = 0; fileIndex <= DLFiles.Count - 1; fileIndex++) {
                var pieceFileName = DLFiles[fileIndex].fileName;
                var exPath = currentExportPath ?? webView.CoreWebView2.Profile.DefaultDownloadFolderPath;
                // Each name is queued for the post-processing in the finalize step. In save-as
                // mode the list is recreated straight after, so it ends the loop empty.
                newelExportFileNameList.Add(pieceFileName);
                if (clsSettings.bUseSaveAs) {
                    newelExportFileNameList = new List<string>();
                    var tempPath = fileHelper.GetTempFolder();
                    // In save-as mode the later pieces fall back to the temp folder, because
                    // currentExportPath now holds it for the next iteration's exPath.
                    currentExportPath = tempPath;
                }
                else {
                    // In silent mode the WebView download folder is set to the resolved export
                    // folder for each piece.
                    SetDefaultDownloadFolder(exPath, "doCNCExportPerPiece");
                }
            }
            // hasLaserExport is posted once from Finalize after the batch, not per piece.
            doCNCExportPerPieceFinalize(DLFiles, oneSavePrompt);
        }

        /// <summary>
        /// Saves each piece, prompting or silently, and runs the post-processor. Because it is
        /// async void, each await returns control to the form's message loop, and the caller has
        /// already returned. The user's bUseSaveAs is kept in TempUseSaveAs, switched off for later
        /// pieces under oneSavePrompt, and restored at the end.
        /// </summary>
        private async void doCNCExportPerPieceFinalize(List<FilesModel> DLFiles, bool oneSavePrompt) {
            bool TempUseSaveAs = clsSettings.bUseSaveAs;
            var currentExportPath = GetCurrExportPath();
            // With no stored folder for the active type, the WebView default download folder is
            // used.
            var exportPath = currentExportPath == null ? webView.CoreWebView2.Profile.DefaultDownloadFolderPath : currentExportPath;
            // CNC: remember the chosen folder per job and offer it as the start folder.
            bool cncSticky = currActiveExportType == ExportType.cncExport;
            // Post hasLaserExport once after all pieces.
            bool postLaserAfterBatch = currActiveExportType == ExportType.cncExport && !isLaser;
            string jobMainPath = exportPath;
            // The remembered CNC folder belongs to one job folder. When exportPath changes, the
            // old choice is dropped so it is not offered for a different job.
            if (cncSticky && !PathsEqual(_stickyCncJobKey, jobMainPath)) {
                _stickyCncFolder = "";
                _stickyCncJobKey = jobMainPath;
            }
            Log("PerPieceFinalize START files=" + (DLFiles == null ? "null" : DLFiles.Count.ToString())
                + " oneSavePrompt=" + oneSavePrompt + " TempUseSaveAs=" + TempUseSaveAs
                + " currActiveExportType=" + currActiveExportType.ToString()
                + " exportPath=[" + exportPath + "] sticky=[" + _stickyCncFolder + "]");
            string saveAsBaseName = "";

            for (int fileIndex = 0; fileIndex <= DLFiles.Count - 1; fileIndex++) {
                // With oneSavePrompt only piece 0 shows a dialog; later pieces are saved silently
                // beside it.
                if (fileIndex > 0 && oneSavePrompt) {
                    clsSettings.bUseSaveAs = false;
                }

                // Runs only when save-as was off from the start and is still off: queued
                // post-processor arguments are used here, not per dialog.
                if (!clsSettings.bUseSaveAs && !TempUseSaveAs) {
                    var baseName = Path.GetFileNameWithoutExtension(DLFiles[fileIndex].fileName);
                    bool nameQueued = false;
                    // Substring match: the piece counts as queued if any queued name contains its
                    // base name.
                    foreach (var queuedName in newelExportFileNameList) {
                        nameQueued |= queuedName.Contains(baseName);
                    }
                    if (nameQueued) {
                        foreach (var item in newelExportFileNameList) {
                            // Arguments are consumed first-in first-out, one per queued name, 0.8
                            // s apart. In each argument the field fileName (the last saved path)
                            // is replaced by the queued name.
                            await Task.Delay(TimeSpan.FromSeconds(0.8));
                            try {
                                if (postProcessArgumentList.Count != 0) {
                                    var changedPath = postProcessArgumentList[0].Replace(fileName, item);
                                    postProcessArgumentList.RemoveAt(0);
                                    if (PostProcessorAllowed(postProcessCLPath)) {
                                        Log("post-processor start (newel piece): " + NormalizeExePath(postProcessCLPath));
                                        Process.Start(NormalizeExePath(postProcessCLPath), changedPath);
                                    }
                                }

                            }
                            catch (Exception ex) {
                                // A failing start is only logged, so the remaining queued names
                                // are still processed.
                                Log("post-processor (newel piece) failed: " + ex.Message);
                            }

                        }
                        // Both lists are cleared after one pass, so later pieces in the batch find
                        // nothing queued.
                        newelExportFileNameList = new List<string>();
                        postProcessArgumentList = new List<string>();

                    }
                }

                SaveFileDialog sf = new SaveFileDialog();
                // pieceDownloadPath is the downloads folder joined by plain concatenation with the
                // piece's file name; it is deleted on cancel and used as the old path for the
                // G-code rewrite.
                var downloadsFolder = moFileHelper.CheckPathDownload(String.Empty);
                string currFileName = Path.GetFileName(DLFiles[fileIndex].fileName);
                var pieceDownloadPath = downloadsFolder + currFileName;
                var currExtension = Path.GetExtension(pieceDownloadPath);
                try {
                    // The remembered CNC folder is offered only for piece 0 and only if it still
                    // exists; otherwise the dialog starts in exportPath.
                    string saveDlgFolder = cncSticky && fileIndex == 0
                        && !string.IsNullOrEmpty(_stickyCncFolder) && System.IO.Directory.Exists(_stickyCncFolder)
                        ? _stickyCncFolder : exportPath;
                    string saveDlgDir = string.IsNullOrEmpty(saveDlgFolder) || saveDlgFolder.EndsWith(@"\")
                        ? saveDlgFolder : saveDlgFolder + @"\";
                    Log("PerPieceFinalize LOOP i=" + fileIndex + " bUseSaveAs=" + clsSettings.bUseSaveAs
                        + " currActiveExportType=" + currActiveExportType.ToString()
                        + " initialDir=[" + saveDlgDir + "] exportPath=[" + exportPath + "] sticky=[" + _stickyCncFolder + "] file=[" + currFileName + "]");
                    SetSafeInitialDirectory(sf, saveDlgDir);
                    sf.FileName = currFileName;
                    // Example: extension ".nc" gives the filter "nc File (*.nc)|*.nc".
                    sf.Filter = currExtension.Replace(".", "") + " File (*" + currExtension + ")|" + "*" + currExtension;
                    sf.DefaultExt = currExtension;
                    string changedPath = "";
                    if (clsSettings.bUseSaveAs) {
                        if (sf.ShowDialog(this) == DialogResult.OK) {
                            fileName = sf.FileName;
                            // Kept so later pieces flagged useBaseName are named after the user's
                            // choice.
                            saveAsBaseName = Path.GetFileNameWithoutExtension(sf.FileName);
                            string chosenDir = Path.GetDirectoryName(sf.FileName);
                            if (cncSticky && !string.IsNullOrEmpty(chosenDir)) {
                                _stickyCncFolder = chosenDir;
                                _stickyCncJobKey = jobMainPath;
                            }
                            Log("PerPieceFinalize i=" + fileIndex + " chosen=[" + fileName + "] -> sticky=[" + _stickyCncFolder + "]");
                            var changedFileName = Path.GetFileName(fileName);
                            if (fileIndex == 0 && currActiveExportType == ExportType.cncExport) {
                                PostCNCSaveAsFileName(changedFileName);
                            }
                            // From here on exportPath is the chosen folder with a trailing
                            // backslash, which the silent saves of later pieces use.
                            exportPath = Path.GetDirectoryName(sf.FileName) + @"\";
                            if (pieceDownloadPath != null) {
                                // The piece content arrives as text and is written as UTF-8 bytes.
                                byte[] dataAsBytes = System.Text.Encoding.UTF8.GetBytes(DLFiles[fileIndex].file);
                                File.WriteAllBytes(fileName, dataAsBytes);
                                if (currActiveExportType == ExportType.cncExport) {
                                    FixGCodeFilePathOnSaveAs(fileName, pieceDownloadPath, ref changedPath);
                                    // Takes the first double-quoted text in postProcessArgument as
                                    // a file path and keeps its folder. Example:
                                    // "\"D:\old\part.nc\" /run" yields D:\old, which
                                    // FixPostProcessArgumentOnSaveAs then replaces with the folder
                                    // from the G-code rewrite.
                                    var changedPathPostProcessArgument = Path.GetDirectoryName(System.Text.RegularExpressions.Regex.Match(postProcessArgument, "\"([^\"]+)\"").Groups[1].Value);
                                    // The first argument is passed by value before the ref one is
                                    // overwritten, so the extracted folder is what gets searched
                                    // for.
                                    FixPostProcessArgumentOnSaveAs(changedPathPostProcessArgument, changedPath, origFileName, changedFileName, ref changedPathPostProcessArgument);
                                    if (!String.IsNullOrEmpty(postProcessCLPath) && !String.IsNullOrEmpty(postProcessArgument)) {
                                        TryStartPostProcess(postProcessCLPath, changedPathPostProcessArgument);
                                        changedPath = "";
                                    }
                                    // Makes sure the folder posted to the page ends with a
                                    // backslash.
                                    exportPath = exportPath.Substring(exportPath.Length - 1) == @"\" ? exportPath : exportPath + @"\";
                                    PostMessage("cncExport", exportPath);
                                }

                            }
                        }
                        else {
                            // After a cancelled dialog the piece is removed from the downloads
                            // folder, following a 1.5 s wait.
                            await Task.Delay(TimeSpan.FromSeconds(1.5));
                            File.Delete(pieceDownloadPath);
                            if (oneSavePrompt && fileIndex == 0) {
                                Log("PerPieceFinalize CANCELLED at piece 0 (oneSavePrompt) — batch aborted, nothing written");
                                // bUseSaveAs has only been changed for pieces after 0, so leaving
                                // here keeps the user's setting; hasLaserExport is not posted
                                // either.
                                return;
                            }
                        }
                    }
                    // Reads as (oneSavePrompt && fileIndex > 0) || !TempUseSaveAs: later pieces
                    // under one prompt, or every piece when save-as was off from the start.
                    if (oneSavePrompt && fileIndex > 0 || !TempUseSaveAs) {
                        fileName = Path.Combine(exportPath, currFileName);
                        if (DLFiles[fileIndex].useBaseName && !string.IsNullOrEmpty(saveAsBaseName)) {
                            // Example: the user chose Stair12.nc, so a useBaseName piece label.pdf
                            // is saved as Stair12.pdf in the same folder.
                            fileName = exportPath + saveAsBaseName + currExtension;
                        }
                        var changedFileName = Path.GetFileName(fileName);
                        if (fileIndex == 0 && currActiveExportType == ExportType.cncExport) {
                            PostCNCSaveAsFileName(changedFileName);
                        }
                        if (pieceDownloadPath != null) {
                            byte[] dataAsBytes = System.Text.Encoding.UTF8.GetBytes(DLFiles[fileIndex].file);
                            File.WriteAllBytes(fileName, dataAsBytes);
                            await Task.Delay(TimeSpan.FromSeconds(1.5));
                            // One confirmation box per silently saved piece.
                            MessageBox.Show(this, changedFileName + " saved in " + exportPath);
                            // Pieces named after the save-as base name skip the G-code rewrite and
                            // post-processing.
                            if (currActiveExportType == ExportType.cncExport && !DLFiles[fileIndex].useBaseName) {
                                FixGCodeFilePathOnSaveAs(fileName, pieceDownloadPath, ref changedPath);
                                var changedPathPostProcessArgument = postProcessArgument;
                                FixPostProcessArgumentOnSaveAs(exportPath, changedPath, origFileName, changedFileName, ref changedPathPostProcessArgument);
                                if (!String.IsNullOrEmpty(postProcessCLPath) && !String.IsNullOrEmpty(postProcessArgument)) {
                                    TryStartPostProcess(postProcessCLPath, changedPathPostProcessArgument);
                                    changedPath = "";
                                }
                                var exportPathtemp = String.IsNullOrEmpty(exportPath) || exportPath.EndsWith(@"\") ? exportPath : exportPath + @"\";
                                PostMessage("cncExport", exportPathtemp);
                            }

                        }

                    }
                    // Reset after each piece; doCNCExportPerPiece set it at the start of the
                    // batch.
                    isDownloadOngoing = false;
                }
                catch (Exception cve) {
                    Log("PerPieceFinalize EXCEPTION i=" + fileIndex + " exportPath=[" + exportPath + "] currActiveExportType=" + currActiveExportType.ToString() + " ex=" + cve);
                    MessageBox.Show(this, cve.Message);
                }
                finally {
                    // The dialog is disposed even when it was never shown or the piece failed.
                    sf.Dispose();
                }
            }
            clsSettings.bUseSaveAs = TempUseSaveAs;
            // Single end-of-batch post.
            if (postLaserAfterBatch) {
                Log("PerPieceFinalize POST hasLaserExport (once, after batch)");
                // Sent once per completed batch, and only for CNC exports when isLaser is false.
                webView.CoreWebView2.PostWebMessageAsString("hasLaserExport");
            }
        }

        /// <summary>
        /// Resolves the CNC export folder. A relative path is placed under USERPROFILE\Downloads
        /// with relativePath before it, so relativePath "Jobs\" and path "CNC" give
        /// …\Downloads\Jobs\CNC. The result is stored, created if needed and made the WebView
        /// download folder.
        /// </summary>
        private void doCNCExport(string relativePath, string path) {
            // cncPath keeps the first raw path the page sent; FixGCodeFilePathOnSaveAs later
            // searches G-code for it.
            if (cncPath == null || cncPath == "") cncPath = path;
            if (!Path.IsPathRooted(path)) {
                path = relativePath + path;
                path = System.Environment.GetEnvironmentVariable("USERPROFILE") + @"\Downloads" + @"\" + path;
            }
            // Collapses doubled backslashes; a lone "\" left after that counts as no folder and
            // maps to Downloads\relativePath.
            path = path.Replace("\\\\", "\\");
            if (path == "\\") {
                path = System.Environment.GetEnvironmentVariable("USERPROFILE") + @"\Downloads" + @"\" + relativePath;
            }
            if (!Directory.Exists(path)) {
                try {
                    Directory.CreateDirectory(path);
                }
                catch (Exception) {
                    // If the folder cannot be created, the fallback is only assigned here;
                    // checkIfFolderExists below creates it.
                    path = System.Environment.GetEnvironmentVariable("USERPROFILE") + @"\Downloads" + @"\" + relativePath;
                }

            }
            moSaveLocations.cncExport = path;
            checkIfFolderExists(path);
            SetDefaultDownloadFolder(path, "doCNCExport");
            currActiveExportType = ExportType.cncExport;
        }

        /// <summary>
        /// Sends a JSON-shaped string built by hand, not a JSON object, so the page must parse it.
        /// index and fileFolderIndex travel as quoted strings.
        /// </summary>
        public void PostMessage(string sType, string webMessageAsString, int attachIndex = 0, int fileFolderIndex = 0) {
            var messageAsString = "{\"type\":\"" + sType + "\", \"message\":\"" + webMessageAsString + "\", \"index\":\"" + attachIndex + "\", \"fileFolderIndex\":\"" + fileFolderIndex + "\"}";
            // Every backslash in the finished text is doubled, so a path such as C:\a reaches the
            // page as C:\\a and parses back to C:\a.
            messageAsString = messageAsString.Replace(@"\", @"\\");
            webView.CoreWebView2.PostWebMessageAsString(messageAsString);
        }

        private void doLaserExport(string relativePath, string path) {
            // A missing path ("" or "\") with no existing CNC folder maps to
            // Downloads\relativePath; in every other case laser files go to the stored CNC folder,
            // not to the path argument.
            if ((path == "\\" || path == "") && !Directory.Exists(moSaveLocations.cncExport)) {
                path = System.Environment.GetEnvironmentVariable("USERPROFILE") + @"\Downloads" + @"\" + relativePath;
            }
            else {
                path = moSaveLocations.cncExport;
            }
            if (!Directory.Exists(path)) {
                try {
                    Directory.CreateDirectory(path);
                }
                catch (Exception ex) {
                    MessageBox.Show("Error Creating DownloadDirectory: " + path + Environment.NewLine + "Error Information: " + ex.Message);
                    path = System.Environment.GetEnvironmentVariable("USERPROFILE") + @"\Downloads" + @"\" + relativePath;
                }

            }
            moSaveLocations.laser = path;
            checkIfFolderExists(path);
            SetDefaultDownloadFolder(path, "doLaserExport");
            currActiveExportType = ExportType.laserExport;
        }

        private void doExportPathInformation(string cncExportPath) {
            // Only records the CNC folder; it does not create it or change the download folder.
            moSaveLocations.cncExport = cncExportPath;
        }

        private void doDefaultExport(string path) {
            // The argument is always taken as relative to USERPROFILE\Downloads.
            path = System.Environment.GetEnvironmentVariable("USERPROFILE") + @"\Downloads" + @"\" + path;
            if (!Directory.Exists(path)) {
                try {
                    Directory.CreateDirectory(path);
                }
                catch (Exception ex) {
                    MessageBox.Show("Error Creating DownloadDirectory: " + path + Environment.NewLine + "Error Information: " + ex.Message);
                    // Falls back to the Downloads folder itself, which usually exists already.
                    path = System.Environment.GetEnvironmentVariable("USERPROFILE") + @"\Downloads" + @"\";
                }

            }
            moSaveLocations.defaults = path;
            checkIfFolderExists(path);
            // Uses SetDirectModeSafe rather than SetDefaultDownloadFolder, as the job, custom
            // sheet and spreadsheet exports do.
            SetDirectModeSafe(path, "doDefaultExport");
            currActiveExportType = ExportType.sbDefaults;
        }

        /// <summary>
        /// Acts only on a missing folder: creates it and adds a ReadAndExecute rule for the World
        /// SID, inherited by files and subfolders. Folders that already exist, including ones a
        /// caller has just created, are left as they are.
        /// </summary>
        private void checkIfFolderExists(string path) {
            if (!Directory.Exists(path)) {
                try {
                    Directory.CreateDirectory(path);

                    DirectorySecurity ds = Directory.GetAccessControl(path);
                    // Other accounts may read the exports (the SID names "Everyone" in every
                    // Windows language), but not change them.
                    ds.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                        FileSystemRights.ReadAndExecute,
                        InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow));
                    // If creation succeeds but this call throws, the folder stays without the
                    // extra rule and the error is reported by the general handler.
                    Directory.SetAccessControl(path, ds);
                }
                catch (PlatformNotSupportedException ex) {
                    // No Windows access lists here (Mono on Linux): the folder stays as created.
                    Log("checkIfFolderExists " + path + ": " + ex.Message);
                }
                catch (Exception ex) {
                    // Other failures are shown to the user; the method does not rethrow, so
                    // callers go on with the path regardless.
                    MessageBox.Show("Error Creating DownloadDirectory: " + path + Environment.NewLine + "Error Information: " + ex.Message);
                }
            }

        }

        private void doJobExport(string path) {
            path = System.Environment.GetEnvironmentVariable("USERPROFILE") + @"\Downloads" + @"\" + path;
            if (!Directory.Exists(path)) {
                try {
                    Directory.CreateDirectory(path);
                }
                catch (Exception ex) {
                    MessageBox.Show("Error Creating Download Directory: " + path + Environment.NewLine + "Error Information: " + ex.Message);
                    path = System.Environment.GetEnvironmentVariable("USERPROFILE") + @"\Downloads" + @"\";
                }

            }
            moSaveLocations.jobs = path;
            checkIfFolderExists(path);
            SetDirectModeSafe(path, "doJobExport");
            currActiveExportType = ExportType.jobs;
        }

        /// <summary>
        /// Unlike the other folder methods, this one does not create the folder first, so
        /// checkIfFolderExists creates it and applies the read rule.
        /// </summary>
        private void doCustomSheetExport(string path) {
            path = System.Environment.GetEnvironmentVariable("USERPROFILE") + @"\Downloads" + @"\" + path;
            moSaveLocations.customSheets = path;
            checkIfFolderExists(path);
            SetDirectModeSafe(path, "doCustomSheetExport");
            currActiveExportType = ExportType.customSheet;
        }

        private void doSpreadSheetExport(string path) {
            path = System.Environment.GetEnvironmentVariable("USERPROFILE") + @"\Downloads" + @"\" + path;
            if (!Directory.Exists(path)) {
                try {
                    Directory.CreateDirectory(path);
                }
                catch (Exception ex) {
                    MessageBox.Show("Error Creating Download Directory: " + path + Environment.NewLine + "Error Information: " + ex.Message);
                    path = System.Environment.GetEnvironmentVariable("USERPROFILE") + @"\Downloads" + @"\";
                }

            }
            moSaveLocations.spreadsheets = path;
            checkIfFolderExists(path);
            SetDirectModeSafe(path, "doSpreadSheetExport");
            currActiveExportType = ExportType.spreadsheets;
        }

        /// <summary>
        /// Saves one file the page sent as base64, into the folder of the active export type. Bad
        /// base64 throws FormatException, which the catch reports. An empty string passes the null
        /// check and yields a zero-byte file.
        /// </summary>
        private void doBrowserFileExport(string fileName, string base64Content) {
            try {
                if (string.IsNullOrEmpty(fileName) || base64Content == null) {
                    Log("doBrowserFileExport SKIP - missing fileName/content");
                    return;
                }
                byte[] fileBytes = Convert.FromBase64String(base64Content);
                string currentExportPath = GetCurrExportPath();
                // Never returns an empty folder for non-CNC types: a fixed Downloads subfolder is
                // created instead.
                string exportPath = ResolveExportPathWithFallback(currentExportPath, "doBrowserFileExport");
                string currExtension = Path.GetExtension(fileName);
                Log("doBrowserFileExport file=[" + fileName + "] type=" + currActiveExportType.ToString()
                    + " bytes=" + fileBytes.Length + " exportPath=[" + exportPath + "] bUseSaveAs=" + clsSettings.bUseSaveAs);

                if (clsSettings.bUseSaveAs) {
                    using (SaveFileDialog sfd = new SaveFileDialog()) {
                        sfd.FileName = fileName;
                        sfd.DefaultExt = currExtension;
                        sfd.Filter = currExtension.Replace(".", "") + " File (*" + currExtension + ")|" + "*" + currExtension;
                        string idir = string.IsNullOrEmpty(exportPath) || exportPath.EndsWith(@"\") ? exportPath : exportPath + @"\";
                        SetSafeInitialDirectory(sfd, idir);
                        // A cancelled dialog writes nothing and shows no message.
                        if (sfd.ShowDialog(this) == DialogResult.OK) {
                            File.WriteAllBytes(sfd.FileName, fileBytes);
                            GiveFilePermission(sfd.FileName);
                            Log("doBrowserFileExport SAVED -> [" + sfd.FileName + "]");
                        }
                    }
                }
                else {
                    // Path.Combine returns a rooted fileName unchanged, so the containment check
                    // below also rejects absolute names.
                    string fullPath = Path.Combine(exportPath ?? "", fileName);
                    // Names such as "..\x.txt" that resolve outside the export folder are skipped;
                    // "sub\x.txt" is allowed and its subfolder is created on the next line.
                    if (!IsInsideFolder(exportPath, fullPath)) {
                        Log("doBrowserFileExport SKIP - file name outside export folder [" + fileName + "]");
                        return;
                    }
                    checkIfFolderExists(Path.GetDirectoryName(fullPath));
                    File.WriteAllBytes(fullPath, fileBytes);
                    GiveFilePermission(fullPath);
                    Log("doBrowserFileExport SAVED (silent) -> [" + fullPath + "]");
                    NotifyExportSaved(fullPath);
                }
            }
            catch (Exception ex) {
                Log("doBrowserFileExport EXCEPTION: " + ex);
                MessageBox.Show(this, "Export failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Compares fully resolved paths without regard to case; an empty base means the current
        /// directory. The trailing separator keeps a sibling such as "D:\outside\f.txt" from
        /// matching root "D:\out\".
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string fullPath) {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) root += Path.DirectorySeparatorChar;
            return Path.GetFullPath(fullPath).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private void NotifyExportSaved(string fullPath) {
            try {
                // Stored in _lastExportPath for the balloon's click handling; the balloon is
                // requested for 5000 ms.
                _lastExportPath = fullPath;
                EnsureToastIcon();
                _exportToast.Visible = true;
                _exportToast.ShowBalloonTip(5000, "Export complete", "Saved to " + fullPath + Environment.NewLine + "Click to open the folder.", ToolTipIcon.Info);
            }
            catch (Exception ex) {
                // Only logged, because the file has already been written.
                Log("NotifyExportSaved failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Maps the active export type to its stored folder; any type not listed uses
        /// moSaveLocations.primary. The result is null or empty when that folder was never set.
        /// </summary>
        private string GetCurrExportPath() {
            switch (currActiveExportType) {
                case ExportType.customSheet:
                    return moSaveLocations.customSheets;
                case ExportType.cncExport:
                    return moSaveLocations.cncExport;
                case ExportType.sbDefaults:
                    return moSaveLocations.defaults;
                case ExportType.jobs:
                    return moSaveLocations.jobs;
                case ExportType.spreadsheets:
                    return moSaveLocations.spreadsheets;
                case ExportType.laserExport:
                    return moSaveLocations.laser;
                default:
                    return moSaveLocations.primary;
            }
        }

        private string ResolveExportPathWithFallback(string currentExportPath, string site) {
            if (!string.IsNullOrEmpty(currentExportPath)) {
                return currentExportPath;
            }
            // CNC and laser fall back to the WebView default download folder, without creating
            // anything.
            if (currActiveExportType == ExportType.cncExport || currActiveExportType == ExportType.laserExport) {
                // Same fallback as doCNCExportPerPiece.
                return webView.CoreWebView2.Profile.DefaultDownloadFolderPath;
            }
            // Last-ditch defensive fallback for non-CNC exports so we never silently drop a file.
            string fallback = System.Environment.GetEnvironmentVariable("USERPROFILE") + @"\Downloads" + @"\StairBiz\";
            // Created with the read rule if missing and logged with the caller's site name, so the
            // file is not dropped.
            checkIfFolderExists(fallback);
            Log("ResolveExportPath FALLBACK site=[" + site + "] type=" + currActiveExportType.ToString() + " -> [" + fallback + "]");
            return fallback;
        }

        private void webView_Click(object sender, EventArgs e) {

        }

        private void webView_DragDrop(object sender, DragEventArgs e) {

        }

        private void webView_KeyDown(object sender, KeyEventArgs e) {

        }

        private void webView_MouseDown(object sender, MouseEventArgs e) {

        }

        private void ApplicationSettingsMenuItem_Click(object sender, EventArgs e) {
            // Modal over this form; the settings window is disposed when it closes.
            using (var settings = new frmSettings(this)) {
                settings.ShowDialog(this);
            }
        }

        // Hold the window open (at most 3s, at least 2s) until the web UI reports its browser log upload is done.
        private void WaitForSignOutAndLogUpload() {
            // Messages are pumped with DoEvents so the page's reply that sets _browserLogAcked can
            // arrive while this loop runs on the UI thread. An early acknowledgement still waits
            // out CloseWaitMinMs; without one the loop runs until CloseWaitMaxMs.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < CloseWaitMaxMs) {
                if (_browserLogAcked && sw.ElapsedMilliseconds >= CloseWaitMinMs) break;
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(50);
            }
            Log("close: waited " + sw.ElapsedMilliseconds + " ms, browserlogdone=" + _browserLogAcked);
        }

        /// <summary>
        /// Decides whether the window may close: a pass-through when byPassCloseAlert is set or a
        /// deferral exists, otherwise a yes/no prompt unless forceClose is set. On yes it
        /// re-enables Wi-Fi, uploads the browser log and signs out before letting the close go
        /// ahead.
        /// </summary>
        private async void FrmBrowser_FormClosing(object sender, FormClosingEventArgs e) {
            Log("FormClosing reason=" + e.CloseReason.ToString() + " bypass=" + byPassCloseAlert
                + " force=" + forceClose + " dirty=" + dirtyResult + " popup=" + (deferral != null));
            // DoEvents in the wait loop can deliver a second close request while the first is
            // still waiting; that request lands here and is cancelled.
            if (_closingInProgress) {
                e.Cancel = true; // second click during an in-flight log upload: ignore
                return;
            }
            if (byPassCloseAlert || deferral != null) {
                e.Cancel = false;
            }
            else {
                var str = "Are you sure you want to exit the application?";
                if (dirtyResult) {
                    str = "Looks like you have unsaved changes." + Environment.NewLine + "Are you sure you want to exit?";
                }
                // With forceClose set and no bypass, no prompt is shown and e.Cancel is left as
                // received.
                if (!forceClose) {
                    var dialogResult = MessageBox.Show(str, "CalvaRix Browser", MessageBoxButtons.YesNo);

                    if (dialogResult == DialogResult.Yes) {
                        _closingInProgress = true;
                        try {
                            moAdapters.EnableWifi();
                            // Without an initialised browser there is nothing to sign out, so the
                            // wait is skipped.
                            if (webView.CoreWebView2 != null) {
                                _browserLogAcked = false;
                                PostBrowserLog("closing");
                                try { webView.CoreWebView2.PostWebMessageAsString("sb-signOut"); }
                                catch (Exception pe) { Log("post sb-signOut failed: " + pe.Message); }
                                WaitForSignOutAndLogUpload();
                            } else {
                                Log("close: CoreWebView2 never initialised, closing immediately");
                            }
                        } finally {
                            // Reset even if posting or waiting throws, so a later close is not
                            // blocked forever.
                            _closingInProgress = false;
                        }
                        e.Cancel = false;
                    }
                    else if (dialogResult == DialogResult.No ) {
                        e.Cancel = true;
                    }
                }
            }
            // Disposing the notify icon removes it from the tray once the window really closes.
            if (!e.Cancel && _exportToast != null) {
                try { _exportToast.Visible = false; _exportToast.Dispose(); _exportToast = null; }
                catch (Exception te) { Log("export toast dispose: " + te.Message); }
            }
            if (!e.Cancel) {
                // Runs only for a close that is going ahead.
                clsUpdater.ApplyOnExit();
            }
        }

        private void ForceClose(object sender, EventArgs e) {
            // Stopped first so the timer does not call Close again; the bypass makes FormClosing
            // skip the prompt.
            closeTimer.Stop();
            byPassCloseAlert = true;
            this.Close();
        }      


        /// <summary>
        /// Refreshes the two flags FormClosing reads. Pages whose title lacks "CalvaRix" bypass the
        /// exit prompt. For the app's own pages, dirtyResult is read synchronously from
        /// localStorage.
        /// </summary>
        private void webView_Validating(object sender, CancelEventArgs e) {
            try {
                if (webView?.CoreWebView2 == null) return; // browser never initialised
                var documentTitle = webView.CoreWebView2.DocumentTitle;
                if (!string.IsNullOrEmpty(documentTitle)) {
                    byPassCloseAlert = !documentTitle.Contains("CalvaRix");
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    Log("validating: running page script");
                    var isDirty = Execute("localStorage.getItem('projectDirty')");
                    // ExecuteScriptAsync returns JSON text, so a stored "true" arrives as
                    // "\"true\"", and Contains matches it. A timeout gives null, which counts as
                    // clean.
                    dirtyResult = isDirty != null && isDirty.Contains("true");
                    Log("validating: done in " + sw.ElapsedMilliseconds + " ms, dirty=" + dirtyResult + " bypass=" + byPassCloseAlert);
                }
            }
            catch (Exception ex) {
                // Errors go to the console only, so validation never blocks leaving the control.
                Console.WriteLine("Validation error: " + ex.Message);
            }
        }

        public string Execute(string Script) {
            // Blocks the caller until the script result arrives or CustomWait times out, then
            // returns the JSON result text or null.
            return CustomWait(webView.CoreWebView2.ExecuteScriptAsync(Script));
        }

        // Waits at most ScriptWaitMs for the script result in a nested dispatcher frame; null when it doesn't come.
        private static string CustomWait(Task<string> task) {
            // A nested dispatcher frame keeps processing UI messages while waiting. A plain
            // blocking wait on the UI thread would stop the messages the WebView2 result arrives
            // through.
            var frame = new System.Windows.Threading.DispatcherFrame();
            // Whichever finishes first, the script or the delay, ends the frame.
            Task.WhenAny(task, Task.Delay(ScriptWaitMs)).ContinueWith(t => EndFrame(frame));
            System.Windows.Threading.Dispatcher.PushFrame(frame);
            // Faulted, cancelled and timed-out scripts all return null; a script that finishes
            // after the timeout is not read.
            return task.Status == TaskStatus.RanToCompletion ? task.Result : null;
        }

        private static void EndFrame(System.Windows.Threading.DispatcherFrame frame) {
            // Exit only this frame, not the whole message loop, so a nested modal loop on the
            // UI thread keeps running; the empty BeginInvoke wakes the dispatcher.
            frame.Continue = false;
            // If BeginInvoke throws, the error is ignored, so ending the frame never throws.
            try { frame.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => { })); } catch { }
        }
    }
}
