/*
 * Lets the user manage the files and folders attached to the main form's current job, whose list
 * arrives as a JSON fragment in mainForm.relatedFileString. Load parses that text into
 * relatedFileViewModel, whose LoopPaths holds both kinds of entry; folder entries carry a "FOLD!"
 * prefix. PopulateFolders fills the folder list, and its selection drives PopulateFiles and then
 * CurrentFilePath, which records the chosen file's full path for the Open, Browse and Kill
 * buttons. Attach and unattach actions are posted to the main form, and closing hands the whole
 * view model back to it for saving.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using ElraRex.classes;

namespace ElraRex
{
    public partial class frmRelatedFiles : Form
    {
        // Private fields (initialized at declaration)
        private FrmBrowser mainForm;
        /// <summary>
        /// Shared by every handler; its LoopPaths positions are what the two CollectionIndex fields
        /// and the list Tag maps point into.
        /// </summary>
        private RelatedFileViewModel relatedFileViewModel = new RelatedFileViewModel();
        public fileHelper moFileHelper = new fileHelper();

        /// <summary>
        /// True while row 0, "[Unspecified]", is chosen in the folder list; that row shows attached
        /// files that are not inside an attached folder.
        /// </summary>
        private bool GenericFolderSelected = false;
        /// <summary>
        /// Position in LoopPaths of the chosen folder entry, read from the folder list's Tag map;
        /// that map gives -99 for the "[Unspecified]" row.
        /// </summary>
        private int CollectionIndexForCurrFolder = 0;
        /// <summary>
        /// Position in LoopPaths of the chosen loose file; only set while the "[Unspecified]" row
        /// is chosen.
        /// </summary>
        private int CollectionIndexForCurrFile = 0;
        /// <summary>
        /// Last path worked out by CurrentFilePath, or null when no file was chosen; Browse and
        /// Kill act on this value.
        /// </summary>
        private string fullPathForBrowseCmd = "";

        // ------------------------------
        // Constructors
        // ------------------------------
        public frmRelatedFiles(FrmBrowser _mainForm)
        {
            mainForm = _mainForm;
            InitializeComponent();
            // Needed for DragEnter and DragDrop to be raised for files dragged onto the form.
            AllowDrop = true;
            // Turns off the designer's AutoSize so the caption keeps a bounded area for long
            // paths.
            lblCaption.AutoSize = false;
            lblCaption.MaximumSize = new Size(400, 200);
        }

        // ------------------------------
        // UI Event Handlers
        // ------------------------------
        private void btnFilesAttach_Click(object sender, EventArgs e)
        {
            AttachRelatedFileFolderMap(2);
        }

        private void btnFilesUnattach_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("Unattach the selected file", "CalvaRix", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
            {
                // The path is read before RemoveAt so the main form is told which entry, at its
                // position before removal, was unattached.
                string relPath = relatedFileViewModel.LoopPaths[CollectionIndexForCurrFile].Path;
                mainForm.PostMessage("UnattachedRelatedFile", relPath, 0, CollectionIndexForCurrFile);
                relatedFileViewModel.LoopPaths.RemoveAt(CollectionIndexForCurrFile);
                // Rebuilds the list and its Tag map, since every later LoopPaths position has
                // shifted down by one.
                PopulateFiles();
            }
        }

        private void btnFilesKill_Click(object sender, EventArgs e)
        {

            if (MessageBox.Show("WARNING: \n This will trash the selected file from the hard disk! \n Are you sure?", "CalvaRix", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
            {
                // A loose file is also dropped from the list of attached entries; a file inside an
                // attached folder has no entry of its own, and the refresh below rereads the
                // folder from disk.
                if (GenericFolderSelected)
                {
                    relatedFileViewModel.LoopPaths.RemoveAt(CollectionIndexForCurrFile);
                }
                string path = fullPathForBrowseCmd;
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                PopulateFiles();
            }
        }

        private void btnFolderAttach_Click(object sender, EventArgs e)
        {
            AttachRelatedFileFolderMap(1);
        }

        /// <summary>
        /// The argument picks the dialog: 1 asks for a folder and posts it with flag 1, any other
        /// value asks for a file and posts it with flag 0, the same flags the drop handler uses.
        /// </summary>
        private void AttachRelatedFileFolderMap(int index = 1)
        {
            try
            {
                if (index == 1)
                {
                    using (var fbd = new FolderBrowserDialog())
                    {
                        if (fbd.ShowDialog() == DialogResult.OK)
                        {
                            string resultPath = fbd.SelectedPath;
                            mainForm.PostMessage("AttachedRelatedFile", resultPath, index, 0);
                        }
                    }
                }
                else
                {
                    using (var ofd = new OpenFileDialog())
                    {
                        if (ofd.ShowDialog() == DialogResult.OK)
                        {
                            string resultPath = ofd.FileName;
                            mainForm.PostMessage("AttachedRelatedFile", resultPath, 0, 0);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
            }
        }

        private void lstFolders_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Translates the chosen row into a LoopPaths position; PopulateFiles then reads this
            // value when a real folder is chosen.
            CollectionIndexForCurrFolder = ((System.Collections.Generic.Dictionary<int, int>)lstFolders.Tag)[lstFolders.SelectedIndex];
            PopulateFiles();
            // Also refreshes fullPathForBrowseCmd, because CurrentFilePath records each path it
            // works out.
            lblCaption.Text = CurrentFilePath(ref GenericFolderSelected);
        }

       private async void frmRelatedFiles_DragDrop(object sender, DragEventArgs e)
          {
               // The dropped items are read before the handler returns to the drop source at this
               // await, as the source may release them then; they are handled 0.2 seconds later.
               string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
               await Task.Delay(TimeSpan.FromSeconds(0.2));

               foreach (string item in files)
               {
                    // Each dropped path is tested on disk, so a folder is posted with flag 1, a
                    // file with flag 0, and a path that no longer exists only raises a message.
                    if (Directory.Exists(item))
                    {
                         // a dropped folder
                         mainForm.PostMessage("AttachedRelatedFile", item, 1, 0);
                    }
                    else if (File.Exists(item))
                    {
                         // a dropped file
                         mainForm.PostMessage("AttachedRelatedFile", item, 0, 0);
                    }
                    else
                    {
                         MessageBox.Show("Unknown item dropped: " + item);
                    }
               }
          }

private void frmRelatedFiles_DragEnter(object sender, DragEventArgs e)
          {
               // Only Explorer-style file drops are accepted; anything else shows the no-drop
               // cursor and DragDrop is not raised.
               if (e.Data.GetDataPresent(DataFormats.FileDrop))
                    e.Effect = DragDropEffects.Copy;
               else
                   e.Effect = DragDropEffects.None;
          }

        // ------------------------------
        // Core Logic
        // ------------------------------
        public void PopulateFolders(string sSelectFolder = "", RelatedFileViewModel viewModel = null)
        {
            // Stays 0, the "[Unspecified]" row, unless an entry matches sSelectFolder.
            int nIndexToSelect = 0;
            lstFolders.Items.Clear();
            lstFolders.Items.Add("[Unspecified]");
            // The Tag map ties each list row to its LoopPaths position, since rows skip the
            // loose-file entries.
            lstFolders.Tag = new System.Collections.Generic.Dictionary<int, int>();
            ((System.Collections.Generic.Dictionary<int, int>)lstFolders.Tag)[0] = -99;

            if (viewModel != null)
            {
                relatedFileViewModel = viewModel;
                for (int i = 0; i < viewModel.LoopPaths.Count; i++)
                {
                    string relPath = viewModel.LoopPaths[i].Path;
                    string entryPath = relPath;
                    // Only "FOLD!" entries become rows, each shown by its last path segment, so
                    // "FOLD!C:\Docs\Jobs" is listed as "Jobs".
                    if (relPath.StartsWith("FOLD!"))
                    {
                        relPath = relPath.Substring("FOLD!".Length);
                        string fold = Path.GetFileName(relPath);
                        int nIndex = lstFolders.Items.Add(fold);
                        ((System.Collections.Generic.Dictionary<int, int>)lstFolders.Tag)[nIndex] = i;
                        if (!string.IsNullOrEmpty(sSelectFolder))
                        {
                            // The comparison uses the whole entry, prefix included, so
                            // sSelectFolder must carry "FOLD!" to match.
                            if (entryPath == sSelectFolder)
                            {
                                nIndexToSelect = nIndex;
                                CollectionIndexForCurrFolder = nIndexToSelect;
                            }
                        }
                    }
                }
            }
            // The "[Unspecified]" row is always present, so a row is always chosen here, and that
            // raises lstFolders_SelectedIndexChanged, which fills the file list.
            if (lstFolders.Items.Count > 0) lstFolders.SelectedIndex = nIndexToSelect;
            EnableButtons();
        }

        private void PopulateFiles()
        {
            // The Tag map is reset before the early return, so a stale map never outlives a
            // refresh.
            lstFiles.Tag = new System.Collections.Generic.Dictionary<int, int>();
            ((System.Collections.Generic.Dictionary<int, int>)lstFiles.Tag)[0] = -99;

            if (lstFolders.SelectedIndex == -1) return;
            GenericFolderSelected = lstFolders.SelectedIndex == 0;

            lstFiles.Items.Clear();

            if (GenericFolderSelected)
            {
                for (int i = 0; i < relatedFileViewModel.LoopPaths.Count; i++)
                {
                    string rlPath = relatedFileViewModel.LoopPaths[i].Path;
                    // Folder entries are skipped; each loose file is shown by name and mapped back
                    // to its LoopPaths position.
                    if (!rlPath.StartsWith("FOLD!"))
                    {
                        string filename = Path.GetFileName(rlPath);
                        int nIndex = lstFiles.Items.Add(filename);
                        ((System.Collections.Generic.Dictionary<int, int>)lstFiles.Tag)[nIndex] = i;
                    }
                }
            }
            else
            {
                if (relatedFileViewModel.LoopPaths != null)
                {
                    string relPath = relatedFileViewModel.LoopPaths[CollectionIndexForCurrFolder].Path;
                    if (relPath.StartsWith("FOLD!")) relPath = relPath.Substring("FOLD!".Length);
                    // A folder that is gone from disk gives a message and leaves the file list
                    // empty.
                    if (!Directory.Exists(relPath))
                    {
                        MessageBox.Show("CalvaRix can't find the following folder. \n" + relPath, "CalvaRix", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    }
                    else
                    {
                        // Only files directly in the folder are listed, without subfolders, and no
                        // Tag map is built because CurrentFilePath joins the folder path and the
                        // shown name.
                        var files = Directory.GetFiles(relPath);
                        var nCount = files.Count();
                        for (int i = 0; i < nCount; i++)
                        {
                            string filename = Path.GetFileName(files[i]);
                            lstFiles.Items.Add(filename);
                        }
                    }
                }
            }

            if (lstFiles.Items.Count > 0)
            {
                // Choosing the first file raises lstFiles_SelectedIndexChanged, which updates the
                // caption and fullPathForBrowseCmd.
                lstFiles.SelectedIndex = 0;
            }
            else
            {
                lstFolders.Focus();
            }
            EnableButtons();
        }

        /// <summary>
        /// Gives null when no file is chosen; a loose file's path comes straight from its LoopPaths
        /// entry, otherwise the folder entry and the shown file name are joined.
        /// </summary>
        private string CurrentFilePath(ref bool bIsGenericFolder)
        {
            string relPath;
            string path = null;
            if (lstFiles.SelectedIndex >= 0)
            {
                if (GenericFolderSelected)
                {
                    CollectionIndexForCurrFile = ((System.Collections.Generic.Dictionary<int, int>)lstFiles.Tag)[lstFiles.SelectedIndex];
                    path = relatedFileViewModel.LoopPaths[CollectionIndexForCurrFile].Path;
                    GenericFolderSelected = true;
                }
                else
                {
                    relPath = relatedFileViewModel.LoopPaths[CollectionIndexForCurrFolder].Path;
                    // The prefix is stripped after joining, so "FOLD!C:\Docs" with file "a.txt"
                    // gives "FOLD!C:\Docs\a.txt" and then "C:\Docs\a.txt".
                    relPath += "\\" + lstFiles.Text;
                    if (relPath.StartsWith("FOLD!"))
                    {
                        path = relPath.Substring("FOLD!".Length);
                    }
                    else
                    {
                        path = relPath;
                    }
                }
            }
            // Stored as well as returned, so Browse and Kill work on the path that was last shown
            // in the caption.
            fullPathForBrowseCmd = path;
            return path;
        }

        private void frmRelatedFiles_Load(object sender, EventArgs e)
        {
            // The stored text has no outer braces, so they are added to make a full JSON object.
            var json = "{" + mainForm.relatedFileString + "}";
            // Backslashes are doubled so Windows paths parse as written: C:\Docs becomes C:\\Docs
            // in the JSON text and reads back as C:\Docs.
            json = json.Replace("\\", "\\\\");
            BlobRelatedFilesMain blobRelatedFilesMain;
            try
            {
                blobRelatedFilesMain = JsonConvert.DeserializeObject<BlobRelatedFilesMain>(json)
                                       ?? new BlobRelatedFilesMain();
            }
            catch (JsonException ex)
            {
                MessageBox.Show("CalvaRix could not read this job's related files.\n\n" + ex.Message,
                                "CalvaRix", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Unreadable text leaves the form with an empty list instead of failing to open.
                blobRelatedFilesMain = new BlobRelatedFilesMain();
            }
            // The parsed list is used only when the current view model has no LoopPaths yet.
            if (relatedFileViewModel.LoopPaths == null)
            {
                relatedFileViewModel = new RelatedFileViewModel();
                relatedFileViewModel.LoopPaths = blobRelatedFilesMain.BlobRelatedFiles.LoopPaths
                                                 ?? new System.Collections.Generic.List<RelatedFilePathViewModel>();
            }
            PopulateFolders("", relatedFileViewModel);
        }

        private void lstFiles_SelectedIndexChanged(object sender, EventArgs e)
        {
            EnableButtons();
            var isGeneric = GenericFolderSelected;
            lblCaption.Text = CurrentFilePath(ref isGeneric);
        }

        private void btnOpenFile_Click(object sender, EventArgs e)
        {
            var bIsGeneric = GenericFolderSelected;
            string path = CurrentFilePath(ref bIsGeneric);
            if (FileExists(path))
            {
                 moFileHelper.OpenFile(path);
            }
            else
            {
                MessageBox.Show("This related file is not found.", "CalvaRix", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }

        private bool FileExists(string path)
        {
            return File.Exists(path);
        }

        private void frmRelatedFiles_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The main form receives the edited list on every close, whichever way the form is
            // closed.
            mainForm.PostRelatedFileJsonSave(relatedFileViewModel);
            // Both positions go back to 0 so a later opening does not start from positions into
            // the old list.
            CollectionIndexForCurrFile = 0;
            CollectionIndexForCurrFolder = 0;
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        public void ResetRelatedFilesViewModel()
        {
            relatedFileViewModel = new RelatedFileViewModel();
            // Clearing the shared string means the next Load parses an empty object.
            mainForm.relatedFileString = "";
        }

        // ------------------------------
        // Other Methods/Handlers
        // ------------------------------
        private void btnFolderUnattach_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("Unattach the selected folder", "CalvaRix", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
            {
                string relPath = relatedFileViewModel.LoopPaths[CollectionIndexForCurrFolder].Path;
                mainForm.PostMessage("UnattachedRelatedFile", relPath, 1, CollectionIndexForCurrFolder);
                // Removing shifts later entries, so the folder list and its Tag map are rebuilt,
                // and the "[Unspecified]" row is chosen again.
                relatedFileViewModel.LoopPaths.RemoveAt(CollectionIndexForCurrFolder);
                PopulateFolders("", relatedFileViewModel);
            }
        }

        
        /// <summary>
        /// Button states follow the two selections: Open, Browse and Kill need a chosen file, a
        /// folder can only be unattached when a real folder row is chosen, a file can only be
        /// unattached from "[Unspecified]", and Attach file is turned off while a real folder is
        /// chosen.
        /// </summary>
        private void EnableButtons()
        {
            bool bIsFileSelected = lstFiles.SelectedIndex >= 0;
            bool bAllowAttachFile = true;

            btnOpenFile.Enabled = bIsFileSelected;
            btnBrowse.Enabled = bIsFileSelected;

            bool allowUnattachFolder;
            bool allowUnattachFile;
            bool allowKillFile = bIsFileSelected;

            if (lstFolders.SelectedIndex == -1)
            {
                allowUnattachFolder = false;
                allowUnattachFile = false;
            }
            else if (GenericFolderSelected)
            {
                allowUnattachFolder = false;
                allowUnattachFile = lstFiles.SelectedIndex >= 0;
            }
            else
            {
                allowUnattachFolder = true;
                allowUnattachFile = false;
                bAllowAttachFile = false;
            }

            btnFolderUnattach.Enabled = allowUnattachFolder;
            btnFilesUnattach.Enabled = allowUnattachFile;
            btnFilesAttach.Enabled = bAllowAttachFile;
            btnFilesKill.Enabled = allowKillFile;

            // Copy All and Paste All have no Click handler wired, and they stay off in every case.
            btnCopyAll.Enabled = false;
            btnPasteAll.Enabled = false;
        }

        private void btnBrowse_Click(object sender, EventArgs e)
        {
            string path = fullPathForBrowseCmd;
            try
            {
                // UNC and local paths are handled alike: Explorer is opened on the file's parent
                // folder.
                if (path.StartsWith("\\\\"))
                {
                    // UNC path: open parent folder
                    string directoryUNC = System.IO.Path.GetDirectoryName(path);
                    // The folder is quoted so Explorer receives a path that contains spaces as one
                    // argument.
                    System.Diagnostics.Process.Start("explorer.exe", "\"" + directoryUNC + "\"");
                }
                else
                {
                    string directory = System.IO.Path.GetDirectoryName(path);
                    System.Diagnostics.Process.Start("explorer.exe", "\"" + directory + "\"");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to open Explorer.\n\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
