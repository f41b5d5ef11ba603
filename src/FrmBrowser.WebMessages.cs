/*
 * Handles JSON messages posted by the hosted WebView2 page. Messages whose source fails
 * IsAllowedMessageSource are dropped, and optional fields (post-process settings, file name and
 * content, laser flag, export mode, related-file model) are copied into form state before
 * dispatching on "type". Exports that carry a folder path or file name are checked with
 * IsSafeFolderPath or IsSafeFileName first, and refused requests are logged. Dialogs and file work
 * are deferred with BeginInvoke so they run after this callback returns.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using ElraRex.classes;

namespace ElraRex
{
    public partial class FrmBrowser : Form
    {
        private void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // unlisted origins are logged and ignored
            if (!IsAllowedMessageSource(e.Source))
            {
                Log("AUDIT: web message from unlisted origin " + e.Source + " ignored");
                return;
            }

            // Fields are read through the dynamic indexer. A key absent from the object gives
            // null, which casts to a null string.
            dynamic model = JsonConvert.DeserializeObject(e.WebMessageAsJson);
            // The diagnostic line is wrapped so that a field which cannot be cast to string only
            // changes what is logged and does not stop the handler.
            try { Log("WebMessage type=[" + (string)model["type"] + "] text=[" + (string)model["text"] + "] path=[" + (string)model["path"] + "] fileName=[" + (string)model["fileName"] + "]"); }
            catch (Exception fieldEx) { Log("WebMessage (unparseable fields): " + fieldEx.Message); }
            // An absent or empty postProcessCL leaves the earlier winxIsoPath unchanged. A value
            // that cannot be read as a string clears it.
            if (model["postProcessCL"] != null && model["postProcessCL"] != "")
            {
                try { winxIsoPath = (string)model["postProcessCL"]; }
                catch { winxIsoPath = ""; }
            }
            // For this and the next line, a present value that cannot be cast to string resets the
            // field to empty rather than failing.
            if (model["postProcessCLPath"] != null) { try { postProcessCLPath = (string)model["postProcessCLPath"]; } catch { postProcessCLPath = ""; } }
            if (model["postProcessArgument"] != null) { try { postProcessArgument = (string)model["postProcessArgument"]; } catch { postProcessArgument = ""; } }
            // origFileName keeps the name exactly as received, alongside fileName.
            if (model["fileName"] != null) { fileName = (string)model["fileName"]; origFileName = fileName; }
            if (model["fileContent"] != null) { fileContent = (string)model["fileContent"]; }
            if (model["isLaser"] != null) { isLaser = (bool)model["isLaser"]; }
            string sSelectFolder = "";
            RelatedFileViewModel viewModel = new RelatedFileViewModel();
            // exportMode is only overwritten by a non-empty value, so the previous mode persists
            // across messages that omit it.
            if (!string.IsNullOrEmpty((string)model["exportMode"]))
            {
                exportMode = (string)model["exportMode"];
            }
            if (model["model"] != null)
            {
                // The nested model is deserialized here for its SelectedPath and again on the next
                // line for the full view model. Both results feed the populateFolders case below;
                // without "model", that case gets an empty path and a fresh view model.
                sSelectFolder = JsonConvert.DeserializeObject<RelatedFileViewModel>(model["model"].ToString()).SelectedPath;
                viewModel = JsonConvert.DeserializeObject<RelatedFileViewModel>(model["model"].ToString());
            }

            try
            {
                // Types with no matching case fall to the default label and are ignored. Note that
                // "default" in quotes is a real message type that runs doDefaultExport.
                switch ((string)model["type"])
                {
                    case "cncExport":
                        if (!IsSafeFolderPath((string)model["path"])) { Log("REFUSED cncExport path: " + (string)model["path"]); break; }
                        doCNCExport((string)model["text"], (string)model["path"]);
                        break;
                    case "cncExportPerPiece":
                        // The file list and prompt flag are read into locals before deferring, so
                        // the queued lambda does not touch the dynamic payload. A missing
                        // oneSavePrompt throws on the bool cast and ends in the message box below.
                        List<FilesModel> perPieceFiles = JsonConvert.DeserializeObject<List<FilesModel>>(model["dlFiles"].ToString());
                        bool perPieceOneSave = (bool)model["oneSavePrompt"];
                        this.BeginInvoke(new Action(() => doCNCExportPerPiece(perPieceFiles, perPieceOneSave)));
                        break;
                    case "laserExport":
                        if (!IsSafeFolderPath((string)model["path"])) { Log("REFUSED laserExport path: " + (string)model["path"]); break; }
                        doLaserExport((string)model["text"], (string)model["path"]);
                        break;
                    case "default":
                        doDefaultExport((string)model["text"]);
                        break;
                    case "exportPathInformation":
                        if (!IsSafeFolderPath((string)model["cncExportPath"])) { Log("REFUSED exportPathInformation: " + (string)model["cncExportPath"]); break; }
                        doExportPathInformation((string)model["cncExportPath"]);
                        break;
                    case "customsheet":
                        doCustomSheetExport((string)model["text"]);
                        break;
                    case "job":
                        doJobExport((string)model["text"]);
                        break;
                    case "spreadsheets":
                        doSpreadSheetExport((string)model["text"]);
                        break;
                    case "browserFileExport":
                        string browserFileName = (string)model["fileName"];
                        string browserFileContent = (string)model["file"];
                        // The name is validated before the write is queued, so a refused name
                        // never reaches doBrowserFileExport.
                        if (!IsSafeFileName(browserFileName)) { Log("REFUSED browserFileExport fileName: " + browserFileName); break; }
                        this.BeginInvoke(new Action(() => doBrowserFileExport(browserFileName, browserFileContent)));
                        break;
                    case "titlebar":
                        doUpdateTitleBar((string)model["text"]);
                        break;
                    case "checkbrowser":
                        // The page receives the "elraRex" string first and the browser details
                        // afterwards.
                        PostMessageAsString("elraRex");
                        PostBrowserInfo();
                        break;
                    case "sessionExpiring":
                        string minStr = "";
                        // minutes is optional. If it is missing or fails conversion, the text says
                        // "soon". For example, minutes 5 gives "expires in 5 minutes - save your
                        // work."
                        try { minStr = Convert.ToString(model["minutes"]); } catch { }
                        ShowToast("CalvaRix session",
                            "Your CalvaRix session expires" + (!string.IsNullOrEmpty(minStr) ? " in " + minStr + " minutes" : " soon") + " - save your work.",
                            ToolTipIcon.Warning);
                        break;
                    case "getCredentials":
                        PostCredentials();
                        break;
                    case "opensettings":
                        OpenSettings();
                        break;
                    case "printBedSaveAs":
                        SetPrintBedSaveAs();
                        break;
                    case "showRelatedFileBrowser":
                        // The dialog is recreated once it has been disposed, so it can be shown
                        // again after closing. relatedFileString is set before the deferred
                        // ShowDialog runs.
                        if (relatedFiles == null || relatedFiles.IsDisposed) { relatedFiles = new frmRelatedFiles(this); }
                        relatedFileString = (string)model["relatedFileString"];
                        this.BeginInvoke(new Action(() => relatedFiles.ShowDialog(this)));
                        break;
                    case "populateFolders":
                        // PopulateFolders is marshalled to the UI thread when this handler runs
                        // off it.
                        if (this.InvokeRequired) { this.Invoke(new Action(() => relatedFiles.PopulateFolders(sSelectFolder, viewModel)));  }
                        else { relatedFiles.PopulateFolders(sSelectFolder, viewModel); }
                        break;
                    case "closeJob":
                        relatedFiles.ResetRelatedFilesViewModel();
                        break;
                    case "signingout":
                        PostBrowserLog("signout");
                        break;
                    case "browserlogdone":
                        // Marks that the page acknowledged the browser log sent, for example, on
                        // "signingout".
                        _browserLogAcked = true;
                        Log("browserlogdone received");
                        break;
                    default:                        
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the dispatched handlers is shown to the user instead of
                // leaving the event callback.
                MessageBox.Show("Error: " + ex.Message);
            }
        }
    }
}
