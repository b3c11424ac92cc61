/*
 * Lets the agent find page elements by name, XPath or link text, fill them in and click them, each
 * call optionally blocking until the load it started ends. Every lookup goes through FindElement,
 * which reads the whole page or a named frame and throws when nothing matches, so a missing
 * element stops the caller with an exception. InitializeCaptureLog must run before the file-table
 * scan, which logs each file it finds.
 */
using System;
using System.Collections;
using System.Threading;
using System.Xml;
using HtmlAgilityPack;

namespace WebEcs
{
    // Drives Internet Explorer. A null frame is the whole window; bWait waits for the page to load.
    public class IeDriver
    {
        public InternetExplorer ie = new InternetExplorer();
        public XmlTextWriter xmlCaptureWriter;

        public void InitializeCaptureLog(XmlTextWriter xmlWriter)
        {
            xmlCaptureWriter = xmlWriter;
        }

        public void MakeVisible(bool bVisible)
        {
            ie.Visible = bVisible;
        }

        public void Quit()
        {
            ie.Quit();
        }

        public void NavigateToUrl(string sUrl, bool bWait)
        {
            ie.Navigate(sUrl);
            WaitForPage(bWait);
        }

        public string GetLocationName()
        {
            return ie.LocationName;
        }

        public bool CheckPageForMessage(string sMessage)
        {
            return HtmlEntity.DeEntitize(ie.Document.DocumentNode.InnerText).Contains(sMessage);
        }

        public void SetEditBoxValue(string sName, string sValue)
        {
            SetEditBoxInFrame(null, sName, sValue);
        }

        public void ClickButton(string sName, bool bWait)
        {
            ClickButtonInFrame(null, sName, bWait);
        }

        public void SetEditBoxInFrame(string sFrame, string sName, string sValue)
        {
            // Only the DOM value attribute changes, and a later click reads it from there. sName
            // sits inside single quotes in the XPath, so it must not contain one.
            FindElement(sFrame, "//input[@name='" + sName + "']").SetAttributeValue("value", sValue);
        }

        public void SetDropBoxInFrame(string sFrame, string sName, string sOption, bool bWait)
        {
            HtmlNode option = FindElement(sFrame, "//select[@name='" + sName + "']/option[normalize-space(.)='" + sOption + "']");
            // Clearing every sibling first leaves exactly one selected option. Setting the
            // attribute starts no load, so the wait only covers a load already under way.
            foreach (HtmlNode other in option.ParentNode.SelectNodes("option")) other.Attributes.Remove("selected");
            option.SetAttributeValue("selected", "selected");
            WaitForPage(bWait);
        }

        public void ClickButtonInFrame(string sFrame, string sName, bool bWait)
        {
            // The union matches an input or a button with that name, and the first match in
            // document order is clicked.
            ie.Click(FindElement(sFrame, "//input[@name='" + sName + "']|//button[@name='" + sName + "']"));
            WaitForPage(bWait);
        }

        public void ClickLinkInFrame(string sFrame, string sLinkText, bool bWait)
        {
            ie.Click(FindElement(sFrame, "//a[normalize-space(.)='" + sLinkText + "']"));
            WaitForPage(bWait);
        }

        // File name -> link, for each table row with a listed date and a file name of a listed type.
        public void GetFileNamesAndLinksFromMultiTableInFrame(string sFrame, ArrayList alDates, ArrayList alFileTypes, Hashtable htFiles)
        {
            // Passing '/' only checks that the frame is loaded. The absolute path then searches
            // the whole frame, and a frame with no links gives an empty loop.
            foreach (HtmlNode link in FindElement(sFrame, "/").SelectNodes("//table//tr/td//a[@href]") ?? new HtmlNodeCollection(null))
            {
                string sFileName = HtmlEntity.DeEntitize(link.InnerText).Trim();
                bool bInRange = false, bOfType = false;
                // A row counts when any of its trimmed cells exactly equals a listed date, such as
                // '03/14/2024'. A type counts as a substring, so '.835' matches 'remit1.835'. A
                // file name seen twice keeps its last link.
                foreach (HtmlNode cell in link.SelectNodes("ancestor::tr[1]/td")) bInRange |= alDates.Contains(cell.InnerText.Trim());
                foreach (string sType in alFileTypes) bOfType |= sFileName.Contains(sType);
                if (!bInRange || !bOfType) continue;
                htFiles[sFileName] = link.GetAttributeValue("href", "");
                WebEcsBase.WriteCaptureEntry(xmlCaptureWriter, "Found file '" + sFileName + "'");
            }
        }

        /// <summary>
        /// Polls every 100 ms with no time limit. It relies on Busy already being true when
        /// Navigate or Click returns; otherwise it would return before the load begins.
        /// </summary>
        private void WaitForPage(bool bWait)
        {
            while (bWait && ie.Busy) Thread.Sleep(100);
        }

        private HtmlNode FindElement(string sFrame, string sXPath)
        {
            HtmlDocument doc = sFrame == null ? ie.Document : ie.GetFrame(sFrame);
            HtmlNode node = doc == null ? null : doc.DocumentNode.SelectSingleNode(sXPath);
            if (node == null) throw new Exception("'" + sXPath + "' not found in frame '" + sFrame + "'");
            return node;
        }
    }
}
