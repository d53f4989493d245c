/*
 * Checks the adopt action, which takes a browser already running on a temporary folder or a
 * reserved profile into the helper's session records. Once adopted, closing sessions ends that
 * browser and, for a temporary folder, deletes the folder. It also checks that folder and profile
 * names of the wrong form are refused.
 */
using Xunit;

namespace SecureSessionHelper.Tests;

public class AdoptTests
{
    [Fact]
    public void AdoptRecordsABrowserOnATemporaryProfileAndClosingDeletesTheFolder()
    {
        using var host = new Host();
        // The browser is started outside the helper on folder tmp42 under the temp directory, so
        // adopt has to find it by that folder rather than by a launch of its own.
        host.StartBrowser("chrome.exe", host.Temp + @"\tmp42", "https://portal.example/app");
        var browser = Assert.Single(host.Browsers()).Key;

        var adopted = host.Send(new { action = "adopt", folder = "tmp42", portal = "https://portal.example/" });
        Assert.True((bool)adopted["ok"]!, (string?)adopted["error"]);
        // The pid in the reply must be the one browser the host sees, which shows adopt matched
        // the running process instead of starting another.
        Assert.Equal(browser, (int)adopted["pid"]!);
        Assert.Equal(new[] { (string)adopted["session"]! }, host.Sessions());

        var closed = host.Send(new { action = "closeSessions", portal = "https://portal.example/" });
        Assert.Equal(1, (int)closed["closed"]!);
        Assert.Empty(host.Browsers());
        // The folder is gone after the close, so closing an adopted temp-folder session also
        // removes its profile data.
        Assert.False(Directory.Exists(Path.Combine(host.Temp, "tmp42")));
    }

    [Fact]
    public void AdoptOfAReservedEdgeProfileReleasesTheReservation()
    {
        using var host = new Host();
        var reserved = host.Send(new { action = "reserveProfile", browser = "edge" });
        Assert.Equal("parallel-1", (string?)reserved["profile"]);
        // The reserved path comes back with a %LOCALAPPDATA% placeholder, which is expanded here
        // to .local/share under the host's home so the browser runs where the helper looks.
        var localAppData = Path.Combine(host.Home, ".local/share");
        host.StartBrowser("msedge.exe", ((string)reserved["path"]!).Replace("%LOCALAPPDATA%", localAppData), "https://portal.example/");

        var adopted = host.Send(new { action = "adopt", profile = "parallel-1", browser = "edge" });
        Assert.True((bool)adopted["ok"]!, (string?)adopted["error"]);
        Assert.Equal(1, (int)host.Send(new { action = "closeSessions" })["closed"]!);
        // Reserving again yields parallel-1, which holds only if adopting and then closing
        // released the slot taken by the first reservation.
        Assert.Equal("parallel-1", (string?)host.Send(new { action = "reserveProfile", browser = "edge" })["profile"]);
    }

    [Fact]
    public void AdoptRefusesAFolderOrProfileOfTheWrongForm()
    {
        using var host = new Host();
        // Both names are outside the accepted form, and the error text says whether the folder or
        // the profile was wrong.
        Assert.StartsWith("The folder must be", (string?)host.Send(new { action = "adopt", folder = "42" })["error"]);
        Assert.StartsWith("The profile must be", (string?)host.Send(new { action = "adopt", profile = "p-1" })["error"]);
    }
}
