// STAND-IN for the Capital Blue Cross PA provider website: the pages WebScript names, with Get A File
// listing the files of its folder. Run: CapitalSite.exe <prefix> <username> <password> <folder>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

public class CapitalSite
{
    private HttpListener listener = new HttpListener();
    private HashSet<string> sessions = new HashSet<string>();
    private string sUsername, sPassword, sFolder;

    public static void Main(string[] args)
    {
        new CapitalSite(args[0], args[1], args[2], args[3]);
        Thread.Sleep(Timeout.Infinite);
    }

    public CapitalSite(string sPrefix, string sUsername, string sPassword, string sFolder)
    {
        this.sUsername = sUsername;
        this.sPassword = sPassword;
        this.sFolder = sFolder;
        listener.Prefixes.Add(sPrefix.TrimEnd('/') + "/");
        listener.Start();
        new Thread(delegate ()
        {
            while (listener.IsListening)
                try { Serve(listener.GetContext()); }
                catch (Exception x) { Console.WriteLine(x.Message); }
        }) { IsBackground = true }.Start();
    }

    public void Stop()
    {
        listener.Close();
    }

    private static string LoginPage(string sMessage)
    {
        return "<title>Capital Blue Cross Provider Login</title>" + sMessage + "<form action=\"/login\"><input name=\"userId\"><input type=\"password\" name=\"password\">"
            + "<input type=\"submit\" name=\"login\" value=\"Log In\"></form>";
    }

    private void Serve(HttpListenerContext context)
    {
        HttpListenerResponse response = context.Response;
        string sPath = context.Request.Url.AbsolutePath, sHtml;
        Func<string, string> Query = sName => context.Request.QueryString[sName] ?? "";
        string sFile = Path.Combine(sFolder, Path.GetFileName(Query("name")));
        Cookie cookie = context.Request.Cookies["session"];
        if (sPath == "/login" && Query("login") != "")
        {
            sHtml = "<title>Capital Blue Cross Providers</title>Welcome";
            if (Query("userId") == "") sHtml = LoginPage("Please enter your Login ID.");
            else if (Query("password") == "") sHtml = LoginPage("Please enter your Password.");
            else if (Query("userId") != sUsername || Query("password") != sPassword) sHtml = LoginPage("Your Login ID and/or Password is invalid.");
            else
            {
                cookie = new Cookie("session", Guid.NewGuid().ToString("N"), "/");
                sessions.Add(cookie.Value);
                response.AppendCookie(cookie);
            }
        }
        else if (cookie == null || !sessions.Contains(cookie.Value) || sPath == "/login") sHtml = LoginPage("");
        else if (sPath == "/logout" && sessions.Remove(cookie.Value)) sHtml = LoginPage("You have logged out.");
        else if (sPath == "/transfer") sHtml = "<title>File Transfer</title><frameset rows=\"60,*\"><frame name=\"menu\" src=\"/menu\"><frame name=\"main\" src=\"/main\"></frameset>";
        else if (sPath == "/menu") sHtml = "<a href=\"/logout\" target=\"_top\">Log Out</a>";
        else if (sPath == "/main" && Directory.Exists(sFolder)) sHtml = "<a href=\"/getafile\">Get A File</a>";
        else if (sPath == "/getafile") sHtml = "<form action=\"/getafile\"><input name=\"fromDate\"><input name=\"toDate\"><select name=\"fileType\"><option>All</option>"
            + "<option>ANSI 835</option></select><input type=\"submit\" name=\"search\" value=\"Search\"></form>" + (Query("search") == "" ? "" : FileTables(Query("fromDate"), Query("toDate")));
        else if (sPath == "/file" && File.Exists(sFile))
        {
            response.AddHeader("Content-Disposition", "attachment; filename=\"" + Path.GetFileName(sFile) + "\"");
            sHtml = null;
        }
        else sHtml = "Not found";
        byte[] baBody = sHtml == null ? File.ReadAllBytes(sFile) : Encoding.UTF8.GetBytes(sHtml);
        response.OutputStream.Write(baBody, 0, baBody.Length);
        response.Close();
    }

    // A table for each file last written from sFrom through sTo.
    private string FileTables(string sFrom, string sTo)
    {
        StringBuilder sbTables = new StringBuilder();
        CultureInfo ciDates = CultureInfo.InvariantCulture;
        DateTime dtFrom = DateTime.ParseExact(sFrom, "MM/dd/yyyy", ciDates), dtTo = DateTime.ParseExact(sTo, "MM/dd/yyyy", ciDates);
        foreach (string sFile in Directory.GetFiles(sFolder))
        {
            DateTime dtFile = File.GetLastWriteTime(sFile).Date;
            if (dtFile < dtFrom || dtFile > dtTo) continue;
            sbTables.Append("<table><tr><td><a href=\"/file?name=" + Uri.EscapeDataString(Path.GetFileName(sFile)) + "\">" + WebUtility.HtmlEncode(Path.GetFileName(sFile))
                + "</a></td><td>" + dtFile.ToString("MM/dd/yyyy", ciDates) + "</td></tr></table>");
        }
        return sbTables.ToString();
    }
}
