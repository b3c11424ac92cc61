/*
 * xUnit tests that run the whole agent against a local test site. Each test gets a fresh temporary
 * working folder and a free port for CAPITAL_SITE, posts files with chosen dates into the site's
 * folder, and writes the startup file. It then checks the host files the agent leaves in the ecs
 * folder. Dispose stops the site and removes the work folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using WebEcs;
using Xunit;

// The tests share the current folder and the registry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CapitalMainTests : IDisposable
{
    private string sStartFolder = Directory.GetCurrentDirectory();
    /// <summary>
    /// A new GUID for each test instance keeps the site folders of different tests apart.
    /// </summary>
    private string sWorkFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private CapitalSite site;

    public CapitalMainTests()
    {
        Directory.CreateDirectory(Path.Combine(sWorkFolder, "site"));
        Directory.SetCurrentDirectory(sWorkFolder);
        // Port 0 lets the system pick a free port. The listener is stopped at once so the site can
        // bind that port later, and until then nothing answers there, which the unreachable-site
        // test relies on.
        TcpListener unusedPort = new TcpListener(IPAddress.Loopback, 0);
        unusedPort.Start();
        Environment.SetEnvironmentVariable("CAPITAL_SITE", "http://localhost:" + ((IPEndPoint)unusedPort.LocalEndpoint).Port);
        unusedPort.Stop();
    }

    public void Dispose()
    {
        if (site != null) site.Stop();
        Directory.SetCurrentDirectory(sStartFolder);
        Directory.Delete(sWorkFolder, true);
    }

    private static string Ecs(string sName)
    {
        // A missing file reads as an empty string, so assertions need no existence check.
        return File.Exists("c:\\norrimex\\ecs\\" + sName) ? File.ReadAllText("c:\\norrimex\\ecs\\" + sName) : "";
    }

    private static void PostFile(string sName, int iDay)
    {
        // The content equals the name, so downloads can be compared with it. The last-write date,
        // March iDay 2024, is the date the site lists for the file.
        File.WriteAllText("site/" + sName, sName);
        File.SetLastWriteTime("site/" + sName, new DateTime(2024, 3, iDay));
    }

    private void RunAgent(string sEcsInfo, bool bStartSite = true)
    {
        if (bStartSite) site = new CapitalSite(Environment.GetEnvironmentVariable("CAPITAL_SITE"), "bob", "secret", Path.GetFullPath("site"));
        // Every run uses the same user and ends its range on 03/17/2024, while the caller supplies
        // the password, mode and start date.
        File.WriteAllText("c:\\norrimex\\ecs\\EcsInfo.ccs", "Username=bob\r\n" + sEcsInfo + "\r\nDownloadThru=03172024\r\n");
        new CapitalMain();
        // Whatever the outcome, the agent must consume the startup file and write the done file.
        Assert.False(File.Exists("c:\\norrimex\\ecs\\EcsInfo.ccs"));
        Assert.NotEmpty(Ecs("WebEcsDone.ccs"));
    }

    [Fact]
    public void NoStartupFileEndsWithoutDoneFile()
    {
        new CapitalMain();
        Assert.Contains("Agent startup script not found", Ecs("WebEcsCapture.xml"));
        Assert.False(File.Exists("c:\\norrimex\\ecs\\WebEcsDone.ccs"));
    }

    [Fact]
    public void RemittanceModeDownloadsThe835FilesPostedInTheRange()
    {
        // With 03/14 through 03/17, remit1 on the first day and remit2 on the last are kept,
        // ack.999 is the wrong type, and old.835 is a day early.
        PostFile("remit1.835", 14);
        PostFile("remit2.835", 17);
        PostFile("ack.999", 15);
        PostFile("old.835", 13);
        RunAgent("Password=secret\r\nTransmitMode=4\r\nDownloadFrom=03142024");
        Assert.Equal("c:\\norrimex\\ecs\\download", Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Internet Explorer\\Main", "Default Download Directory", null));
        string[] saDownloaded = Directory.GetFiles("c:\\norrimex\\ecs\\download").Select(Path.GetFileName).OrderBy(s => s).ToArray();
        Assert.Equal(new[] { "remit1.835", "remit2.835" }, saDownloaded);
        Assert.All(saDownloaded, s => Assert.Equal(s, File.ReadAllText("c:\\norrimex\\ecs\\download/" + s)));
        Assert.Contains("Capital BC PA Web Agent Finished Successfully", Ecs("WebEcsCapture.xml"));
    }

    [Fact]
    public void OtherModeLogsInAndOutWithoutDownloading()
    {
        PostFile("ack.999", 15);
        RunAgent("Password=secret\r\nTransmitMode=1\r\nDownloadFrom=03142024");
        Assert.Empty(Directory.GetFiles("c:\\norrimex\\ecs\\download"));
        Assert.Contains("Logging out", Ecs("WebEcsActivity.ccs"));
        Assert.Contains("Finished Successfully", Ecs("WebEcsCapture.xml"));
    }

    [Theory]
    [InlineData("wrong", "Login failed, Login ID and/or Password is invalid")]
    [InlineData("", "Login failed, Password is invalid or missing")]
    public void FailedLoginIsWrittenToTheErrorFile(string sPassword, string sError)
    {
        // A wrong password and an empty one give different messages, both with code 2.
        RunAgent("Password=" + sPassword + "\r\nTransmitMode=4\r\nDownloadFrom=03142024");
        Assert.Equal(WebEcsBase.USER_LOGIN_ERROR + " " + sError + Environment.NewLine, Ecs("WebEcsError.ccs"));
        Assert.Contains("Did NOT Finish Successfully", Ecs("WebEcsCapture.xml"));
    }

    [Fact]
    public void UnreachableSiteIsWrittenToTheErrorFile()
    {
        // No site is started, so the request for the login page fails.
        RunAgent("TransmitMode=4", false);
        Assert.Contains("/login' was not retrieved", Ecs("WebEcsError.ccs"));
        Assert.Contains("Did NOT Finish Successfully", Ecs("WebEcsCapture.xml"));
    }

    [Theory]
    [InlineData("031424", true)]
    [InlineData("03142024", false)]
    public void ShortDownloadDateOrMissingGetAFileLinkCannotCompleteTheDownload(string sDownloadFrom, bool bSiteFolder)
    {
        if (!bSiteFolder) Directory.Delete("site"); // the stand-in then lists no Get A File link
        RunAgent("Password=secret\r\nTransmitMode=4\r\nDownloadFrom=" + sDownloadFrom);
        Assert.Contains("Cannot complete file download", Ecs("WebEcsError.ccs"));
    }

    [Fact]
    public void StartupFileTypesAreRead()
    {
        WebEcsBase ecs = new WebEcsBase();
        ecs.WriteCaptureFile("", 1);
        File.WriteAllText("c:\\norrimex\\ecs\\EcsInfo.ccs", "FileTypes= 999 ,.arr");
        ecs.GetStartupInformation();
        // Spaces around entries are trimmed. The level 1 call above gives WriteExceptionError a
        // writer in case reading fails.
        Assert.Equal(new object[] { "999", ".arr" }, ecs.alFileTypes.ToArray());
    }
}
