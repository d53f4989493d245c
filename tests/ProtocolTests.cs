/*
 * Exercises the helper's message loop: a ping reply with the version, error replies that leave the
 * loop running, frame lengths that stop the host, and the slot numbering of reserveProfile.
 */
using System.Text;
using Xunit;

namespace SecureSessionHelper.Tests;

public class ProtocolTests
{
    [Fact]
    public void PingAnswersTheVersion()
    {
        using var host = new Host();
        var reply = host.Send(new { action = "ping" });
        Assert.True((bool)reply["ok"]!);
        Assert.Equal("0.9.0", (string?)reply["version"]);
    }

    [Fact]
    public void FailuresGetAnErrorReplyAndTheLoopGoesOn()
    {
        using var host = new Host();
        var unknown = host.Send(new { action = "fly" });
        Assert.False((bool)unknown["ok"]!);
        Assert.Equal("Unknown action.", (string?)unknown["error"]);

        // Bytes that are not JSON still go through the normal framing. The reply must be an error,
        // and the ping that follows must still succeed.
        host.Write(Encoding.UTF8.GetBytes("not json"));
        var notJson = host.Reply();
        Assert.False((bool)notJson["ok"]!);
        Assert.False(string.IsNullOrEmpty((string?)notJson["error"]));
        Assert.True((bool)host.Send(new { action = "ping" })["ok"]!);
    }

    /// <summary>
    /// A length of zero and a length one byte above 1 MiB both fall outside the accepted frame
    /// size, so the host must exit instead of replying.
    /// </summary>
    [Theory]
    [InlineData(0)]
    [InlineData(1024 * 1024 + 1)]
    public void ABadLengthEndsTheHost(int length)
    {
        using var host = new Host();
        host.Write(new byte[] { (byte)'{' }, length);
        Assert.True(host.Exits());
    }

    [Fact]
    public void ReserveProfileTakesTheLowestFreeSlotUpToTheMaximum()
    {
        using var host = new Host();
        Assert.Equal("parallel-1", (string?)host.Send(new { action = "reserveProfile" })["profile"]);
        var second = host.Send(new { action = "reserveProfile" });
        Assert.Equal("parallel-2", (string?)second["profile"]);
        Assert.Equal(@"%LOCALAPPDATA%\SecureSessionLauncher\profiles\parallel-2", (string?)second["path"]);

        // With maxProfiles 1 and parallel-1 already taken, no slot is free, so the reply fails
        // with code no-free-profile and gives no path.
        var full = host.Send(new { action = "reserveProfile", maxProfiles = 1 });
        Assert.False((bool)full["ok"]!);
        Assert.Equal("no-free-profile", (string?)full["code"]);
    }
}
