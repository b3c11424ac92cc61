/*
 * Drives a browser through a provider website to download remittance files, and does all of its
 * work inside the constructor that Main creates. The constructor reads and then deletes a startup
 * info file, fills default file-type filters by transmit mode, creates the upload and download
 * folders, and applies browser registry settings. It then hands control to one of three paths: a
 * form run by Application.Run, a viewer form, or direct driving through AutomateWebsite.
 * AutomateWebsite chains navigate, login, transfer page and download, and each step runs only when
 * the one before it returned true. QuitWebAgent then records the final status and writes the done
 * file.
 */
using System;
using System.IO;
using System.Threading;
using AutoDialog;
using System.Collections;
using System.Windows.Forms;

namespace WebEcs
{
    public class CapitalMain : WebEcsBase
    {
        /// <summary>
        /// Which of these objects exist depends on the path taken in the constructor; the methods
        /// below use only ieDriver.
        /// </summary>
        public IeDriver ieDriver;
        public WebDriver webDriver;
        public WebViewer webViewer;
        public Navinet autoNavinet;
        public WebScript webScript;

        public int iFilesUploaded;
        /// <summary>
        /// Incremented only when AutoFileDownload reports that a file was actually saved.
        /// </summary>
        public int iFilesDownloaded;

        /// <summary>
        /// Defaults to true, which sends the constructor down the form-based path instead of the
        /// viewer or direct driving paths.
        /// </summary>
        public bool bUseNavinet = true;
        public bool bUploadResponse;

        public Hashtable htViewerFileList = new Hashtable();
        public string sViewerFileLink = "";
        public string sViewerFileName = "";

        /// <summary>
        /// Windows Forms needs a single-threaded apartment; because everything runs in the
        /// constructor, Main returns only after the agent has finished.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            new CapitalMain();
        }

        public CapitalMain()
        {
            WriteActivityFile("Capital Blue Cross PA Web ECS Started");
            WriteCaptureFile("Capital Blue Cross PA Web ECS Started", 1);
            WriteCaptureFile("Getting agent startup information from Norrimex", 0);

            if (File.Exists("c:\\norrimex\\ecs\\EcsInfo.ccs")) // If the EcsInfo.ccs is there, read it.  Otherwise, stop.
            {
                GetStartupInformation();
                // The info file is deleted after it is read, so a later run without a fresh file
                // stops in the else branch.
                File.Delete("c:\\norrimex\\ecs\\EcsInfo.ccs");
            }
            else
            {
                WriteCaptureFile("Agent startup script not found", 0);
                // Returning here skips QuitWebAgent, so this run records no final status and
                // writes no done file.
                return;
            }

            // Defaults apply only when the startup info supplied no file types; mode "4" gets the
            // 835 and ".t" filters, and every other mode gets 999, ".arr" and "Acceptance".
            if (alFileTypes.Count == 0)
            {
                if (sTransmitMode.Equals("4"))
                {
                    alFileTypes.Add("835");
                    alFileTypes.Add(".t");
                }
                else
                {
                    alFileTypes.Add("999");
                    alFileTypes.Add(".arr");
                    alFileTypes.Add("Acceptance");
                }
            }

            WriteCaptureFile("Initializing Web Script", 0);
            webScript = new WebScript();

            // The folders are created before the registry download path is set below, so that path
            // points at an existing folder.
            if (!Directory.Exists(webScript.sUploadDirectory)) { Directory.CreateDirectory(webScript.sUploadDirectory); }
            if (!Directory.Exists(webScript.sDownloadDirectory)) { Directory.CreateDirectory(webScript.sDownloadDirectory); }

            // If OS-specific setup fails, all browser work is skipped and control falls straight
            // through to QuitWebAgent.
            if (InitializeOsSpecifics())
            {
                // Pointing the browser's download folder at sDownloadDirectory puts saved files
                // where DownloadRemittanceFiles clears the folder and AutoFileDownload looks for
                // them.
                SetDownloadDirectoryInRegistry(webScript.sDownloadDirectory);
                SetWebsiteAsTrustedSiteInRegistry(webScript.sCapitalHost, webScript.sCapitalDomain);
                SetWebsiteAsTrustedSiteInRegistry(webScript.sCapitalFileHost, webScript.sCapitalDomain);
                SetWebsiteAsTrustedSiteInRegistry(webScript.sNavinetHost, webScript.sNavinetDomain);
                DisableIePopupBlocker();

                if (bUseNavinet)
                {
                    WriteCaptureFile("Initializing Web Driver", 0);
                    webDriver = new WebDriver();
                    webDriver.InitializeCaptureLog(XmlCaptureWriter);
                    autoNavinet = new Navinet(this);

                    // Application.Run blocks until the form closes, and only then does
                    // QuitWebAgent run.
                    Application.Run(autoNavinet);
                }
                else
                {
                    if (CheckIfUsingWebBrowser())
                    {
                        new AutoIePopUp(this, null, "CapitalBcPa.exe", "CapitalBcPc.svchost.exe");
                        new CheckForUserAbort(this, null);
                        WriteCaptureFile("Initializing Web Driver", 0);
                        webDriver = new WebDriver();

                        webDriver.InitializeCaptureLog(XmlCaptureWriter);
                        webViewer = new WebViewer(this);
                        Application.Run(webViewer);
                    }
                    else
                    {
                        // This path needs no message loop: AutomateWebsite runs synchronously on
                        // this thread once ieDriver is created and made visible or hidden.
                        new AutoIePopUp(this, ieDriver);
                        new CheckForUserAbort(this, ieDriver);
                        WriteCaptureFile("Initializing IE driver", 0);
                        ieDriver = new IeDriver();

                        ieDriver.InitializeCaptureLog(XmlCaptureWriter);
                        ieDriver.MakeVisible(CheckIfUsingViewMode());
                        AutomateWebsite();
                    }
                }
            }
            QuitWebAgent();
        }

        /// <summary>
        /// Each step gates the next, so a failed navigation or login ends the run without a logout
        /// attempt, because no session was reached.
        /// </summary>
        public void AutomateWebsite()
        {
            if (NavigateToWebsite())
            {
                if (LoginToWebsite())
                {
                    if (NavigateToTransferPage())
                    {
                        if (sTransmitMode.Equals("4")) //...download remits
                            DownloadRemittanceFiles();
                        // Logout runs whenever the transfer page was reached, even if the download
                        // failed, since the download result is not checked.
                        LogOutFromWebsite();
                    }
                }
            }
        }

        public bool NavigateToWebsite()
        {
            try
            {
                WriteActivityFile("Navigating to URL " + webScript.sWebSecurityUrl);
                WriteCaptureFile("Navigating to URL " + webScript.sWebSecurityUrl, 0);
                // The fixed sleeps give the page time to load before it is inspected, and the
                // certificate page is handled before checking whether the URL loaded at all.
                ieDriver.NavigateToUrl(webScript.sWebSecurityUrl, true);
                Thread.Sleep(1000);
                CheckForIe7SecurityCertificateError(ieDriver);
                if (CheckForUrlNotRetrievedError(ieDriver, webScript.sWebSecurityUrl)) { return false; }
                Thread.Sleep(1000);
                return true;
            }
            catch (Exception x)
            {
                WriteExceptionError("Cannot access '" + webScript.sWebSecurityUrl + "' ", x);
                return false;
            }
        }

        public bool LoginToWebsite()
        {
            try
            {
                // This title check only writes a log line; login continues even if a different
                // page is showing.
                if (ieDriver.GetLocationName().Equals(webScript.sWebSecurityTitle)) WriteCaptureFile("Loaded Login page, now log in", 0);

                WriteActivityFile("Logging in to Capital Blue Cross PA website");
                WriteCaptureFile("Setting login ID edit box '" + webScript.sUserIdEditBox + "' with login ID '" + sUsername + "'", 0);
                ieDriver.SetEditBoxValue(webScript.sUserIdEditBox, sUsername);
                // The password is masked in the capture log, while the login ID is written in
                // full.
                WriteCaptureFile("Setting password edit box '" + webScript.sPasswordEditBox + "' with password '********'", 0);
                ieDriver.SetEditBoxValue(webScript.sPasswordEditBox, sPassword);
                WriteCaptureFile("Clicking button '" + webScript.sLoginButton + "' to log in to website", 0);
                ieDriver.ClickButton(webScript.sLoginButton, true);
                Thread.Sleep(2000);
                string sLocation = ieDriver.GetLocationName();
                WriteCaptureFile(sLocation, 0);
                if (sLocation.Equals(webScript.sWebSecurityTitle)) //...this title means still on login page
                {
                    //...so try to determine reason for login failure
                    if (ieDriver.CheckPageForMessage(webScript.sLoginIdErrorMessage))
                    {
                        WriteActivityFile("Login failed, Login ID is invalid or missing");
                        WriteCaptureFile("Login failed, Login ID is invalid or missing", 0);
                        WriteErrorFile("Login failed, Login ID is invalid or missing", USER_LOGIN_ERROR);
                    }
                    // The three message checks are independent, so a page showing several messages
                    // writes several error entries, and a page showing none still returns false
                    // with no error written.
                    if (ieDriver.CheckPageForMessage(webScript.sPasswordErrorMessage))
                    {
                        WriteActivityFile("Login failed, Password is invalid or missing");
                        WriteCaptureFile("Login failed, Password is invalid or missing", 0);
                        WriteErrorFile("Login failed, Password is invalid or missing", USER_LOGIN_ERROR);
                    }
                    if (ieDriver.CheckPageForMessage(webScript.sInvalidLoginMessage))
                    {
                        WriteActivityFile("Login failed, Login ID and/or Password is invalid");
                        WriteCaptureFile("Login failed, Login ID and/or Password is invalid", 0);
                        WriteErrorFile("Login failed, Login ID and/or Password is invalid", USER_LOGIN_ERROR);
                    }
                    return false;
                }
                else
                {
                    // Any title other than the login title counts as success; matching the
                    // providers title only changes which message is logged.
                    if (sLocation.Equals(webScript.sCapitalProvidersTitle))
                    {
                        WriteActivityFile("Login was successful, loaded Providers page " + sLocation);
                        WriteCaptureFile("Login was successful, loaded Providers page " + sLocation, 0);
                    }
                    else
                        WriteCaptureFile("Login was successful (but success title not seen)", 0);
                    return true;
                }
            }
            catch (Exception x)
            {
                WriteExceptionError("Cannot login to website", x);
                return false;
            }
        }

        public bool NavigateToTransferPage()
        {
            try
            {
                WriteActivityFile("Navigating to URL " + webScript.sCapitalFileTransferUrl);
                WriteCaptureFile("Navigating to URL " + webScript.sCapitalFileTransferUrl, 0);
                ieDriver.NavigateToUrl(webScript.sCapitalFileTransferUrl, true);
                Thread.Sleep(1000);
                if (CheckForUrlNotRetrievedError(ieDriver, webScript.sCapitalFileTransferUrl)) { return false; }
                Thread.Sleep(1000);
                return true;
            }
            catch (Exception x)
            {
                WriteExceptionError("Cannot access '" + webScript.sCapitalFileTransferUrl + "' ", x);
                return false;
            }
        }

        public bool DownloadRemittanceFiles()
        {
            try
            {
                ieDriver.ClickLinkInFrame(webScript.sGetAFileFrameName, webScript.sGetAFileLinkName, true);
                // The folder is emptied after the file view opens and before any download, so
                // files left from an earlier run are not taken as new downloads.
                EmptyFolderOfAllFiles(webScript.sDownloadDirectory);

                // sDownloadFrom and sDownloadThru are read as eight characters in groups of two,
                // two and four, so "12345678" becomes "12/34/5678"; a shorter string makes
                // Substring throw, and the catch turns that into a false return.
                string sDownloadFromText = sDownloadFrom.Substring(0, 2) + "/" + sDownloadFrom.Substring(2, 2) + "/" + sDownloadFrom.Substring(4, 4);
                string sDownloadThruText = sDownloadThru.Substring(0, 2) + "/" + sDownloadThru.Substring(2, 2) + "/" + sDownloadThru.Substring(4, 4);
                ieDriver.SetEditBoxInFrame(webScript.sGetAFileFrameName, webScript.sSearchFromEditBox, sDownloadFromText);
                ieDriver.SetEditBoxInFrame(webScript.sGetAFileFrameName, webScript.sSearchToEditBox, sDownloadThruText);
                ieDriver.SetDropBoxInFrame(webScript.sGetAFileFrameName, webScript.sFileTypeListDropBox, webScript.sAnsi835Selection, true); //...set list box to 835 type
                ieDriver.ClickButtonInFrame(webScript.sGetAFileFrameName, webScript.sSearchButton, true); //...search to create list of available files
                
                ArrayList alDateRange = new ArrayList();
                // The range is built from the same raw eight-character strings and is passed with
                // alFileTypes to filter the rows of the results table.
                GenerateDownloadDateRange(sDownloadFrom, sDownloadThru, alDateRange, 0);

                Hashtable htAvailableRemittanceFilesFound = new Hashtable();
                // The table is filled with file names as keys and download links as values;
                // because Hashtable enumeration order is not defined, files are downloaded in no
                // particular page order.
                ieDriver.GetFileNamesAndLinksFromMultiTableInFrame(webScript.sGetAFileFrameName, alDateRange, alFileTypes, htAvailableRemittanceFilesFound);
                Thread.Sleep(1000);

                WriteCaptureFile("Begin looping through remittance file links for downloading", 0);
                foreach (DictionaryEntry fileInfo in htAvailableRemittanceFilesFound)
                {
                    string sRemittanceFilename = fileInfo.Key.ToString();
                    string sRemittanceLink = fileInfo.Value.ToString();
                    // The base name is everything before the first dot, so "abc.835.txt" gives
                    // "abc"; a name with no dot makes Substring throw, which abandons the
                    // remaining files through the catch.
                    string sBaseFilename = sRemittanceFilename.Substring(0, sRemittanceFilename.IndexOf("."));
                    WriteActivityFile("Attempting to download remittance file '" + sRemittanceFilename + "'");
                    WriteCaptureFile("Attempting to download remittance file '" + sRemittanceFilename + "'", 0);
                    // Navigating to the link starts the browser download, and the five-second
                    // sleep gives the save dialog time to appear before AutoFileDownload handles
                    // it.
                    ieDriver.NavigateToUrl(sRemittanceLink, false);
                    Thread.Sleep(5000);
                    // The constructor performs the wait-and-save itself with a limit argument of
                    // 60, and reports the outcome only through FileDownloaded.
                    AutoFileDownload auto = new AutoFileDownload(this, webScript.sDownloadDirectory, sRemittanceFilename, sBaseFilename, 60);
                    if (auto.FileDownloaded)
                    {
                        WriteActivityFile("ECS report file '" + sRemittanceFilename + "' downloaded");
                        iFilesDownloaded++;
                        WriteCaptureFile(iFilesDownloaded + " Files have now been downloaded", 0);
                        Thread.Sleep(2000);
                    }

                }
            }
            catch (Exception x)
            {
                // An exception at any point stops the loop and leaves later files undownloaded;
                // files already saved stay counted in iFilesDownloaded.
                WriteExceptionError("Cannot complete file download", x);
                return false;
            }
            return true;
        }

        public bool LogOutFromWebsite()
        {
            try
            {
                WriteActivityFile("Logging out from Capital Blue Cross PA website");
                WriteCaptureFile("clicking on link " + webScript.sLogOutLinkName + " to log out from website", 0);
                // The logout link sits inside a named frame, so it is clicked through the frame
                // rather than by navigating to a URL.
                ieDriver.ClickLinkInFrame(webScript.sLogOutFrameName, webScript.sLogOutLinkName, false);
                Thread.Sleep(1000);
                return true;
            }
            catch (Exception x)
            {
                WriteExceptionError("Accessing " + webScript.sLogOutUrl + " to log out from website", x);
                return false;
            }
        }

        public void QuitWebAgent()
        {
            // The final status depends only on whether the error file exists, so any step that
            // wrote that file, during this run or before it, marks the run as not finished
            // successfully.
            if (File.Exists("c:\\norrimex\\ecs\\WebEcsError.ccs")) WriteCaptureFile("Capital BC PA Web Agent Did NOT Finish Successfully", 2);
            else WriteCaptureFile("Capital BC PA Web Agent Finished Successfully", 2);
            WriteDoneFile();
        }

    }
}
