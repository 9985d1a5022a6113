namespace Fiddler{
    using System.Diagnostics;

    /// <summary>
    /// Clears the current user's WinINET cookies or temporary internet files through Windows' Internet Options
    /// </summary>
    public static class WinINETCache
    {
        public static void ClearCookies()
        {
            ClearMyTracksByProcess(2);
        }

        public static void ClearFiles()
        {
            ClearMyTracksByProcess(8);
        }

        private static void ClearMyTracksByProcess(int iWhat)
        {
            // Waits for rundll32 to exit, so callers return, and can report the clearing, only
            // after it finished.
            using (Process oProcess = Process.Start("rundll32.exe", "InetCpl.cpl,ClearMyTracksByProcess " + iWhat))
            {
                oProcess.WaitForExit();
            }
        }
    }
}
