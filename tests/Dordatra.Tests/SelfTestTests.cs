/*
 * The tests check how SelfTest.FromArgs turns a command line into options and how Decide picks an
 * answer for a Question, from the given answers or from fixed ones.
 */
using Dordatra.Model;
using Xunit;

namespace Dordatra.Tests;

/// <summary>The self-test's command line and the answers it gives.</summary>
public class SelfTestTests
{
    [Fact]
    public void FromArgsReadsTheOptions()
    {
        // Without --selftest, FromArgs returns null.
        Assert.Null(SelfTest.FromArgs(["--tool", "rules"]));
        // "a=b=c" splits at its last '=', giving ("a=b", "c"), and "=x" with an empty key is
        // dropped; --creds splits "vc=u=p" at its first '='; --pick all gives 0, and --timeout
        // with no value leaves 20.
        var t = SelfTest.FromArgs(["app.exe", "--selftest", "--tool", "rules", "--live", "--answers", "a=b=c;=x;Continue=Y", "--creds", "vc=u=p",
            "--pick", "all", "--units", "C1:h1+h2; C2", "--size", "800x600", "--params", "{\"A\":\"x\",\"N\":3}", "--vc", "vc1.example.test, vc2.example.test", "--timeout"])!;
        Assert.Equal((true, false, "rules", 0, 800, 600, 20), (t.Live, t.LiveRefused, t.Tool, t.Pick, t.Width, t.Height, t.TimeoutMinutes));
        Assert.Equal([("a=b", "c"), ("Continue", "Y")], t.Answers);
        Assert.Equal("[{\"Name\":\"vc\",\"Value\":\"u=p\"}]", t.CredentialsJson());
        Assert.Equal(["C1 h1,h2", "C2 "], t.Units.Select(u => u.Item1 + " " + string.Join(",", u.Item2)));
        Assert.Equal(["A=x", "N=3"], t.Params.Select(p => p.Key + "=" + p.Value));
        Assert.Equal(["vc1.example.test", "vc2.example.test"], t.VCenters);

        // With --script and no --tool, the tool is esxi and --live is refused; with no --creds,
        // CredentialsJson returns null.
        var esxi = SelfTest.FromArgs(["--selftest", "--live", "--script", Path.Combine(Path.GetTempPath(), "Stub-Patching.ps1"), "--pick", "3"])!;
        Assert.Equal((false, true, "esxi", 3, (string?)null), (esxi.Live, esxi.LiveRefused, esxi.Tool, esxi.Pick, esxi.CredentialsJson()));
    }

    [Fact]
    public void DecideUsesEachAnswerOnceThenTheFixedAndSafeAnswers()
    {
        var t = SelfTest.FromArgs(["--selftest", "--answers", "Continue=Y;continue=N"])!;
        Question Q(string prompt, params Choice[] choices) => new Question { Prompt = prompt, Choices = [.. choices] };
        // The two Continue answers are used in order whatever the prompt's case, and the third
        // prompt still gets N.
        Assert.Equal(["Y", "N", "N"], new[] { "Continue?", "CONTINUE?", "continue" }.Select(p => t.Decide(Q(p))));
        Assert.Equal(("2", "3"), (t.Decide(Q("Select run mode [1/2/3]")), t.Decide(Q("Select next action [1/3]"))));
        // With choices, Decide picks No over Yes and the Dry run choice over LIVE run and Exit
        // safely; a list with only an exit choice gets "".
        Assert.Equal("n", t.Decide(Q("Go on? (y/N)", new Choice("y", "Yes", "y"), new Choice("n", "No", "n"))));
        Assert.Equal("2", t.Decide(Q("Mode", new Choice("e", "Exit safely", "e"), new Choice("1", "LIVE run", "1"), new Choice("2", "Dry run", "2"))));
        Assert.Equal("", t.Decide(Q("Mode", new Choice("E", "Exit safely", "E"))));
    }
}
