/*
 * Tests the open and close actions and the cleanup of temporary profiles. Each opened window gets
 * the lowest free parallel-N slot in a pool kept per browser kind, which shows in the command
 * lines of the started processes. Closing a session ends its process and wipes sign-in data from
 * its profile. Sessions can be closed by id, by portal, or all at once.
 */
using System.Text.Json;
using Xunit;

namespace SecureSessionHelper.Tests;

public class WindowTests
{
    static string Open(Host host, object message)
    {
        var reply = host.Send(message);
        Assert.True((bool)reply["ok"]!, (string?)reply["error"]);
        var session = (string)reply["session"]!;
        // Waits until the session shows up in the host's list, so callers never check browsers or
        // sessions before it is recorded.
        Host.Until(() => host.Sessions().Contains(session));
        return session;
    }

    [Fact]
    public void OpenedWindowsRunOnTheirOwnProfilesAndCloseByIdOrPortal()
    {
        using var host = new Host();
        var a = Open(host, new { action = "open", url = "https://a.example/one", portal = "https://a.example/" });
        var b = Open(host, new { action = "open", url = "https://b.example/two", portal = "https://b.example/" });
        // The third window uses portal a again but with browser edge, so it draws from the
        // separate profiles-edge pool and gets parallel-1 there, while chrome's pool already has
        // slots 1 and 2 taken.
        var c = Open(host, new { action = "open", url = "https://a.example/three", portal = "https://a.example/", browser = "edge" });
        var browsers = host.Browsers().Values;
        Assert.Contains(browsers, cmd => cmd.Contains("/chrome.exe ") && cmd.Contains("/profiles/parallel-1 ") && cmd.EndsWith(" https://a.example/one"));
        Assert.Contains(browsers, cmd => cmd.Contains("/chrome.exe ") && cmd.Contains("/profiles/parallel-2 ") && cmd.EndsWith(" https://b.example/two"));
        Assert.Contains(browsers, cmd => cmd.Contains("/msedge.exe ") && cmd.Contains("/profiles-edge/parallel-1 ") && cmd.EndsWith(" https://a.example/three"));

        // Sign-in files are planted in parallel-1, the profile of session a, to show that closing
        // that session wipes them.
        var profile = Path.Combine(host.Base, "profiles/parallel-1/Default");
        Directory.CreateDirectory(Path.Combine(profile, "Local Storage"));
        File.WriteAllText(Path.Combine(profile, "Cookies"), "signed in");

        var closed = host.Send(new { action = "closeSession", sessions = new[] { a } });
        Assert.Equal(1, (int)closed["closed"]!);
        Assert.Equal(new[] { b, c }, host.Sessions());
        Assert.DoesNotContain(host.Browsers().Values, cmd => cmd.EndsWith(" https://a.example/one"));
        Assert.False(File.Exists(Path.Combine(profile, "Cookies")));
        Assert.False(Directory.Exists(Path.Combine(profile, "Local Storage")));

        // Closing by portal a now ends only c, since a is already gone. Closing with no portal
        // then ends whatever remains.
        Assert.Equal(1, (int)host.Send(new { action = "closeSessions", portal = "https://a.example/" })["closed"]!);
        Assert.Equal(new[] { b }, host.Sessions());
        Assert.Equal(1, (int)host.Send(new { action = "closeSessions" })["closed"]!);
        Assert.Empty(host.Sessions());
        Assert.Empty(host.Browsers());
    }

    [Fact]
    public void OpensSentTogetherAreAllRecordedOnProfilesOfTheirOwn()
    {
        using var host = new Host();
        // All four opens are written before any reply is read, so the helper handles them back to
        // back. Each must still get a profile of its own, seen as four lockfiles in the pool.
        var urls = Enumerable.Range(1, 4).Select(n => "https://a.example/" + n).ToArray();
        foreach (var url in urls)
            host.Write(JsonSerializer.SerializeToUtf8Bytes(new { action = "open", url, portal = "https://a.example/" }));
        var sessions = urls.Select(_ => (string)host.Reply()["session"]!).ToArray();
        // Each window is recorded before its browser holds the lockfile.
        var pool = Path.Combine(host.Base, "profiles");
        Host.Until(() => Directory.Exists(pool) && Directory.GetFiles(pool, "lockfile", SearchOption.AllDirectories).Length == 4);
        // Replies and the session list may come in different orders, so both are sorted before
        // comparing.
        Assert.Equal(sessions.Order(), host.Sessions().Order());
    }

    [Fact]
    public void OpenRefusesOtherSchemesAndAMissingBrowser()
    {
        using var host = new Host(browsers: false);
        // With browsers disabled, the file URL still gets the scheme error, so the scheme is
        // checked before any browser is looked for.
        var scheme = host.Send(new { action = "open", url = "file:///etc/passwd", portal = "https://a.example/" });
        Assert.Equal("Only http and https URLs can be opened.", (string?)scheme["error"]);
        var missing = host.Send(new { action = "open", url = "https://a.example/", portal = "https://a.example/" });
        Assert.Equal("Google Chrome was not found on this PC.", (string?)missing["error"]);
    }

    [Fact]
    public void WaitForUsoShowsThePreparingPageUntilTheExtensionIsInstalled()
    {
        using var host = new Host();
        // With waitFor uso the window first shows a local preparing page. The target URL opens
        // only after a manifest appears under the profile's Extensions folder for the listed id
        // and version.
        var session = Open(host, new { action = "open", url = "https://a.example/app", portal = "https://a.example/", waitFor = "uso" });
        var preparing = Assert.Single(host.Browsers());
        Assert.EndsWith("/preparing.html", preparing.Value);

        var extension = Path.Combine(host.Base, "profiles/parallel-1/Default/Extensions/bfffjeneelooklefkmdigdfpnpfnfeac/1.0");
        Directory.CreateDirectory(extension);
        File.WriteAllText(Path.Combine(extension, "manifest.json"), "{}");

        // The profile stays taken while the preparing window gives way to the target.
        Host.Until(() => !host.Browsers().ContainsKey(preparing.Key));
        // This open is sent while the preparing window may still be giving way to the target. It
        // must get parallel-2, which shows parallel-1 stayed taken for the waiting session.
        var other = Open(host, new { action = "open", url = "https://b.example/", portal = "https://b.example/" });
        Host.Until(() => host.Browsers().Values.Any(cmd => cmd.EndsWith(" https://a.example/app")));
        var target = host.Browsers().Single(browser => browser.Value.EndsWith(" https://a.example/app"));
        Assert.Contains("/profiles/parallel-1 ", target.Value);
        // A different pid shows the preparing browser was ended and a new process was started on
        // the same profile.
        Assert.NotEqual(preparing.Key, target.Key);
        Assert.Contains(host.Browsers().Values, cmd => cmd.Contains("/profiles/parallel-2 ") && cmd.EndsWith(" https://b.example/"));
        Assert.Equal(new[] { session, other }.Order(), host.Sessions().Order());
    }

    [Fact]
    public void DeleteTempProfilesDeletesOnlyUnusedMatchingFolders()
    {
        using var host = new Host();
        // tmp1 is an idle profile folder and tmp2 is held by a running browser. tmp, tmp12a and
        // other3 are not the prefix followed by digits, so only tmp1 may be deleted.
        Directory.CreateDirectory(Path.Combine(host.Temp, "tmp1/Default"));
        host.StartBrowser("chrome.exe", Path.Combine(host.Temp, "tmp2"), "https://a.example/");
        foreach (var other in new[] { "tmp", "tmp12a", "other3" })
            Directory.CreateDirectory(Path.Combine(host.Temp, other));

        var reply = host.Send(new { action = "deleteTempProfiles", prefix = "tmp" });
        Assert.Equal(1, (int)reply["deleted"]!);
        Assert.Equal(1, (int)reply["inUse"]!);
        Assert.False(Directory.Exists(Path.Combine(host.Temp, "tmp1")));
        Assert.All(new[] { "tmp2", "tmp", "tmp12a", "other3" }, name => Assert.True(Directory.Exists(Path.Combine(host.Temp, name))));

        // A prefix that begins with a digit is refused outright.
        var bad = host.Send(new { action = "deleteTempProfiles", prefix = "1tmp" });
        Assert.False((bool)bad["ok"]!);
    }
}
