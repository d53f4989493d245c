/*
 * After a watch request the helper pushes events it was not asked for. A focused event names the
 * session when one of its opened windows comes forward. A browserFront event is sent when a
 * browser it did not open comes forward.
 */
using Xunit;

// The stand-in windows take the input focus, so a test's window would steal another's: one test
// at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SecureSessionHelper.Tests;

public class WatchTests
{
    [Fact]
    public void WatchReportsSessionWindowsAndOrdinaryBrowsersComingToTheFront()
    {
        Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")), "run under xvfb-run -a");
        using var host = new Host();
        Assert.True((bool)host.Send(new { action = "watch" })["watching"]!);

        var session = (string)host.Send(new { action = "open", url = "https://a.example/app", portal = "https://a.example/" })["session"]!;
        var focused = host.Event();
        Assert.Equal("focused", (string?)focused["event"]);
        Assert.Equal(session, (string?)focused["session"]);

        // This browser is started outside the helper, so its event carries the process name
        // instead of a session, and the session list stays unchanged.
        host.StartBrowser("chrome.exe", Path.Combine(host.Temp, "tmp5"), "https://b.example/");
        var front = host.Event();
        Assert.Equal("browserFront", (string?)front["event"]);
        Assert.Equal("chrome", (string?)front["name"]);
        Assert.Equal(new[] { session }, host.Sessions());
    }
}
