/*
 * Plays per-piece CNC exports: a cncExport message first names the job (its files go to
 * Downloads/<name> in direct mode), then cncExportPerPiece sends pieces out of index order. The
 * tests check that pieces are written and confirmed in index order, that the approved
 * post-processor runs once per piece with the file name in its argument replaced, and that
 * hasLaserExport is posted exactly once. In Save As mode with oneSavePrompt, only the lowest-index
 * piece opens a dialog: cancelling it writes nothing, and saving sends the other pieces to the
 * chosen folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ElraRex.Tests
{
    public class PieceExportTests : UiTest
    {
        /// <summary>
        /// The content "G0 " plus the name lets each written file show which piece it came from.
        /// </summary>
        private static object Piece(int index, string name, bool useBaseName) => new { index, fileName = name, file = "G0 " + name, useBaseName };

        /// <summary>
        /// The property names become the message keys through JSON serialization.
        /// </summary>
        private static object PerPiece(bool oneSavePrompt, string postProcessor, string argument, params object[] pieces)
        {
            return new { type = "cncExportPerPiece", oneSavePrompt, postProcessCLPath = postProcessor, postProcessArgument = argument, fileName = "job.nc", dlFiles = pieces };
        }

        private static void WaitArgument(string postProcessor, string argumentEnd)
        {
            // The script appends one line per run, so this waits for a line that ends with the
            // expected argument.
            H.WaitFor(() => File.Exists(postProcessor + ".args") && File.ReadAllLines(postProcessor + ".args").Any(l => l.EndsWith(argumentEnd)), "post-processor run with " + argumentEnd);
        }

        [Fact]
        public void J9_PerPieceExport_DirectMode_WritesPiecesInIndexOrder_PostProcessesEach_PostsLaserOnce()
        {
            FrmBrowser f = Open();
            string pp = H.PostProcessor("pp9.bat", approve: true);
            // An empty path leaves the job in the default folder, Downloads/Job9.
            H.Send(f, new { type = "cncExport", text = "Job9", path = "" });
            // The pieces are sent as 2 then 1, so the index-ordered asserts below prove that the
            // program sorts them.
            H.Send(f, PerPiece(false, pp, "\"X:\\Jobs\\job.nc\"", Piece(2, "part2.nc", false), Piece(1, "part1.nc", false)));
            // Each piece is confirmed by its own message box, and part1 comes first.
            Assert.StartsWith("part1.nc saved in ", H.Answer(DialogResult.OK, "saved in"));
            Assert.StartsWith("part2.nc saved in ", H.Answer(DialogResult.OK, "saved in"));
            H.WaitPosted(f, "hasLaserExport");
            string folder = Path.Combine(H.Downloads, "Job9");
            Assert.Equal("G0 part1.nc", File.ReadAllText(Path.Combine(folder, "part1.nc")).Trim());
            Assert.Equal("G0 part2.nc", File.ReadAllText(Path.Combine(folder, "part2.nc")).Trim());
            // Each piece's run and no other.
            Assert.Equal(new[] { "X:\\Jobs\\part1.nc", "X:\\Jobs\\part2.nc" }, H.Args(pp, 2));
            Assert.Single(H.Posted(f), m => m == "hasLaserExport");
        }

        [Fact]
        public void J9_PerPieceExport_SaveAsOneSavePrompt_CancelWritesNothing_SavedFirstLeadsTheRest()
        {
            FrmBrowser f = Open(saveAs: true);
            string pp = H.PostProcessor("pp9s.bat", approve: true);
            H.Send(f, new { type = "cncExport", text = "Job9s", path = "" });
            string folder = Path.Combine(H.Downloads, "Job9s");
            string chosen = Directory.CreateDirectory(Path.Combine(H.Root, "chosen")).FullName;
            object batch = PerPiece(true, pp, "\"" + folder + "/job.nc\"", Piece(2, "part2.nc", false), Piece(1, "part1.nc", false), Piece(3, "part3.txt", true));
            long mark = H.LogMark();
            H.Send(f, batch);
            // The dialog offers the name of the lowest-index piece, and cancelling it stops the
            // whole batch.
            Assert.Equal("part1.nc", H.SaveAs(null));
            H.WaitLog(mark, "CANCELLED");
            Assert.Empty(Directory.GetFiles(folder));
            Assert.DoesNotContain("hasLaserExport", H.Posted(f));
            // Saved: one dialog only; the rest go to its folder, part3 under its base name.
            H.Send(f, batch);
            // The saved name's base "mine" is then taken by part3, which has useBaseName set and
            // keeps its own .txt extension.
            Assert.Equal("part1.nc", H.SaveAs(Path.Combine(chosen, "mine.nc")));
            Assert.StartsWith("part2.nc saved in ", H.Answer(DialogResult.OK, "saved in"));
            Assert.StartsWith("mine.txt saved in ", H.Answer(DialogResult.OK, "saved in"));
            H.WaitPosted(f, "hasLaserExport");
            Assert.Equal(new[] { "mine.nc", "mine.txt", "part2.nc" }, Directory.GetFiles(chosen).Select(Path.GetFileName).OrderBy(n => n));
            // Each piece's argument gets the chosen folder (on Windows "chosen\\mine.nc") and its own name.
            WaitArgument(pp, chosen + "\\/mine.nc");
            WaitArgument(pp, chosen + "\\/part2.nc");
            // The page is told the name chosen in the dialog.
            Assert.Contains("sb-CncSaveAsFileName:mine.nc", H.Posted(f));
            Assert.Single(H.Posted(f), m => m == "hasLaserExport");
        }
    }
}
