/*
 * Collects the addresses, page titles, element names and messages the agent matches on the
 * provider site, so the page-driving code refers to fields instead of literal strings.
 */
using System;

namespace WebEcs
{
    // The provider website's pages and names. CAPITAL_SITE sets its address (else the insurer's own).
    public class WebScript
    {
        /// <summary>
        /// This is read when the object is built, so CAPITAL_SITE must be set first and without a
        /// trailing slash, because the paths are appended directly.
        /// </summary>
        public string sCapitalSite = Environment.GetEnvironmentVariable("CAPITAL_SITE") ?? "https://www.capbluecross.com";
        public string sUploadDirectory = "c:\\norrimex\\ecs\\upload";
        public string sDownloadDirectory = "c:\\norrimex\\ecs\\download";

        public string sCapitalHost = "www", sCapitalFileHost = "provider", sCapitalDomain = "capbluecross.com";
        public string sNavinetHost = "navinet", sNavinetDomain = "navimedix.com";

        public string sWebSecurityUrl, sCapitalFileTransferUrl, sLogOutUrl;
        public string sWebSecurityTitle = "Capital Blue Cross Provider Login";
        public string sUserIdEditBox = "userId", sPasswordEditBox = "password", sLoginButton = "login";
        public string sLoginIdErrorMessage = "Please enter your Login ID";
        public string sPasswordErrorMessage = "Please enter your Password";
        public string sInvalidLoginMessage = "Your Login ID and/or Password is invalid";
        public string sCapitalProvidersTitle = "Capital Blue Cross Providers";

        public string sGetAFileFrameName = "main";
        public string sGetAFileLinkName = "Get A File";
        public string sSearchFromEditBox = "fromDate", sSearchToEditBox = "toDate", sSearchButton = "search";
        public string sFileTypeListDropBox = "fileType", sAnsi835Selection = "ANSI 835";
        public string sLogOutFrameName = "menu", sLogOutLinkName = "Log Out";

        public WebScript()
        {
            sWebSecurityUrl = sCapitalSite + "/login";
            sCapitalFileTransferUrl = sCapitalSite + "/transfer";
            sLogOutUrl = sCapitalSite + "/logout";
        }
    }
}
