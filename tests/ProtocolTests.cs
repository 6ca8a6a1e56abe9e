/*
 * Tests the JSON-RPC exchange between the ClientCommands requests, the ServerCommands handlers and
 * a GameServer started on a free port for each test, plus the Networking component. Replies arrive
 * on websocket-sharp's threads and are queued on the Dispatcher, so Until drains that queue on the
 * test thread while it waits. Call turns a request's callbacks into a blocking result. FreePort,
 * Until and Call are shared with ClientTests. Dispose closes every socket that Connect opened and
 * then stops the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LitJson;
using WebSocketSharp;
using WebSocketSharp.Server;
using ClientCommands;
using JsonRPC;
using ServerCommands;
using UnityEngine;
using Xunit;

public class ProtocolTests : FrameTest
{
    readonly int port = FreePort();
    readonly string url;
    GameServer.Server server;
    List<WebSocket> sockets = new List<WebSocket>();

    public ProtocolTests()
    {
        url = "ws://127.0.0.1:" + port;
        server = GameServer.Program.Start(port);
    }

    public override void Dispose()
    {
        foreach (WebSocket socket in sockets)
            socket.Close();
        server.Stop();
        base.Dispose();
    }

    /// <summary>
    /// Lets the system pick an unused loopback port and frees it again; the caller binds it only
    /// afterwards.
    /// </summary>
    internal static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Runs the Dispatcher's queue, as the client's Update does, until done or five seconds.
    /// </summary>
    internal static void Until(Func<bool> done)
    {
        // done is checked before every run, so a condition that already holds costs no waiting.
        for (int i = 0; i < 500 && !done(); i++)
        {
            Dispatcher.Do();
            Thread.Sleep(10);
        }
        Assert.True(done());
    }

    WebSocket Connect()
    {
        WebSocket socket = new WebSocket(url);
        socket.Connect();
        sockets.Add(socket);
        return socket;
    }

    /// <summary>
    /// Whichever callback fires fills reply: a result as (result, null), an error as (default,
    /// error); the caller then reads Item1 or Item2.
    /// </summary>
    internal static Tuple<TResult, GenericError> Call<TResult>(WebSocket socket, Request<TResult, GenericError> request) where TResult : IJsonDataLoader, new()
    {
        Tuple<TResult, GenericError> reply = null;
        request.OnResult = result => reply = Tuple.Create(result, (GenericError)null);
        request.OnError = error => reply = Tuple.Create(default(TResult), error);
        request.Send(socket);
        Until(() => reply != null);
        return reply;
    }

    /// <summary>
    /// Registers with password secret and the name as display name, then logs in; the
    /// registration's own reply is not checked.
    /// </summary>
    static PlayerStatsData LogIn(WebSocket socket, string name)
    {
        Call(socket, new Register(name, "secret", name));
        return Call(socket, new Login(name, "secret")).Item1;
    }

    static void DigToFloor(WebSocket socket, int x, int y)
    {
        // Asks for the block's stats before each dig and stops when its hitPoints reach 0; an
        // error reply gives null, which doesn't stop the loop. At most ten digs are made, and each
        // one must succeed.
        for (int hits = 0; hits < 10 && Call(socket, new BlockStats()).Item1?.hitPoints != 0; hits++)
            Assert.NotNull(Call(socket, new Dig(x, y)).Item1);
    }

    [Fact]
    public void RequestsAreAnsweredWithTheirResultOrError()
    {
        WebSocket socket = Connect();
        // Logging in before registering fails.
        Assert.Equal(ErrorCode.wrongEmailOrPassword, Call(socket, new Login("ann", "secret")).Item2.code);

        Assert.NotNull(Call(socket, new Register("ann", "secret", "Ann")).Item1);
        PlayerStatsData stats = Call(socket, new Login("ann", "secret")).Item1;
        Assert.Equal("Ann", stats.name);
        Assert.Equal(0, stats.money);

        int x = (int)stats.x, y = (int)stats.y;
        Assert.NotNull(Call(socket, new Move(x + 1, y)).Item1);
        // The tile two steps away is blocked until it is dug down to floor.
        Assert.Equal(ErrorCode.movePositionIsBlocked, Call(socket, new Move(x + 2, y)).Item2.code);
        DigToFloor(socket, x + 2, y);
        Assert.NotNull(Call(socket, new Move(x + 2, y)).Item1);

        BlockStatsData dug = Call(socket, new BlockStats()).Item1;
        stats = Call(socket, new PlayerStats()).Item1;
        Assert.Equal(x + 2, stats.x);
        // The stats of the dug block give its value, which the player earned as money.
        Assert.Equal(dug.value, stats.money);
        Assert.True(dug.value > 0);

        new ClientCommands.Disconnect().Send(socket);
        // The Disconnect command makes the server close the socket.
        Until(() => socket.ReadyState == WebSocketState.Closed);
    }

    [Fact]
    public void AReplyMeantForAnotherRequestIsLeftAlone()
    {
        WebSocket socket = Connect();
        LogIn(socket, "bob");
        List<string> calls = new List<string>();
        PlayerStats first = new PlayerStats();
        first.OnResult = stats => calls.Add("stats " + stats.name);
        BlockStats second = new BlockStats();
        second.OnResult = block => calls.Add("block");
        second.OnError = error => calls.Add("error " + error.code);

        // Two requests are sent back to back; each must receive only the reply to its own id.
        first.Send(socket);
        second.Send(socket);
        Until(() => calls.Count == 2);
        // Waits a little and drains the queue once more, so any stray second answer would show up
        // in calls.
        Thread.Sleep(50);
        Dispatcher.Do();

        Assert.Equal(new[] { "stats bob", "error nothingToDig" }, calls);
    }

    [Fact]
    public void ServerCommandsReachTheirHandlers()
    {
        WebSocket watcher = Connect(), digger = Connect();
        List<string> seen = new List<string>();
        CommandHandler commands = new CommandHandler(watcher);
        commands["blocks"] = new Blocks(blocks => seen.Add("blocks " + blocks.removed.Single().width + "x" + blocks.removed.Single().height
            + " " + blocks.added.Count(b => b.type == BlockType.HardStone) + " HardStone " + blocks.added.Count(b => b.isWalkable) + " walkable"));
        commands["blockUpdate"] = new BlockUpdate(block => seen.Add("blockUpdate " + block.x + ":" + block.y + " " + block.type));
        commands["entitiesAdded"] = new EntitiesAdded(entities => seen.Add("added " + entities.Count));
        commands["entitiesUpdated"] = new EntitiesUpdated(entities => seen.Add("updated " + entities[0].ToJson()));
        commands["entitiesRemoved"] = new EntitiesRemoved(entities => seen.Add("removed " + entities[0]["id"]));
        commands["event"] = new ServerCommands.Event(e => seen.Add("dig by " + ((DigEvent)e).DiggerId + " at " + ((DigEvent)e).Block.x));
        CommandHandler onlyEvents = new CommandHandler(digger);
        // The digger's handler knows only event, so the other commands sent to it go unhandled;
        // the log must still show no exception.
        onlyEvents["event"] = new ServerCommands.Event();

        LogIn(watcher, "watcher");
        string log = Scene.Output(() =>
        {
            PlayerStatsData stats = LogIn(digger, "digger");
            int x = (int)stats.x, y = (int)stats.y;
            Call(digger, new Move(x + 1, y));
            DigToFloor(digger, x + 2, y);
            new ClientCommands.Disconnect().Send(digger);
            Until(() => seen.Last().StartsWith("removed"));
        });

        // The map is 12 by 10, with 40 HardStone and 9 walkable blocks. added 0 is the watcher's
        // own login and added 1 the digger's, id 2. The move puts the digger at x 6, two digs hit
        // block 7:5 until it turns to Floor, the money goes to 1 and the digger is removed.
        Assert.Equal(new[] { "blocks 12x10 40 HardStone 9 walkable", "added 0", "added 1", "updated {\"id\":2,\"x\":6,\"y\":5}",
            "dig by 2 at 7", "dig by 2 at 7", "blockUpdate 7:5 Floor", "updated {\"id\":2,\"money\":1}", "removed 2" }, seen);
        Assert.DoesNotContain("Exception", log);
    }

    /// <summary>
    /// A server of the test's own that sends a request with an id soon after a client connects
    /// (websocket-sharp's client, too, fails on a message that comes with the handshake).
    /// </summary>
    public class PingServer : WebSocketBehavior
    {
        /// <summary>
        /// Holds the last message the server received from the client.
        /// </summary>
        public static string Reply;

        protected override void OnOpen()
        {
            System.Threading.Tasks.Task.Delay(200).ContinueWith(_ => Send("{\"method\":\"ping\",\"params\":{\"n\":1},\"id\":7}"));
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            Reply = e.Data;
        }
    }

    /// <summary>
    /// Answers with the very parameters it was sent.
    /// </summary>
    class Pong : IRequestWithResponseHandler
    {
        public void Handle(JsonData parameters, Response response)
        {
            response.Result(parameters);
        }
    }

    [Fact]
    public void NetworkingHandsOnItsCommandHandlerAndEndsInOnDisconnected()
    {
        // Stops the game server so the PingServer can take its port.
        server.Stop();
        WebSocketServer pingServer = new WebSocketServer(IPAddress.Loopback, port);
        pingServer.AddWebSocketService<PingServer>("/");
        pingServer.Start();
        PingServer.Reply = null;
        int disconnects = 0;
        Networking networking = Scene.Add<Networking>(n => n.WebSocketUrl = url);
        networking.OnConnected = commands => commands["ping"] = new Pong();
        networking.OnDisconnected = () => disconnects++;

        string log = Scene.Output(() =>
        {
            networking.Connect();
            Scene.Frames(() => !(PingServer.Reply == null), 100);
            // Connecting again while already connected must not end the connection.
            networking.Connect();
            FrameLoop.Frame();
            Assert.Equal(0, disconnects);
            networking.Disconnect();
            // An explicit Disconnect calls OnDisconnected once.
            Scene.Frames(() => !(disconnects < 1), 100);

            networking.Connect();
            pingServer.Stop();
            // The server stopping under an open connection also ends in OnDisconnected.
            Scene.Frames(() => !(disconnects < 2), 100);

            networking.Connect();
            // A connect to a port where nothing listens ends in OnDisconnected too.
            Scene.Frames(() => !(disconnects < 3), 100);
        });

        // The reply carries the request's id 7, and its result echoes the params {"n":1}.
        Assert.Equal("{\"id\":7,\"result\":{\"n\":1}}", PingServer.Reply);
        Assert.Equal(3, disconnects);
        Assert.DoesNotContain("at Dispatcher.Do", log);
    }
}
