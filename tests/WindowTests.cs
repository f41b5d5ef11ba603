/*
 * Exercises the browser window's page messages and recovery: file export into the job's folder or
 * a chosen place, the related files dialog, pop-up windows the page opens, and what happens when
 * the browser or renderer process exits. Page messages are sent in, and their effects are read
 * from the disk, the log, the open forms and the messages posted back to the page. Dialog buttons
 * are clicked with BeginInvoke so the modal boxes they open can be answered from the test thread.
 * A pop-up is told apart from the windows already open by comparing against a snapshot taken
 * before the page opens it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace ElraRex.Tests
{
    public class WindowTests : UiTest
    {
        /// <summary>
        /// Searches the whole control tree, so nested controls are found; a name that matches
        /// nothing makes [0] throw IndexOutOfRangeException.
        /// </summary>
        private static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true)[0];

        /// <summary>
        /// Joins the list's items with commas, so an empty list gives an empty string and two items
        /// give e.g. [Unspecified],rel16.
        /// </summary>
        private static string Items(Form form, string list) => H.Ui(() => string.Join(",", Find<ListBox>(form, list).Items.Cast<object>()));

        /// <summary>Clicks a button without waiting for it, as its handler may show a modal box.</summary>
        private static void Press(Form form, string button) => H.Ui(() => form.BeginInvoke(new Action(() => Find<Button>(form, button).PerformClick())));

        private static Form ShowRelatedFiles(FrmBrowser f, string relatedFileString)
        {
            H.Send(f, new { type = "showRelatedFileBrowser", relatedFileString });
            return RelatedFilesDialog();
        }

        /// <summary>The related files dialog once its Load has filled the rows.</summary>
        private static Form RelatedFilesDialog()
        {
            // A dialog counts only once it is visible with at least one folder row; in every case
            // below, the folder list gets at least the [Unspecified] row, so a non-empty list
            // marks Load as done.
            return H.WaitFor(() => Application.OpenForms.OfType<frmRelatedFiles>().FirstOrDefault(o => o.Visible && Find<ListBox>(o, "lstFolders").Items.Count > 0), "related files dialog");
        }

        /// <summary>
        /// Returns the text of the first label inside any panel on the window, or null when there
        /// is none, which the recovery tests read as no notice shown.
        /// </summary>
        private static string PanelText(FrmBrowser f) => f.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<Label>()).Select(l => l.Text).FirstOrDefault();

        private static FrmBrowser OpenPopup(FrmBrowser opener, string path)
        {
            // Snapshot of the browser windows already open, so the pop-up can be told apart from
            // them.
            var before = H.Ui(() => Application.OpenForms.OfType<FrmBrowser>().ToList());
            H.Ui(() => H.Core(opener).PageOpenWindow(H.Web.Url(path)));
            // A new window counts only once its core exists, so the caller can use it at once.
            return H.WaitFor(() => Application.OpenForms.OfType<FrmBrowser>().FirstOrDefault(o => !before.Contains(o) && H.Core(o) != null), "popup window");
        }

        [Fact]
        public void J10_BrowserFileExport_DirectWritesIntoExportFolderWithTrayNotice_SaveAsAsksWhere()
        {
            byte[] bytes = { 37, 80, 68, 70, 0, 255 };
            FrmBrowser f = Open();
            // Sets the current job, whose name becomes the export folder under Downloads.
            H.Send(f, new { type = "job", text = "Job10" });
            H.Send(f, new { type = "browserFileExport", fileName = "report.pdf", file = Convert.ToBase64String(bytes) });
            string file = Path.Combine(H.Downloads, "Job10", "report.pdf");
            H.WaitFor(() => File.Exists(file), "exported file");
            // The written file must match the sent bytes exactly, so the base64 payload was
            // decoded and written unchanged.
            Assert.Equal(bytes, File.ReadAllBytes(file));
            // The tray balloon is found by its type name and its Saved to text.
            Form notice = H.WaitFor(() => Application.OpenForms.Cast<Form>().FirstOrDefault(o => o.GetType().Name == "BalloonWindow" && o.Text.StartsWith("Saved to ")), "tray notice");
            Assert.Matches(@"Job10.report\.pdf", H.Ui(() => notice.Text));
            H.Ui(() => notice.Close());
            // With saveAs set, the export asks where to save instead of writing into the job
            // folder.
            FrmBrowser g = Open(saveAs: true);
            H.Send(g, new { type = "browserFileExport", fileName = "report.pdf", file = Convert.ToBase64String(bytes) });
            string chosen = Path.Combine(H.Root, "chosen10.pdf");
            // The save dialog offers the page's file name as its default.
            Assert.Equal("report.pdf", H.SaveAs(chosen));
            H.WaitFor(() => File.Exists(chosen), "file saved where chosen");
            Assert.Equal(bytes, File.ReadAllBytes(chosen));
        }

        [Fact]
        public void J10_BrowserFileExport_FileNameWithFolderPart_IsRefusedAndNothingWritten()
        {
            FrmBrowser f = Open();
            H.Send(f, new { type = "job", text = "Job10r" });
            long mark = H.LogMark();
            // Backslash and slash are both covered, and each must be refused by name in the log.
            foreach (string name in new[] { "sub\\x.pdf", "sub/x.pdf" })
            {
                H.Send(f, new { type = "browserFileExport", fileName = name, file = "AAEC" });
                Assert.Contains("REFUSED browserFileExport fileName: " + name, H.LogSince(mark));
            }
            H.Ui(() => { });
            // No x.pdf was written anywhere under the test root, in any subfolder.
            Assert.Empty(Directory.GetFiles(H.Root, "x.pdf", SearchOption.AllDirectories));
        }

        [Fact]
        public void J16_RelatedFiles_ListsRows_UnattachKillDropRefillClose_CloseJobResets()
        {
            FrmBrowser f = Open();
            string dir = Directory.CreateDirectory(Path.Combine(H.Root, "rel16")).FullName;
            string plan = Path.Combine(dir, "plan.pdf"), loose = Path.Combine(H.Root, "loose.txt");
            File.WriteAllText(plan, "x");
            File.WriteAllText(loose, "x");
            // Paths prefixed FOLD! are folders and the others are files: the folder becomes a row
            // named after its last part, while the loose file goes under [Unspecified], which is
            // selected first.
            Form d = ShowRelatedFiles(f, "\"BlobRelatedFiles\":{\"LoopPaths\":[{\"Path\":\"FOLD!" + dir + "\"},{\"Path\":\"" + loose + "\"}]}");
            Assert.Equal("[Unspecified],rel16", Items(d, "lstFolders"));
            Assert.Equal("loose.txt", Items(d, "lstFiles"));
            Press(d, "btnFilesUnattach");
            // Unattach asks for confirmation first; the page is then told which file was removed,
            // and the list empties.
            H.Answer(DialogResult.OK, "Unattach");
            H.WaitPosted(f, "{\"type\":\"UnattachedRelatedFile\", \"message\":\"" + loose + "\"");
            Assert.Equal("", Items(d, "lstFiles"));
            // Selecting rel16 lists plan.pdf, which is found inside that folder on disk and is not
            // named in the JSON.
            H.Ui(() => Find<ListBox>(d, "lstFolders").SelectedIndex = 1);
            Assert.Equal("plan.pdf", Items(d, "lstFiles"));
            Press(d, "btnFilesKill");
            // Kill removes the file from disk, not only from the list, once the trash prompt is
            // answered.
            H.Answer(DialogResult.OK, "trash");
            H.WaitFor(() => !File.Exists(plan), "file deleted from disk");
            // Attach by drag and drop (the Attach buttons open a folder or file dialog instead).
            var drop = new DataObject(DataFormats.FileDrop, new[] { loose });
            H.Ui(() =>
            {
                // OnDragDrop is protected, so it is called by reflection to act as a drop of the
                // loose file onto the dialog.
                typeof(Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(d,
                    new object[] { new DragEventArgs(drop, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy) });
                // As a drop source does, it takes its data back once the drop has returned.
                drop.SetData(DataFormats.FileDrop, new string[0]);
            });
            H.WaitPosted(f, "{\"type\":\"AttachedRelatedFile\", \"message\":\"" + loose + "\", \"index\":\"0\"");
            // The folder list is rebuilt from the model, and SelectedPath picks rel16, which sits
            // at index 2 after [Unspecified] and home.
            H.Send(f, new { type = "populateFolders", model = new { SelectedPath = "FOLD!" + dir, LoopPaths = new[] { new { Path = "FOLD!" + H.Home }, new { Path = "FOLD!" + dir } } } });
            Assert.Equal("[Unspecified],home,rel16", Items(d, "lstFolders"));
            Assert.Equal(2, H.Ui(() => Find<ListBox>(d, "lstFolders").SelectedIndex));
            // Open File and Browse hand the file to Windows' shell and explorer.exe, which this machine lacks.
            Press(d, "btnClose");
            // Closing posts a relatedFileSave message that carries the folder list back to the
            // page.
            Assert.Contains("FOLD!" + dir, H.WaitPosted(f, "\"source\": \"relatedFileSave\""));
            H.WaitFor(() => !d.Visible, "dialog closed");
            // After closeJob, the next dialog starts from its own JSON alone, so rel16 does not
            // carry over.
            H.Send(f, new { type = "closeJob" });
            d = ShowRelatedFiles(f, "\"BlobRelatedFiles\":{\"LoopPaths\":[{\"Path\":\"" + plan + "\"}]}");
            Assert.Equal("[Unspecified]", Items(d, "lstFolders"));
            // plan.pdf was deleted above and is still listed, so file rows named in the JSON are
            // shown without a check of the disk.
            Assert.Equal("plan.pdf", Items(d, "lstFiles"));
            Press(d, "btnClose");
        }

        [Fact]
        public void J16_RelatedFiles_UnreadableJson_WarnsThenShowsEmptyList()
        {
            FrmBrowser f = Open();
            // The JSON is cut off mid-value, so it can't be parsed.
            H.Send(f, new { type = "showRelatedFileBrowser", relatedFileString = "\"BlobRelatedFiles\":{\"LoopPaths\":[{\"Path\":" });
            // The warning comes before the dialog, which then opens with just the [Unspecified]
            // row and no files.
            Assert.StartsWith("CalvaRix could not read this job's related files.", H.Answer(DialogResult.OK, "could not read"));
            Form d = RelatedFilesDialog();
            Assert.Equal("[Unspecified]", Items(d, "lstFolders"));
            Assert.Equal("", Items(d, "lstFiles"));
            Press(d, "btnClose");
        }

        [Fact]
        public void J17_PageOpensWindow_PopupAt75Percent_PrintDialogAfterLoad_ClosesWithoutPrompt()
        {
            FrmBrowser f = Open();
            FrmBrowser p = OpenPopup(f, "/print/17");
            H.WaitFor(() => H.Core(p).DocumentTitle == Server.Title, "popup page loaded");
            // Right after load no print dialog has been shown; it appears later, within the 4000
            // ms allowed below.
            Assert.Equal(0, H.Ui(() => H.Core(p).PrintUICount));
            Size screen = H.Ui(() => Screen.PrimaryScreen.Bounds.Size);
            // Each side is three quarters of the primary screen, using integer division, e.g.
            // 1920x1080 gives 1440x810.
            Assert.Equal(new Size(screen.Width * 3 / 4, screen.Height * 3 / 4), H.Ui(() => p.Size));
            H.WaitFor(() => H.Core(p).PrintUICount == 1, "print dialog", 4000);
            H.Ui(() => p.BeginInvoke(new Action(p.Close)));
            // A pop-up closes without the exit prompt that the main window raises.
            H.WaitFor(() => p.IsDisposed, "popup closed without a prompt", 8000);
        }

        [Fact]
        public void J18_BrowserProcessExit_RecreatesControlWithPanel_SecondFailureAsksForRestart()
        {
            FrmBrowser f = Open();
            WebView2 first = f.webView;
            // A browser process exit replaces the WebView2 control with a new one rather than
            // reloading the old one.
            H.Ui(() => H.Core(f).PageProcessFailed(CoreWebView2ProcessFailedKind.BrowserProcessExited));
            H.WaitFor(() => f.webView != first, "control recreated");
            // The notice outlasts the new control's page load, until Dismiss.
            H.WaitFor(() => H.Core(f)?.DocumentTitle == Server.Title, "page loaded in the new control");
            // The notice is the panel's label, and it stays after the new control has loaded.
            Assert.Equal("The page stopped working and was restarted. Unsaved work may be lost.", H.Ui(() => PanelText(f)));
            H.Click(H.Ui(() => f.Controls.OfType<Panel>().Single().Controls.OfType<LinkLabel>().Single(l => l.Text == "Dismiss")));
            // Dismiss removes the panel, so no label text is left.
            Assert.Null(H.Ui(() => PanelText(f)));
            H.Ui(() => H.Core(f).PageProcessFailed(CoreWebView2ProcessFailedKind.RenderProcessExited));
            // A second failure on the same window, even of the renderer kind, brings a panel
            // asking for a restart instead of another recovery.
            Assert.StartsWith("The page stopped working twice.", H.WaitFor(() => PanelText(f), "restart panel"));
        }

        [Fact]
        public void J18_RendererExit_ReloadsInPlace_RecreatedWhenNoContentIn2s_PopupCloses()
        {
            FrmBrowser f = Open();
            WebView2 first = f.webView;
            long mark = H.LogMark();
            // A renderer exit first reloads the page in the same control, and the watchdog is
            // disarmed once content arrives.
            H.Ui(() => H.Core(f).PageProcessFailed(CoreWebView2ProcessFailedKind.RenderProcessExited));
            H.WaitLog(mark, "recovery watchdog disarmed");
            Assert.Contains("renderer reloaded", H.LogSince(mark));
            // The control is kept, unlike after a browser process exit.
            Assert.Same(first, f.webView);
            // The site gone (nothing listens at its address): the reload brings no content, so the control is recreated.
            FrmBrowser k = Open(address: H.ClosedPortUrl(), waitLoaded: false);
            // With a port that nothing listens on, the first navigation fails and shows a panel.
            H.WaitFor(() => PanelText(k), "first navigation failed");
            first = k.webView;
            mark = H.LogMark();
            H.Ui(() => H.Core(k).PageProcessFailed(CoreWebView2ProcessFailedKind.RenderProcessExited));
            // Nothing can load, so the reload brings no new document in time and the control is
            // recreated; the 5000 ms limit leaves room over the 2 s in the test name.
            H.WaitLog(mark, "reload never delivered a new document - recreating the control", 5000);
            Assert.NotSame(first, H.Ui(() => k.webView));
            FrmBrowser p = OpenPopup(f, "/popup18");
            // A browser process exit in a pop-up closes that pop-up instead of recreating its
            // control.
            H.Ui(() => H.Core(p).PageProcessFailed(CoreWebView2ProcessFailedKind.BrowserProcessExited));
            H.WaitFor(() => p.IsDisposed, "popup closed", 8000);
            // The opener stays open after its pop-up closes.
            Assert.False(H.Ui(() => f.IsDisposed));
        }
    }
}
