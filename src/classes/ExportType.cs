namespace ElraRex.classes
{
    /// <summary>The kind of export the web app asked for last; each kind keeps its own folder.</summary>
    public enum ExportType
    {
        None,
        cncExport,
        laserExport,
        sbDefaults,
        customSheet,
        jobs,
        spreadsheets
    }
}
