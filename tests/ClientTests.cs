/*
 * Runs the example client end to end: Example.BuildScene builds the scene against a GameServer
 * started on a free port for each test, and a second raw WebSocket, other, registers ann so that
 * the client can log in as her. That socket can also act as another player or change the server's
 * state behind the client's back. Input lines such as type, click, key and press go into
 * FrameLoop.Frame, and each frame's printed text is collected. Results are then checked through
 * the positions and components of objects found by name.
 */
using System;
using System.Linq;
using System.Reflection;
using WebSocketSharp;
using ClientCommands;
using MiniTest;
using UnityEngine;
using Xunit;

/// <summary>
/// The MiniTest client in the example's scene, played with the console device's lines against the
/// stand-in server.
/// </summary>
public class ClientTests : FrameTest
{
    readonly int port = ProtocolTests.FreePort();
    readonly string url;
    GameServer.Server server;
    readonly Client client;
    readonly WebSocket other;
    /// <summary>
    /// Gathers everything the scene printed in this test and is passed as the message of every
    /// assertion, so a failure shows the whole session.
    /// </summary>
    string output = "";

    public ClientTests()
    {
        url = "ws://127.0.0.1:" + port;
        server = GameServer.Program.Start(port);
        client = Example.BuildScene(url);
        other = new WebSocket(url);
        other.Connect();
        // Registers the account that LogIn uses; other stays open as a second client for the tests
        // that need one.
        ProtocolTests.Call(other, new Register("ann", "secret", "Ann"));
    }

    public override void Dispose()
    {
        other.Close();
        server.Stop();
        // What the server sent before it stopped reaches this test's scene, not the next one's.
        Scene.Output(() => Scene.Frames(() => false, 5));
        base.Dispose();
    }

    /// <summary>
    /// Plays the line, then frames until what they print holds the expected text.
    /// </summary>
    void Play(string line, string expected = "")
    {
        string printed = Scene.Output(() => FrameLoop.Frame(line));
        // Contains("") is always true, so Play("") runs exactly one frame; otherwise it waits at
        // most 250 more frames for the text.
        for (int i = 0; i < 250 && !printed.Contains(expected); i++)
            printed += Scene.Output(() => FrameLoop.Frame());
        output += printed;
        Assert.True(printed.Contains(expected), output);
    }

    void Frames(Func<bool> done)
    {
        output += Scene.Output(() => Scene.Frames(done, 250));
        Assert.True(done(), output);
    }

    static Vector3 Position(string name)
    {
        return GameObject.Find(name).transform.position;
    }

    /// <summary>
    /// Types ann into field 1 and secret into field 2, then waits for the money line and for block
    /// 11:9 to exist, so the map's blocks are built before the test goes on.
    /// </summary>
    void LogIn(string button = "Login to Localhost")
    {
        Play("type 1 ann");
        Play("type 2 secret");
        Play("click " + button, "Ann - Money: 0");
        Frames(() => GameObject.Find("11:9"));
    }

    [Fact]
    public void LoggingInShowsThePlayerOnTheServersMap()
    {
        LogIn();
        Assert.Equal(new Vector3(5, 0, 5), Position("PlayerPosition"));
        Assert.True(new Vector3(5, 7, 5) == Position("Main Camera"));
        Assert.NotNull(GameObject.Find("0:0").GetComponent<DiggableBlock>());
        Assert.NotNull(GameObject.Find("5:5").GetComponent<MoveableBlock>());
        Assert.Equal(new Vector3(11, 0, 9), Position("11:9"));
    }

    [Fact]
    public void TheTestServerButtonLogsInThroughTestServerUrl()
    {
        // The localhost URL is pointed at a port where nothing listens, so the login can only
        // succeed if the Testserver button uses the other URL.
        client.LocalServerUrl = "ws://127.0.0.1:" + ProtocolTests.FreePort();
        LogIn("Login to Testserver");
    }

    [Fact]
    public void AFailedLoginOffersRegistrationAndARefusedOneKeepsTheLoginScreen()
    {
        // Only the user field is filled in, so the login fails with wrongEmailOrPassword and the
        // screen offers registration instead.
        Play("type 1 cat");
        Play("click Login to Localhost", "<Register to Localserver>");
        Assert.Contains("wrongEmailOrPassword", output);

        // Registering with the empty password is refused; one more frame must show the login
        // button again on the latest screen.
        Play("click Register to Localserver", "passwordIsNotSecure");
        Play("");
        // Only the text after the last screen marker is checked, so an older screen can't satisfy
        // the assertion.
        Assert.Contains("<Login to Localhost>", output.Substring(output.LastIndexOf("--- screen ---")));

        Play("type 2 pw");
        // With a password of pw the same registration goes through and logs cat in with no money.
        Play("click Register to Localserver", "cat - Money: 0");
    }

    [Fact]
    public void ArrowKeysAndPressesStepThePlayerAndARefusedStepGoesBack()
    {
        // Pressed before login, when there is no player yet; the step later ending at (6,0,5)
        // shows it left no trace.
        Play("key RightArrow");
        LogIn();
        Play("key RightArrow");
        Frames(() => Position("PlayerPosition") == new Vector3(6, 0, 5));

        Play("press 4:4");
        Frames(() => Position("PlayerPosition") == new Vector3(5, 0, 5));

        // Logs the same account in on the other socket and moves it to 5:6, so the client's next
        // step left from 5:5 is out of range of where the server now has ann.
        ProtocolTests.Call(other, new Login("ann", "secret"));
        ProtocolTests.Call(other, new Move(5, 6));
        Play("key LeftArrow", "movePositionOutOfRange");
        // After the refusal the client puts the player back on the tile it stepped from.
        Assert.Equal(new Vector3(5, 0, 5), Position("PlayerPosition"));
    }

    [Fact]
    public void ArrowKeysAndPressesNextToThePlayerDigUntilTheBlockIsFloor()
    {
        LogIn();
        Play("key RightArrow");
        Frames(() => Position("PlayerPosition") == new Vector3(6, 0, 5));
        Play("");

        // Block 7:5 isn't walkable, so this arrow digs instead of moving: the player stays and a
        // marker appears above the block.
        Play("key RightArrow");
        Assert.Equal(new Vector3(6, 0, 5), Position("PlayerPosition"));
        Assert.Equal(new Vector3(7, 0.5f, 5), Position("Marker(Clone)"));
        // The press is repeated by frames until the block breaks and its value is paid out; the
        // block is then rebuilt as a walkable MoveableBlock.
        Play("press 7:5", "Ann - Money: 1");
        Assert.NotNull(GameObject.Find("7:5").GetComponent<MoveableBlock>());
    }

    [Fact]
    public void OtherPlayersAppearMoveDigAndLeave()
    {
        LogIn();
        // The other socket now plays as bob, who shows up in the client as Player(Clone).
        ProtocolTests.Call(other, new Register("bob", "pw", "Bob"));
        ProtocolTests.Call(other, new Login("bob", "pw"));
        Frames(() => GameObject.Find("Player(Clone)"));
        Play("");

        ProtocolTests.Call(other, new Move(5, 4));
        Frames(() => Position("Player(Clone)") == new Vector3(5, 0, 4));
        ProtocolTests.Call(other, new Dig(5, 3));
        Frames(() => GameObject.Find("Marker(Clone)"));
        Assert.Equal(new Vector3(5, 0.5f, 3), Position("Marker(Clone)"));

        // Bob leaving must remove his player object from the scene.
        new ClientCommands.Disconnect().Send(other);
        Frames(() => !GameObject.Find("Player(Clone)"));
    }

    [Fact]
    public void WhenTheServerGoesAwayTheLoginScreenIsBackAndTheBlocksAreGoneUntilTheNextLogin()
    {
        LogIn();
        ProtocolTests.Call(other, new Register("bob", "pw", "Bob"));
        ProtocolTests.Call(other, new Login("bob", "pw"));
        Frames(() => GameObject.Find("Player(Clone)"));
        // The server hangs before it answers the step, then goes away.
        lock (typeof(GameServer.Server).GetField("world", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(server))
        {
            Play("key RightArrow");
            server.Stop();
        }
        // Once the connection is lost the login screen returns and every block is removed.
        Play("", "<Login to Localhost>");
        Assert.Null(GameObject.Find("5:5"));

        // A new server on the same port starts with no accounts, so ann and bob are registered
        // again before logging in.
        server = GameServer.Program.Start(port);
        WebSocket back = new WebSocket(url);
        back.Connect();
        ProtocolTests.Call(back, new Register("ann", "secret", "Ann"));
        ProtocolTests.Call(back, new Register("bob", "pw", "Bob"));
        ProtocolTests.Call(back, new Login("bob", "pw"));
        LogIn();
        Play("key RightArrow");
        Frames(() => Position("PlayerPosition") == new Vector3(6, 0, 5));
        // No stack trace from the client's own code may appear in anything printed after the
        // reconnect.
        Assert.DoesNotContain("at MiniTest.Client", output);
    }
}
