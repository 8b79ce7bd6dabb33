/*
 * Tests run the driver with command lines, an XML desktop snapshot and optional lines of MSAA
 * nodes, then check its pipe-separated replies. The session test covers the output framing and
 * exit code, CUR covers pointer position, and the POINT tests cover element lookup. The lookup
 * tests cover control-only filtering, the walk used for windows of more than 5000 descendants, and
 * when an MSAA node replaces the UIA answer.
 */
using System.Diagnostics;
using System.Text;

namespace WelvoVel.Tests;

public class SessionTests
{
    [Fact]
    public void EachCommandGetsOneReplyAndClosingStdinEndsWithZero()
    {
        // Only CUR and the two POINT lines are answered: the empty, whitespace-only and HELLO
        // lines add no reply, as the count of three replies below shows.
        var (output, exitCode) = Driver.Run(["CUR", "", "HELLO", "   ", "POINT 135 175", "POINT 10 10"], PointTests.Desktop);

        Assert.Equal(0, exitCode);
        Assert.Equal("CUR|", output[..4]); // no byte-order mark before the first reply
        var replies = output.Split('\n');
        Assert.Equal(4, replies.Length); // three replies, each ended by a newline
        // (135,175) falls inside the button, while (10,10) lies only in the outer Desktop pane, so
        // that pane is the answer.
        Assert.StartsWith("ELEM|{\"name\":\"Send", replies[1]);
        Assert.StartsWith("ELEM|{\"name\":\"Desktop", replies[2]);
    }
}

public class CurTests
{
    [Fact]
    public void AnswersThePointerPositionOnTheDisplay()
    {
        // In Xvfb the pointer cannot be moved: it stays at the centre of the screen.
        using var xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp -screen 0 1000x640x24")
        {
            RedirectStandardOutput = true, UseShellExecute = false,
        })!;
        try
        {
            // With -displayfd 1, Xvfb writes its display number to standard output, so reading
            // this line also waits until the server is ready.
            var display = ":" + xvfb.StandardOutput.ReadLine();
            // Half of the 1000x640 screen gives 500,320.
            Assert.Equal(["CUR|500|320"], Driver.Replies(["CUR"], display: display));
        }
        finally { xvfb.Kill(); }
    }

    [Fact]
    public void AnswersZerosWithoutADisplay()
    {
        // With no display passed, the reply is zeros rather than a failure.
        Assert.Equal(["CUR|0|0"], Driver.Replies(["CUR"]));
    }
}

public class PointTests
{
    // The button sits in a pane through a non-control group, and a smaller non-control image lies on it.
    internal const string Desktop = """
        <Pane Name="Desktop" Rect="0,0,1600,1200">
          <Window Name="Café" Hwnd="4242" Pid="777" ClassName="Frame" Rect="100,100,800,600">
            <Pane AutomationId="toolbar" Rect="100,150,800,100">
              <Group Control="false" Rect="100,150,400,100">
                <Button Name="Send &quot;now&quot;" AutomationId="send" ClassName="Btn" Rect="120,160,90,40">
                  <Image Control="false" Rect="130,170,10,10" />
                </Button>
              </Group>
            </Pane>
          </Window>
        </Pane>
        """;

    [Fact]
    public void AnswersTheSmallestControlElementWithItsWindow()
    {
        // The point also hits the image, but that image is not a control, so the button wins. The
        // non-control group is left out of the path, the escaped quotes and é show JSON escaping,
        // and the button has no Hwnd attribute, so it reports "0".
        Assert.Equal(
            ["ELEM|{\"name\":\"Send \\\"now\\\"\",\"controlType\":\"ControlType.Button\",\"processId\":777,\"hwnd\":\"0\"," +
             "\"automationId\":\"send\",\"className\":\"Btn\",\"windowTitle\":\"Caf\\u00e9\",\"windowHwnd\":\"4242\"," +
             "\"path\":[\"ControlType.Window\",\"ControlType.Pane\",\"ControlType.Button\"]," +
             "\"rect\":{\"x\":120,\"y\":160,\"w\":90,\"h\":40},\"via\":\"uia\",\"windowRect\":{\"x\":100,\"y\":100,\"w\":800,\"h\":600}}"],
            Driver.Replies(["POINT 135 175"], Desktop));
    }

    [Fact]
    public void AnswersEmptyWhenTheNumbersDoNotParse()
    {
        // A missing number and non-numeric numbers each still get one reply, with an empty body.
        Assert.Equal(["ELEM|", "ELEM|"], Driver.Replies(["POINT 1", "POINT a b"], Desktop));
    }

    [Fact]
    public void WindowsOfMoreThan5000DescendantsAreWalkedFromTheHitElement()
    {
        // At (x+20, 20) pane A holds button B (smallest of all: the snapshot's answer), and beside A
        // the smaller pane C holds the point too (the walk's answer, taken level by level).
        static string Window(int x, int descendants)
        {
            // A, B and C are three descendants, so the loop starts at 3 and makes the total
            // exactly equal to descendants; the filler Text nodes sit at (x+400,400), away from
            // the probed point.
            var xml = new StringBuilder($"""
                <Window Name="W{x}" Hwnd="{x + 1}" Pid="1" Rect="{x},0,500,500">
                  <Pane Name="A" Rect="{x + 10},10,100,100"><Button Name="B" Rect="{x + 10},10,50,50" /></Pane>
                  <Pane Name="C" Rect="{x},0,60,60" />
                """);
            for (var i = 3; i < descendants; i++) xml.Append($"<Text Rect=\"{x + 400},400,1,1\" />");
            return xml.Append("</Window>").ToString();
        }
        // Only the second window, with 5001 descendants, passes the 5000 limit.
        var desktop = $"<Pane Rect=\"0,0,2000,600\">{Window(0, 5000)}{Window(1000, 5001)}</Pane>";

        var replies = Driver.Replies(["POINT 20 20", "POINT 1020 20"], desktop);

        // Among A (100x100), B (50x50) and C (60x60), B is the smallest that holds (20,20).
        Assert.Contains("\"name\":\"B\"", replies[0]);
        // The walk picks C over A among the window's children, since C is smaller, and C has no
        // children, so B is never reached.
        Assert.Contains("\"name\":\"C\"", replies[1]);
    }
}

public class MsaaTests
{
    private const string Desktop = """
        <Pane Rect="0,0,1600,1200">
          <Window Name="Éditeur" Hwnd="500" Pid="9" Rect="0,0,400,300"><Pane Name="Canvas" Rect="0,50,400,250" /></Window>
          <Window Name="Other" Hwnd="600" Pid="10" Rect="500,0,400,300"><Pane Name="Board" Rect="500,50,400,250" /></Window>
        </Pane>
        """;

    /// <summary>
    /// The expected replies show the columns as window hwnd, x, y, width, height, role and name.
    /// </summary>
    private const string Nodes = """
        500 10 60 30 20 43 Aperçu
        500 100 60 30 20 99 Odd
        500 0 40 400 260 16 Big
        500 550 80 100 100 43 Stray
        """;

    [Fact]
    public void ASmallerNodeOfTheSameWindowReplacesTheUiaElement()
    {
        // (15,65) lies in the 30x20 Aperçu node, which is smaller than Canvas; (110,65) hits the
        // node with role 99.
        var replies = Driver.Replies(["POINT 15 65", "POINT 110 65"], Desktop, Nodes);

        Assert.Equal(
            "ELEM|{\"name\":\"Aper\\u00e7u\",\"controlType\":\"MSAA.pushbutton\",\"processId\":9,\"hwnd\":\"\"," +
            "\"automationId\":\"\",\"className\":\"\",\"windowTitle\":\"\\u00c9diteur\",\"windowHwnd\":\"500\"," +
            "\"path\":[\"ControlType.Window\",\"MSAA.pushbutton\"]," +
            "\"rect\":{\"x\":10,\"y\":60,\"w\":30,\"h\":20},\"via\":\"msaa\",\"windowRect\":{\"x\":0,\"y\":0,\"w\":400,\"h\":300}}",
            replies[0]);
        // A role outside the map stays numeric.
        Assert.Contains("\"controlType\":\"MSAA.99\"", replies[1]);
    }

    [Fact]
    public void ALargerNodeOrANodeOfAnotherWindowLeavesTheUiaElement()
    {
        // (200,280) lies in Big, whose area of 400x260 is more than Canvas's 400x250. Stray covers
        // (600,100) but belongs to window 500, while the point lies in window 600.
        var replies = Driver.Replies(["POINT 200 280", "POINT 600 100"], Desktop, Nodes);

        Assert.StartsWith("ELEM|{\"name\":\"Canvas\"", replies[0]);
        Assert.EndsWith("\"via\":\"uia\",\"windowRect\":{\"x\":0,\"y\":0,\"w\":400,\"h\":300}}", replies[0]);
        Assert.StartsWith("ELEM|{\"name\":\"Board\"", replies[1]);
        Assert.Contains("\"via\":\"uia\"", replies[1]);
    }
}
