/*
 * Three guards for an agent run. The first blocks in its constructor until a matching file
 * appears. The other two start background threads that poll for the rest of the process: one
 * closes dialog boxes and one waits for an abort request. Problems are reported through
 * CapitalMain's capture log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using WebEcs;

namespace AutoDialog
{
    // Waits up to iSeconds for a file starting with sBaseName in sFolder.
    public class AutoFileDownload
    {
        public bool FileDownloaded;

        public AutoFileDownload(CapitalMain main, string sFolder, string sFileName, string sBaseName, int iSeconds)
        {
            // The check runs before each 500 ms sleep, so iSeconds 0 still checks once. Any file
            // whose name starts with sBaseName counts, whatever follows.
            DateTime dtGiveUp = DateTime.Now.AddSeconds(iSeconds);
            while (!(FileDownloaded = Directory.GetFiles(sFolder, sBaseName + "*").Length > 0) && DateTime.Now < dtGiveUp) Thread.Sleep(500);
            if (!FileDownloaded) main.WriteCaptureFile("File '" + sFileName + "' was not downloaded in " + iSeconds + " seconds", 0);
        }
    }

    // While the agent runs, closes the dialog windows of the named processes (default: IE).
    public class AutoIePopUp
    {
        [DllImport("user32.dll")] static extern IntPtr FindWindowEx(IntPtr hParent, IntPtr hAfter, string sClass, string sTitle);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWindow, out int iProcessId);
        [DllImport("user32.dll")] static extern bool PostMessage(IntPtr hWindow, uint iMessage, IntPtr wParam, IntPtr lParam);

        public AutoIePopUp(CapitalMain main, IeDriver driver, params string[] saProcessNames)
        {
            // A name may carry an extension, which is removed before it is compared with process
            // names.
            if (saProcessNames.Length == 0) saProcessNames = new string[] { "iexplore" };
            new Thread(delegate ()
            {
                try
                {
                    // Each second this walks all top-level windows of the system dialog class
                    // #32770 and posts a close message to those owned by a watched process,
                    // without waiting for them to close.
                    for (int iProcessId; ; Thread.Sleep(1000))
                        for (IntPtr hDialog = FindWindowEx(IntPtr.Zero, IntPtr.Zero, "#32770", null); hDialog != IntPtr.Zero; hDialog = FindWindowEx(IntPtr.Zero, hDialog, "#32770", null))
                            if (GetWindowThreadProcessId(hDialog, out iProcessId) > 0 && Array.Exists(saProcessNames, sName => Path.GetFileNameWithoutExtension(sName) == Process.GetProcessById(iProcessId).ProcessName))
                                PostMessage(hDialog, 0x0010, IntPtr.Zero, IntPtr.Zero); //...WM_CLOSE
                }
                catch (Exception x)
                {
                    // Any exception, such as a watched process exiting during the lookup, ends the
                    // watch for the rest of the run.
                    main.WriteCaptureFile("Pop-up windows are not watched: " + x.Message, 0);
                }
            }) { IsBackground = true }.Start();
        }
    }

    // Ends the run when the host writes WebEcsAbort.ccs.
    public class CheckForUserAbort
    {
        public CheckForUserAbort(CapitalMain main, IeDriver driver)
        {
            new Thread(delegate ()
            {
                while (!File.Exists("c:\\norrimex\\ecs\\WebEcsAbort.ccs")) Thread.Sleep(1000);
                // The file is deleted first so the next run does not abort at once. The capture
                // log is then closed with level 2 before the done file is written and the process
                // exits with code 1.
                File.Delete("c:\\norrimex\\ecs\\WebEcsAbort.ccs");
                main.WriteErrorFile("Agent aborted by user", WebEcsBase.WEB_AGENT_ERROR);
                main.WriteCaptureFile("Agent aborted by user", 2);
                // When driver is null, main's driver is used, and when both are null the browser
                // is left alone.
                IeDriver browser = driver ?? main.ieDriver;
                if (browser != null) browser.Quit();
                main.WriteDoneFile();
                Environment.Exit(1);
            }) { IsBackground = true }.Start();
        }
    }
}
