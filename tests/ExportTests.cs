using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ElraRex.classes;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElraRex.Tests
{
    public class ExportTests : UiTest
    {
        private static string Folder(string name) => Path.Combine(H.Downloads, name);

        /// <summary>The program's Windows-style paths as this machine maps them (MONO_IOMAP).</summary>
        private static string Unix(string path) => path?.Replace('\\', '/');

        private static string ProfileFolder(FrmBrowser f) => Unix(H.Ui(() => H.Core(f).Profile.DefaultDownloadFolderPath));

        /// <summary>The page: a CNC export into Downloads\<paramref name="text"/>, then the download of <paramref name="name"/>.</summary>
        private static void CncDownload(FrmBrowser f, string text, string name, string pp, string argument)
        {
            H.Send(f, new { type = "cncExport", text, path = "", fileName = name, postProcessCLPath = pp, postProcessArgument = argument });
            H.Ui(() => H.Core(f).PageStartDownload(H.Web.File(name, "G0 X0")));
        }

        [Fact]
        public void J5_ExportMessages_CreateFolders_SetDownloadFolder_RememberedPerType()
        {
            FrmBrowser f = Open();
            H.Send(f, new { type = "laserExport", text = "Laser5", path = "" });
            Assert.True(Directory.Exists(Folder("Laser5")));
            Assert.Equal(Folder("Laser5"), ProfileFolder(f));
            foreach (string type in new[] { "default", "job", "customsheet", "spreadsheets" })
            {
                H.Send(f, new { type, text = type + "5" });
                Assert.True(Directory.Exists(Folder(type + "5")), type);
            }
            // Direct mode: only CNC and laser set the profile's folder; a download goes to the folder of its type.
            Assert.Equal(Folder("Laser5"), ProfileFolder(f));
            H.Ui(() => H.Core(f).PageStartDownload(H.Web.File("sheet5.csv", "a;b")));
            // The csv goes to spreadsheets5 although the profile's folder is still Laser5.
            H.WaitFor(() => File.Exists(Path.Combine(Folder("spreadsheets5"), "sheet5.csv")), "download into the spreadsheets folder");
            H.Send(f, new { type = "cncExport", text = "Cnc5", path = "" });
            Assert.True(Directory.Exists(Folder("Cnc5")));
            Assert.Equal(Folder("Cnc5"), ProfileFolder(f));
            H.Send(f, new { type = "exportPathInformation", cncExportPath = Folder("Info5") });
            // part5.nc lands in Info5, not Cnc5: the folder the page named last wins over the last
            // CNC export's folder.
            H.Ui(() => H.Core(f).PageStartDownload(H.Web.File("part5.nc", "G0")));
            H.WaitFor(() => File.Exists(Path.Combine(Folder("Info5"), "part5.nc")), "download into the CNC folder the page named");

            // In save-as mode every export type sets the profile's folder, not only CNC and laser
            // as in direct mode.
            FrmBrowser s = Open(saveAs: true);
            foreach (string type in new[] { "default", "job", "customsheet", "spreadsheets" })
            {
                H.Send(s, new { type, text = type + "5s" });
                Assert.Equal(Folder(type + "5s"), ProfileFolder(s));
            }
        }

        [Fact]
        public void J5_RelativeAndDotDotFolders_AreRefused()
        {
            FrmBrowser f = Open();
            string before = ProfileFolder(f);
            long mark = H.LogMark();
            // "Cnc/rel" has no root, so it is refused as relative.
            H.Send(f, new { type = "cncExport", text = "x", path = "Cnc/rel" });
            H.Send(f, new { type = "laserExport", text = "x", path = H.Downloads + "/../Laser" });
            H.Send(f, new { type = "exportPathInformation", cncExportPath = "rel" });
            string log = H.LogSince(mark);
            Assert.Contains("REFUSED cncExport path: Cnc/rel", log);
            Assert.Contains("REFUSED laserExport path: " + H.Downloads + "/../Laser", log);
            Assert.Contains("REFUSED exportPathInformation: rel", log);
            // A refused export must leave the profile's folder as it was.
            Assert.Equal(before, ProfileFolder(f));
            // Downloads/../Laser would resolve to Home/Laser, so its absence shows that nothing
            // was created before the refusal.
            Assert.False(Directory.Exists(Path.Combine(H.Home, "Laser")));
        }

        [Fact]
        public void J6_DirectDownload_SavesUnderFreeName_PostsName_RunsPostProcessorPerFile()
        {
            FrmBrowser f = Open();
            string pp = H.PostProcessor("pp6.bat", approve: true);
            Directory.CreateDirectory(Folder("Cnc6"));
            File.WriteAllText(Path.Combine(Folder("Cnc6"), "part_A.nc"), "taken");
            // The export names part.nc; the page downloads the piece part_A.nc, whose name is taken.
            H.Send(f, new { type = "cncExport", text = "Cnc6", path = "", fileName = "part.nc", postProcessCLPath = pp, postProcessArgument = "-in part.nc -x" });
            H.Ui(() => H.Core(f).PageStartDownload(H.Web.File("part_A.nc", "G0 X6")));
            // The export's name part.nc in the argument is replaced by the name the file was saved
            // under, "part_A (1).nc", because part_A.nc was taken.
            Assert.Equal("-in part_A (1).nc -x", H.Args(pp, 1).Single());
            Assert.Equal("G0 X6", File.ReadAllText(Path.Combine(Folder("Cnc6"), "part_A (1).nc")));
            // The file that held the name first is left untouched.
            Assert.Equal("taken", File.ReadAllText(Path.Combine(Folder("Cnc6"), "part_A.nc")));
            // The page is told the export's name, not the downloaded or renamed one.
            Assert.Contains("sb-CncSaveAsFileName:part.nc", H.Posted(f));
            // Two downloads in one go: each file is post-processed once, under its own name.
            H.Send(f, new { type = "cncExport", text = "Cnc6", path = "", fileName = "multi.nc", postProcessCLPath = pp, postProcessArgument = "-in multi.nc" });
            H.Ui(() => { H.Core(f).PageStartDownload(H.Web.File("multi_1.nc", "G0")); H.Core(f).PageStartDownload(H.Web.File("multi_2.nc", "G0")); });
            // This waits for at least three lines, then gives any extra run time to show before
            // the exact list is checked.
            H.Args(pp, 3);
            Thread.Sleep(2000);
            Assert.Equal(new[] { "-in part_A (1).nc -x", "-in multi_1.nc", "-in multi_2.nc" }, File.ReadAllLines(pp + ".args"));
            // The name is posted once per export, not once per downloaded file.
            Assert.Single(H.Posted(f), m => m == "sb-CncSaveAsFileName:multi.nc");
        }

        [Fact]
        public void J7_SaveAsDownload_RenamesGCode_PostsNames_RunsPostProcessorOnSavedFile()
        {
            FrmBrowser f = Open(saveAs: true);
            string pp = H.PostProcessor("pp7.bat", approve: true);
            string chosen = Path.Combine(H.Home, "Chosen7");
            // The argument names the export's default folder and file, which the save-as location
            // replaces.
            H.Send(f, new { type = "cncExport", text = "Cnc7", path = "", fileName = "job.nc", postProcessCLPath = pp,
                postProcessArgument = "-in " + H.Home + "\\Downloads\\Cnc7\\job.nc" });
            // The user saves as saved.nc in another folder (the stand-in saves into the profile's folder).
            H.Ui(() => H.Core(f).Profile.DefaultDownloadFolderPath = chosen);
            H.Ui(() => H.Core(f).PageStartDownload(H.Web.File("saved.nc", "(job.nc)\nG0 X7\nM30 (job)\n")));
            // The folder comes out as "<chosen>\\saved.nc" (the old folder, no trailing separator, is replaced by the new one with it).
            Assert.Equal("-in " + chosen + "\\saved.nc", H.Args(pp, 1).Single().Replace("\\\\", "\\"));
            // Inside the G-code, "(job.nc)" becomes "(saved.nc)" and "M30 (job)" becomes "M30
            // (saved)": both the file name and its stem are renamed.
            Assert.Equal(new[] { "(saved.nc)", "G0 X7", "M30 (saved)" }, File.ReadAllLines(Path.Combine(chosen, "saved.nc")));
            string[] posted = H.Posted(f);
            Assert.Contains("sb-CncSaveAsFileName:saved.nc", posted);
            Assert.Contains("hasLaserExport", posted);
            // The cncExport message posted back carries the folder the user chose.
            JObject folder = JObject.Parse(posted.Single(m => m.Contains("\"type\":\"cncExport\"")));
            Assert.Equal(chosen, Unix((string)folder["message"]));
            // Saved into the export folder itself: the argument's doubled backslashes are still collapsed.
            string same = Path.Combine(H.Downloads, "Cnc7u");
            H.Send(f, new { type = "cncExport", text = "Cnc7u", path = same + "\\", fileName = "job.nc", postProcessCLPath = pp,
                postProcessArgument = "-in '" + same + "\\\\job.nc'" });
            H.Ui(() => H.Core(f).PageStartDownload(H.Web.File("again.nc", "G0")));
            // This is the second run's line. The quotes and the doubled separator in the argument
            // are gone.
            Assert.Equal("-in " + same + "\\again.nc", H.Args(pp, 2)[1]);
            // A laser export that starts before the CNC download completes leaves that download its own export.
            H.Ui(() =>
            {
                H.Send(f, new { type = "cncExport", text = "Cnc7b", path = "", fileName = "b.nc", postProcessCLPath = pp, postProcessArgument = "-in b.nc" });
                H.Core(f).PageStartDownload(H.Web.File("b.nc", "G0"));
                H.Send(f, new { type = "laserExport", text = "Laser7b", path = "", isLaser = true });
                H.Core(f).PageStartDownload(H.Web.File("b.dxf", "0"));
            });
            // The third run still uses b.nc's own argument: the laser export sent in between did
            // not take its place.
            Assert.Equal("-in b.nc", H.Args(pp, 3)[2]);
            H.WaitPosted(f, "sb-CncSaveAsFileName:b.nc");
        }

        [Fact]
        public void J8_FirstUseAsks_YesStoresHash_LaterRunsAskNothing_ChangedProgramAskedAgain()
        {
            string pp = H.PostProcessor("pp8.bat", approve: false);
            // The program was not approved, so this first run must ask.
            CncDownload(Open(), "Cnc8", "a.nc", pp, "a.nc");
            Assert.Contains("wants to run this program", H.Answer(DialogResult.Yes, pp));
            H.Args(pp, 1);
            // The approval is stored as the program's SHA-256 under its path in the settings file.
            Assert.Equal(H.Sha256(pp), (string)JObject.Parse(File.ReadAllText(clsSettings.SettingsPath))["postProcessors"][pp]);
            // A new window decides afresh: the stored approval answers, nothing is asked.
            CncDownload(Open(), "Cnc8", "b.nc", pp, "b.nc");
            H.Args(pp, 2);
            // Appending a line changes the hash, so the stored approval no longer matches.
            File.AppendAllText(pp, "# changed\n");
            long mark = H.LogMark();
            CncDownload(Open(), "Cnc8", "c.nc", pp, "c.nc");
            Assert.Contains("has CHANGED", H.Answer(DialogResult.No, pp));
            H.WaitLog(mark, "post-processor refused by user: " + pp);
            // Still two lines, so the refused program never ran.
            Assert.Equal(2, File.ReadAllLines(pp + ".args").Length);
        }

        [Fact]
        public void J8_MissingProgramWarns_NonProgramRefused_NeitherRuns()
        {
            FrmBrowser f = Open();
            string missing = Path.Combine(H.Root, "gone.exe");
            CncDownload(f, "Cnc8r", "m.nc", missing, "m.nc");
            Assert.Contains("Post-processor program not found", H.Answer(DialogResult.OK, missing));
            string text = H.PostProcessor("pp.txt", approve: true);
            CncDownload(f, "Cnc8r", "t.nc", text, "t.nc");
            Assert.Contains("must be a program (.exe, .bat or .cmd)", H.Answer(DialogResult.OK, text));
            // The Windows download-mark (Zone.Identifier) refusal can't be reached here: Linux files have no alternate streams.
            Thread.Sleep(1000);
            // Absence cannot be polled for, so the sleep above gives a wrongly started run time to
            // write its file.
            Assert.False(File.Exists(text + ".args"));
        }
    }
}
