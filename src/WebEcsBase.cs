/*
 * Holds the settings read from the host's EcsInfo.ccs startup file and the helpers every web agent
 * uses to report: an appended activity log, an appended error file with numeric codes, an XML
 * capture log shared across threads, and a done file. It also opens Internet Explorer's per-user
 * registry keys, edits download, trusted-site and pop-up settings through them, and checks the
 * loaded page for the certificate and unreachable-site cases. GetStartupInformation fills the
 * fields, InitializeOsSpecifics must succeed before the registry setters, and capture level 1 must
 * come before any other capture call.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using Microsoft.Win32;

namespace WebEcs
{
    // What the web agents share: the host's files, IE's registry settings and page checks.
    public class WebEcsBase
    {
        /// <summary>
        /// The code leads each line of the error file, as in '2 Login failed, ...'.
        /// </summary>
        public const int WEB_AGENT_ERROR = 1;
        public const int USER_LOGIN_ERROR = 2;

        /// <summary>
        /// These stay empty for any key the startup file lacks.
        /// </summary>
        public string sUsername = "", sPassword = "", sTransmitMode = "", sDownloadFrom = "", sDownloadThru = "", sWebBrowser = "", sViewMode = "";
        public ArrayList alFileTypes = new ArrayList();
        public XmlTextWriter XmlCaptureWriter;
        public RegistryKey rkIeMain, rkIeDomains, rkIeNewWindows;

        public void GetStartupInformation()
        {
            try
            {
                Hashtable htInfo = new Hashtable();
                // Each line is split at its first '=' and both sides are trimmed, so
                // 'Password=a=b' gives 'a=b'. Lines without '=' are skipped, and a repeated key
                // keeps its last value.
                foreach (string sLine in File.ReadAllLines("c:\\norrimex\\ecs\\EcsInfo.ccs"))
                    if (sLine.Contains("=")) htInfo[sLine.Split('=')[0].Trim()] = sLine.Substring(sLine.IndexOf('=') + 1).Trim();
                // Adding to an empty string turns a missing key's null into an empty string.
                sUsername = "" + htInfo["Username"];
                sPassword = "" + htInfo["Password"];
                sTransmitMode = "" + htInfo["TransmitMode"];
                sDownloadFrom = "" + htInfo["DownloadFrom"];
                sDownloadThru = "" + htInfo["DownloadThru"];
                sWebBrowser = "" + htInfo["WebBrowser"];
                sViewMode = "" + htInfo["ViewMode"];
                // ' 999 ,.arr' gives '999' and '.arr'; blank entries are dropped.
                foreach (string sType in ("" + htInfo["FileTypes"]).Split(','))
                    if (sType.Trim() != "") alFileTypes.Add(sType.Trim());
            }
            catch (Exception x)
            {
                // A missing or unreadable file is only logged, and the fields keep whatever was
                // read before the failure.
                WriteExceptionError("Cannot read agent startup information", x);
            }
        }

        public bool CheckIfUsingWebBrowser()
        {
            // Any case of 'Y' counts, but 'yes' does not.
            return sWebBrowser.ToUpper() == "Y";
        }

        public bool CheckIfUsingViewMode()
        {
            return sViewMode.ToUpper() == "Y";
        }

        public void WriteActivityFile(string sText)
        {
            // Each line starts with the local time as MM/dd/yyyy HH:mm:ss.
            File.AppendAllText("c:\\norrimex\\ecs\\WebEcsActivity.ccs", DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss ") + sText + Environment.NewLine);
        }

        // Level 1 starts the capture log, 0 adds an entry, 2 adds the last entry and ends the log.
        public void WriteCaptureFile(string sText, int iLevel)
        {
            // Level 1 replaces any earlier writer and truncates the file. A level 0 or 2 call
            // before any level 1 call locks a null writer and throws.
            if (iLevel == 1)
            {
                XmlCaptureWriter = new XmlTextWriter(new FileStream("c:\\norrimex\\ecs\\WebEcsCapture.xml", FileMode.Create, FileAccess.Write, FileShare.ReadWrite), Encoding.UTF8);
                XmlCaptureWriter.Formatting = Formatting.Indented;
                XmlCaptureWriter.WriteStartElement("WebEcsCapture");
            }
            WriteCaptureEntry(XmlCaptureWriter, sText);
            // Closing under the same lock as WriteCaptureEntry stops the log from closing in the
            // middle of an entry from another thread. After level 2, further entries fail on the
            // closed writer.
            if (iLevel == 2) lock (XmlCaptureWriter) XmlCaptureWriter.Close();
        }

        public static void WriteCaptureEntry(XmlTextWriter xmlWriter, string sText)
        {
            // The lock is taken on the writer itself, so callers on the watcher threads and the
            // main run never interleave entries. Flush puts each entry on disk at once.
            lock (xmlWriter)
            {
                xmlWriter.WriteStartElement("Entry");
                xmlWriter.WriteAttributeString("Time", DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"));
                xmlWriter.WriteString(sText);
                xmlWriter.WriteEndElement();
                xmlWriter.Flush();
            }
        }

        public void WriteErrorFile(string sText, int iErrorCode)
        {
            // Lines are appended, so several errors in one run stay in order.
            File.AppendAllText("c:\\norrimex\\ecs\\WebEcsError.ccs", iErrorCode + " " + sText + Environment.NewLine);
        }

        public void WriteExceptionError(string sText, Exception x)
        {
            WriteCaptureFile(sText + ": " + x.Message, 0);
            WriteErrorFile(sText + ": " + x.Message, WEB_AGENT_ERROR);
        }

        public void WriteDoneFile()
        {
            // The file is overwritten each run. The tests treat a non-empty done file as a
            // finished run, and the abort path writes it just before exiting.
            File.WriteAllText("c:\\norrimex\\ecs\\WebEcsDone.ccs", DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"));
        }

        public bool InitializeOsSpecifics()
        {
            try
            {
                // CreateSubKey opens the key, or creates it when missing, and returns it writable.
                rkIeMain = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Internet Explorer\\Main");
                rkIeNewWindows = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Internet Explorer\\New Windows");
                rkIeDomains = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\ZoneMap\\Domains");
                return true;
            }
            catch (Exception x)
            {
                WriteExceptionError("Cannot open Internet Explorer registry settings", x);
                return false;
            }
        }

        public void SetDownloadDirectoryInRegistry(string sDirectory)
        {
            // The keys stay null until InitializeOsSpecifics succeeds.
            rkIeMain.SetValue("Default Download Directory", sDirectory);
        }

        // Zone 2: trusted sites.
        public void SetWebsiteAsTrustedSiteInRegistry(string sHost, string sDomain)
        {
            // Host 'www' and domain 'example.com' give the key Domains\example.com\www with value
            // '*' set to 2, which applies to every protocol.
            rkIeDomains.CreateSubKey(sDomain + "\\" + sHost).SetValue("*", 2);
        }

        public void DisableIePopupBlocker()
        {
            rkIeNewWindows.SetValue("PopupMgr", "no");
        }

        public void CheckForIe7SecurityCertificateError(IeDriver ieDriver)
        {
            // The title must match exactly; any other wording passes through untouched.
            if (ieDriver.GetLocationName() == "Certificate Error: Navigation Blocked")
            {
                WriteCaptureFile("Security certificate error page, continuing to website", 0);
                ieDriver.ClickLinkInFrame(null, "Continue to this website (not recommended).", true);
            }
        }

        public bool CheckForUrlNotRetrievedError(IeDriver ieDriver, string sUrl)
        {
            // This is a text search of the entity-decoded page. On a hit the message goes to the
            // activity, capture and error files, and the true result lets the caller stop.
            if (!ieDriver.CheckPageForMessage("cannot display the webpage")) return false;
            string sMessage = "URL '" + sUrl + "' was not retrieved";
            WriteActivityFile(sMessage);
            WriteCaptureFile(sMessage, 0);
            WriteErrorFile(sMessage, WEB_AGENT_ERROR);
            return true;
        }

        public void EmptyFolderOfAllFiles(string sFolder)
        {
            // Only top-level files are deleted; subfolders and their contents stay.
            foreach (string sFile in Directory.GetFiles(sFolder)) File.Delete(sFile);
        }

        // Each day from sFrom through sThru (MMDDYYYY); format 0 is MM/dd/yyyy, as the site lists dates.
        public void GenerateDownloadDateRange(string sFrom, string sThru, ArrayList alDateRange, int iFormat)
        {
            string[] saDateFormats = { "MM/dd/yyyy" };
            // Both ends are inclusive: '03142024' to '03172024' adds 03/14/2024 through
            // 03/17/2024, four entries. A from date after thru adds none, a date such as '031424'
            // fails to parse and throws, and an iFormat other than 0 throws
            // IndexOutOfRangeException.
            DateTime dtThru = DateTime.ParseExact(sThru, "MMddyyyy", CultureInfo.InvariantCulture);
            for (DateTime dtDay = DateTime.ParseExact(sFrom, "MMddyyyy", CultureInfo.InvariantCulture); dtDay <= dtThru; dtDay = dtDay.AddDays(1))
                alDateRange.Add(dtDay.ToString(saDateFormats[iFormat], CultureInfo.InvariantCulture));
        }
    }
}
