using System.Collections.Generic;

namespace ElraRex.classes
{
    /// <summary>One piece of a per-piece CNC export (cncExportPerPiece's dlFiles).</summary>
    public class FilesModel
    {
        public int index { get; set; }
        public string fileName { get; set; }
        public string file { get; set; }
        public bool useBaseName { get; set; }
    }

    public class RelatedFilePathViewModel
    {
        public string Path { get; set; }
    }

    /// <summary>A job's related files: folder entries carry the "FOLD!" prefix, file entries are plain paths.</summary>
    public class RelatedFileViewModel
    {
        public string SelectedPath { get; set; }
        public List<RelatedFilePathViewModel> LoopPaths { get; set; }
    }

    /// <summary>The related files as the web app stores them for a job.</summary>
    public class BlobRelatedFilesMain
    {
        public RelatedFileViewModel BlobRelatedFiles { get; set; } = new RelatedFileViewModel();
    }

    public class RelatedFileDto
    {
        public string source { get; set; }
        public string viewModel { get; set; }
    }

    public class credentials
    {
        public string source { get; set; }
        public string username { get; set; }
        public string password { get; set; }
    }
}
