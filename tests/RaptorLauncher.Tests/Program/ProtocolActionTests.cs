/*
 * Tests ProtocolAction.Parse over command-line arguments that mix custom-scheme links with
 * --name=value flags, checking the action name, AutoLaunch, WxToken, and the access token and
 * signature on Game.
 */
using Raptor.Launcher;
using Xunit;

namespace RaptorLauncher.Tests;

public class ProtocolActionTests
{
    // Arguments are separated by a space; "-" stands for null.
    [Theory]
    [InlineData("raptorlauncher://update?autoLaunch=1", "update", true, "-", "-", "-")]
    [InlineData("raptor://launch?autoLaunch=0&access_token=a%2Bb", "launch", false, "a+b", "-", "-")]
    [InlineData("raptorlauncher://token-sync?access_token=t1&token=w1&scene=Xiao", "token-sync", false, "t1", "w1", "-")]
    [InlineData("dorbetra://wx-auth/x?token=w2", "wx-auth", false, "-", "w2", "-")]
    [InlineData("raptorlauncher://nonsense", "update", false, "-", "-", "-")]
    [InlineData("raptor://nonsense", "-", false, "-", "-", "-")]
    [InlineData("https://launch?access_token=t", "-", false, "-", "-", "-")]
    [InlineData("raptor://signature=AbC%3D?autoLaunch=1", "update", true, "-", "-", "AbC=")]
    [InlineData("--action=repair raptor://signature=s1", "repair", false, "-", "-", "s1")]
    [InlineData("--action=REPAIR --access_token=t2 --action=bogus", "repair", false, "t2", "-", "-")]
    [InlineData("--action=launch --access_token=t3 raptorlauncher://session-sync?access_token=t4", "session-sync", false, "t4", "-", "-")]
    [InlineData("--signature=x --access_token=t", "-", false, "-", "-", "-")]
    public void Parse_ReadsActionAndFieldsFromLinksAndFlags(
        string args, string name, bool autoLaunch, string accessToken, string wxToken, string signature)
    {
        // Each row is split on spaces into separate arguments. In these rows raptorlauncher,
        // raptor and dorbetra links are read and an https link is not. An unknown raptorlauncher
        // action becomes update while raptor gives none, and escapes decode (a%2Bb to a+b, AbC%3D
        // to AbC=). REPAIR matches repair and the later bogus action does not replace it. A link
        // after flags overrides their action and token, and flags without --action give no action.
        var action = ProtocolAction.Parse(args.Split(' '));

        static string? N(string s) => s == "-" ? null : s;
        Assert.Equal(N(name), action?.Name);
        // Fields are checked only when an action was parsed.
        if (action is { } a)
        {
            Assert.Equal(autoLaunch, a.AutoLaunch);
            // Access token and signature live on Game, so a null Game reads as null for both.
            Assert.Equal(N(accessToken), a.Game?.AccessToken);
            Assert.Equal(N(wxToken), a.WxToken);
            Assert.Equal(N(signature), a.Game?.Signature);
        }
    }
}
