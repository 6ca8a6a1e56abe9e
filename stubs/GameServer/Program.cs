// Stand-in for the game's server, not the real one: a plain console program so that the client's
// code runs against a real WebSocket on this machine. It keeps the accounts, the logged-in players
// and one small map in memory and answers JSON-RPC requests on ws://127.0.0.1:PORT (4649 when no
// port is given). It takes connections through .NET's HttpListener: websocket-sharp's
// WebSocketServer starts a session with Action.BeginInvoke, which .NET 10 does not support, and
// drops a connection whose first request comes right after the handshake, as the client's does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LitJson;
using ClientCommands;
using JsonRPC;
using ServerCommands;

namespace GameServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 4649;
            Start(port);
            Console.WriteLine("Stand-in game server listening on ws://127.0.0.1:" + port);
            Thread.Sleep(Timeout.Infinite);
        }

        public static Server Start(int port)
        {
            Server server = new Server();
            server.Listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Listener.Start();
            Task.Run(server.Accept);
            return server;
        }
    }

    public class Server
    {
        internal readonly HttpListener Listener = new HttpListener();
        readonly World world = new World();

        internal async Task Accept()
        {
            while (Listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await Listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                Session session = new Session { World = world };
                lock (world)
                    world.Connections.Add(session);
                _ = session.Serve(context);
            }
        }

        /// <summary>
        /// Stops listening and drops every connection, as a server that goes away.
        /// </summary>
        public void Stop()
        {
            Listener.Stop();
            lock (world)
                foreach (Session session in world.Connections)
                    session.Socket?.Abort();
        }
    }

    class Block
    {
        public BlockType Type;
        public int HitPoints, Value;

        public Block(BlockType type)
        {
            Type = type;
            HitPoints = type == BlockType.Stone ? 2 : type == BlockType.Gold ? 3 : type == BlockType.Emerald ? 4 : 0;
            Value = type == BlockType.Stone ? 1 : type == BlockType.Gold ? 5 : type == BlockType.Emerald ? 10 : 0;
        }
    }

    class Account
    {
        public int Id, X = World.SpawnX, Y = World.SpawnY, Money;
        public string PasswordHash, Name;
        public Block LastDug;
    }

    /// <summary>
    /// A HardStone border, floor around the spawn point, Stone elsewhere with some Gold and Emerald.
    /// </summary>
    class World
    {
        public const int Width = 12, Height = 10, SpawnX = 5, SpawnY = 5;
        public readonly Block[,] Map = new Block[Width, Height];
        public readonly Dictionary<string, Account> Accounts = new Dictionary<string, Account>();
        public readonly List<Session> Players = new List<Session>(), Connections = new List<Session>();

        public World()
        {
            for (int x = 0; x < Width; x++)
                for (int y = 0; y < Height; y++)
                    Map[x, y] = new Block(
                        x == 0 || y == 0 || x == Width - 1 || y == Height - 1 ? BlockType.HardStone :
                        Math.Abs(x - SpawnX) <= 1 && Math.Abs(y - SpawnY) <= 1 ? BlockType.Floor :
                        (x * 3 + y) % 11 == 0 ? BlockType.Emerald :
                        (x + y * 2) % 7 == 0 ? BlockType.Gold : BlockType.Stone);
        }

        public Block At(int x, int y)
        {
            return x >= 0 && y >= 0 && x < Width && y < Height ? Map[x, y] : null;
        }
    }

    class Refused : Exception
    {
        public readonly ErrorCode Code;

        public Refused(ErrorCode code)
            : base(code.ToString())
        {
            Code = code;
        }
    }

    /// <summary>
    /// One client's connection. Requests are handled one at a time for the whole world.
    /// </summary>
    class Session
    {
        internal World World;
        internal WebSocket Socket;
        Account player;
        JsonData requestId;

        internal async Task Serve(HttpListenerContext context)
        {
            Socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            byte[] buffer = new byte[4096];
            try
            {
                while (true)
                {
                    MemoryStream message = new MemoryStream();
                    WebSocketReceiveResult received;
                    do
                    {
                        received = await Socket.ReceiveAsync(buffer, CancellationToken.None);
                        message.Write(buffer, 0, received.Count);
                    } while (!received.EndOfMessage);
                    if (received.MessageType == WebSocketMessageType.Close)
                        break;
                    OnMessage(Encoding.UTF8.GetString(message.ToArray()));
                }
                if (Socket.State == WebSocketState.CloseReceived)
                    await Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
            catch (WebSocketException)
            {
            }
            lock (World)
            {
                Logout();
                World.Connections.Remove(this);
            }
        }

        void OnMessage(string text)
        {
            JsonData request = JsonMapper.ToObject(text);
            lock (World)
            {
                requestId = request.HasKey("id") ? request["id"] : null;
                try
                {
                    Handle((string)request["method"], request.HasKey("params") ? request["params"] : null);
                }
                catch (Refused refused)
                {
                    Reply("error", Json("code", (int)refused.Code, "message", refused.Message));
                }
            }
        }

        void Handle(string method, JsonData parameters)
        {
            if (method == "register")
                Register((string)parameters["email"], (string)parameters["passwordHash"], (string)parameters["name"]);
            else if (method == "login")
                Login((string)parameters["email"], (string)parameters["passwordHash"]);
            else if (method == "disconnect")
            {
                Logout();
                Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait();
            }
            else if (player == null)
                throw new Refused(ErrorCode.notLoggedIn);
            else if (method == "move")
                Move((int)parameters["x"], (int)parameters["y"]);
            else if (method == "dig")
                Dig((int)parameters["x"], (int)parameters["y"]);
            else if (method == "playerStats")
                Reply("result", Stats(player));
            else if (method == "blockStats")
            {
                if (player.LastDug == null)
                    throw new Refused(ErrorCode.nothingToDig);
                Reply("result", Json("id", (int)player.LastDug.Type, "hitPoints", player.LastDug.HitPoints, "value", player.LastDug.Value));
            }
        }

        void Register(string email, string passwordHash, string name)
        {
            if (string.IsNullOrEmpty(passwordHash))
                throw new Refused(ErrorCode.passwordIsNotSecure);
            if (World.Accounts.ContainsKey(email))
                throw new Refused(ErrorCode.accountExists);
            World.Accounts[email] = new Account { Id = World.Accounts.Count + 1, PasswordHash = passwordHash, Name = name };
            Reply("result", Json());
        }

        void Login(string email, string passwordHash)
        {
            Account account;
            if (player != null)
                throw new Refused(ErrorCode.alreadyLoggedIn);
            if (!World.Accounts.TryGetValue(email, out account) || account.PasswordHash != passwordHash)
                throw new Refused(ErrorCode.wrongEmailOrPassword);

            player = account;
            Reply("result", Stats(player));
            JsonData added = List();
            for (int x = 0; x < World.Width; x++)
                for (int y = 0; y < World.Height; y++)
                    added.Add(BlockJson(x, y));
            Notify("blocks", Json("removed", List(Json("x", 0, "y", 0, "width", World.Width, "height", World.Height)), "added", added));
            Notify("entitiesAdded", List(World.Players.Select(other => Stats(other.player)).ToArray()));
            Everyone("entitiesAdded", List(Stats(player)));
            World.Players.Add(this);
        }

        void Logout()
        {
            if (!World.Players.Remove(this))
                return;
            Everyone("entitiesRemoved", List(Json("id", player.Id)));
            player = null;
        }

        void Move(int x, int y)
        {
            if (Math.Abs(x - player.X) + Math.Abs(y - player.Y) != 1)
                throw new Refused(ErrorCode.movePositionOutOfRange);
            Block block = World.At(x, y);
            if (block == null || block.Type != BlockType.Floor)
                throw new Refused(ErrorCode.movePositionIsBlocked);

            player.X = x;
            player.Y = y;
            Reply("result", Json());
            Everyone("entitiesUpdated", List(Json("id", player.Id, "x", x, "y", y)), this);
        }

        void Dig(int x, int y)
        {
            int distanceX = Math.Abs(x - player.X), distanceY = Math.Abs(y - player.Y);
            if (distanceX > 1 || distanceY > 1 || distanceX + distanceY == 0)
                throw new Refused(ErrorCode.digPositionOutOfRange);
            Block block = World.At(x, y);
            if (block == null || block.Type == BlockType.Floor)
                throw new Refused(ErrorCode.nothingToDig);
            if (block.Type == BlockType.HardStone)
                throw new Refused(ErrorCode.unableToDig);

            block.HitPoints--;
            player.LastDug = block;
            Reply("result", Json());
            Everyone("event", Json("type", (int)EventType.Dig, "data", Json("digger", player.Id, "block", BlockJson(x, y))));
            if (block.HitPoints > 0)
                return;

            World.Map[x, y] = new Block(BlockType.Floor);
            player.Money += block.Value;
            Everyone("blockUpdate", BlockJson(x, y));
            Everyone("entitiesUpdated", List(Json("id", player.Id, "money", player.Money)));
        }

        JsonData BlockJson(int x, int y)
        {
            BlockType type = World.Map[x, y].Type;
            return Json("x", x, "y", y, "type", (int)type, "isWalkable", type == BlockType.Floor);
        }

        static JsonData Stats(Account account)
        {
            return Json("id", account.Id, "type", (int)EntityType.Player, "x", account.X, "y", account.Y, "name", account.Name, "money", account.Money);
        }

        void Reply(string key, JsonData value)
        {
            if (requestId != null)
                Send(Json("id", requestId, key, value).ToJson());
        }

        void Send(string text)
        {
            Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        }

        void Notify(string method, JsonData parameters)
        {
            Send(Json("method", method, "params", parameters).ToJson());
        }

        void Everyone(string method, JsonData parameters, Session except = null)
        {
            foreach (Session session in World.Players)
                if (session != except)
                    session.Notify(method, parameters);
        }

        static JsonData Json(params object[] pairs)
        {
            JsonData data = new JsonData();
            data.SetJsonType(JsonType.Object);
            for (int i = 0; i < pairs.Length; i += 2)
                data[(string)pairs[i]] = pairs[i + 1] as JsonData ?? new JsonData(pairs[i + 1]);
            return data;
        }

        static JsonData List(params JsonData[] items)
        {
            JsonData list = new JsonData();
            list.SetJsonType(JsonType.Array);
            foreach (JsonData item in items)
                list.Add(item);
            return list;
        }
    }
}
