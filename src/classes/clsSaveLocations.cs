namespace ElraRex.classes
{
    /// <summary>The folder of each export type; null while the web app has not named one.</summary>
    public class clsSaveLocations
    {
        public string primary;
        public string cncExport;
        public string laser;
        public string defaults;
        public string jobs;
        public string customSheets;
        public string spreadsheets;
    }
}
