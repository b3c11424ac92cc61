// STAND-IN for Internet Explorer's automation object, which no Linux machine has: pages over HTTP with
// cookies, DOM by HtmlAgilityPack, frames by name. A click follows a link, or submits a button's form
// (GET), into its frame (target="_top": the whole window). Attachments go to the folder that IE's
// "Default Download Directory" names. A failed request leaves the "cannot display the webpage" page.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Mime;
using System.Threading;
using HtmlAgilityPack;
using Microsoft.Win32;

public class InternetExplorer
{
    /// <summary>
    /// Setting Visible shows or hides nothing in this stub, unlike Internet Explorer, where it
    /// shows or hides the browser window.
    /// </summary>
    public bool Visible;
    public string LocationName = "";
    public volatile bool Busy;
    public HtmlDocument Document = new HtmlDocument();
    private Dictionary<string, HtmlDocument> frames = new Dictionary<string, HtmlDocument>();
    private CookieContainer cookies = new CookieContainer();

    public HtmlDocument GetFrame(string sName)
    {
        HtmlDocument doc;
        frames.TryGetValue(sName, out doc);
        return doc;
    }

    public void Navigate(string sUrl)
    {
        Start(null, sUrl);
    }

    public void Click(HtmlNode node)
    {
        HtmlNode form = node.Name == "a" ? null : node.SelectSingleNode("ancestor::form");
        string sFrame = null, sUrl = node.GetAttributeValue("href", "");
        foreach (KeyValuePair<string, HtmlDocument> frame in frames)
            if (frame.Value == node.OwnerDocument) sFrame = frame.Key;
        if ((form ?? node).GetAttributeValue("target", "") == "_top") sFrame = null;
        if (form != null)
        {
            sUrl = form.GetAttributeValue("action", "").Split('?')[0] + "?";
            foreach (HtmlNode field in form.SelectNodes(".//input[@name]|.//select[@name]"))
            {
                if (field.GetAttributeValue("type", "") == "submit" && field != node) continue;
                HtmlNode option = field.SelectSingleNode("option[@selected]") ?? field.SelectSingleNode("option");
                string sValue = option == null ? field.GetAttributeValue("value", "") : option.GetAttributeValue("value", option.InnerText.Trim());
                sUrl += Uri.EscapeDataString(field.GetAttributeValue("name", "")) + "=" + Uri.EscapeDataString(sValue) + "&";
            }
        }
        Start(sFrame, sUrl);
    }

    /// <summary>
    /// Quit here only clears the page, frames and cookies and leaves the object usable, unlike
    /// Internet Explorer, where Quit closes the browser.
    /// </summary>
    public void Quit()
    {
        frames.Clear();
        Document = new HtmlDocument();
        LocationName = "";
        cookies = new CookieContainer();
    }

    private void Start(string sFrame, string sUrl)
    {
        Busy = true;
        new Thread(delegate () { Load(sFrame, sUrl); Busy = false; }) { IsBackground = true }.Start();
    }

    private void Load(string sFrame, string sUrl)
    {
        HtmlDocument doc = new HtmlDocument();
        try
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(sUrl);
            request.CookieContainer = cookies;
            WebResponse response;
            try { response = request.GetResponse(); }
            catch (WebException x) when (x.Response != null) { response = x.Response; }
            using (response)
            {
                string sDisposition = response.Headers["Content-Disposition"];
                if (sDisposition != null && sDisposition.StartsWith("attachment"))
                {
                    string sFolder = (string)Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Internet Explorer\\Main", "Default Download Directory", "");
                    MemoryStream msFile = new MemoryStream();
                    response.GetResponseStream().CopyTo(msFile);
                    File.WriteAllBytes(Path.Combine(sFolder, new ContentDisposition(sDisposition).FileName), msFile.ToArray());
                    return;
                }
                doc.Load(response.GetResponseStream());
                // As in IE's DOM, links, frames and forms give absolute addresses.
                foreach (HtmlNode node in doc.DocumentNode.SelectNodes("//a[@href]|//frame|//form") ?? new HtmlNodeCollection(null))
                {
                    string sAttribute = node.Name == "a" ? "href" : node.Name == "form" ? "action" : "src";
                    node.SetAttributeValue(sAttribute, new Uri(response.ResponseUri, node.GetAttributeValue(sAttribute, "")).AbsoluteUri);
                }
            }
        }
        catch (Exception)
        {
            doc.LoadHtml("<title>Internet Explorer cannot display the webpage</title>Internet Explorer cannot display the webpage");
        }
        if (sFrame != null) frames[sFrame] = doc;
        else
        {
            frames.Clear();
            Document = doc;
            LocationName = (doc.DocumentNode.SelectSingleNode("//title") ?? doc.CreateTextNode()).InnerText.Trim();
        }
        foreach (HtmlNode frame in doc.DocumentNode.SelectNodes("//frame[@name]") ?? new HtmlNodeCollection(null))
            Load(frame.GetAttributeValue("name", ""), frame.GetAttributeValue("src", ""));
    }
}
