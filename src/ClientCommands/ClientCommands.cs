/*
 * Typed JSON-RPC requests that the client sends to the server, together with the loaders that fill
 * in their replies. Each request class passes a method name and a parameter object built by its
 * static CreateParameters to the Request base, and names the result type and GenericError as the
 * types the reply is loaded into. Result types implement IJsonDataLoader and copy fields out of
 * the reply JsonData in Load. Commands that take no arguments pass null parameters.
 */
using System.Security.Cryptography;

using LitJson;
using JsonRPC;
using ServerCommands;

namespace ClientCommands
{
    public class BlockStatsData: IJsonDataLoader
    {
        public int
            id,
            hitPoints,
            value;

        /// <summary>
        /// Each field goes through TryGetValue, so a reply that omits a key keeps that field's
        /// previous value, 0 on a new instance.
        /// </summary>
        public void Load(JsonData data)
        {
            data.TryGetValue("id", ref id);
            data.TryGetValue("hitPoints", ref hitPoints);
            data.TryGetValue("value", ref value);
        }
    }
    public class BlockStats : Request<BlockStatsData, GenericError>
    {
        public BlockStats()
            : base("blockStats", null)
        {
        }
    }

    public class DigResult: IJsonDataLoader
    {
        /// <summary>
        /// Nothing is read from a successful dig reply, so callers learn only that it succeeded.
        /// </summary>
        public void Load(JsonData data)
        {

        }
    }
    public class Dig : Request<DigResult, GenericError>
    {
        static JsonData CreateParameters(int x, int y)
        {
            JsonData ret = new JsonData();
            ret["x"] = x;
            ret["y"] = y;
            return ret;
        }
        public Dig(int x, int y)
            : base("dig", CreateParameters(x, y))
        {
        }
    }

    public class Disconnect : Request
    {
        public Disconnect()
            : base("disconnect", null)
        {

        }
    }

    public class GenericError : IJsonDataLoader
    {
        public ErrorCode code;
        public string message;

        public void Load(JsonData data)
        {
            data.TryGetValue("message", ref message);
            // Unlike message, code is read through the indexer and cast through int to ErrorCode,
            // so the reply is expected to carry a numeric code.
            code = (ErrorCode)(int)data["code"];
        }
    }

    public class Login : Request<PlayerStatsData, GenericError>
    {
        static JsonData CreateParameters(string username, string passwordHash)
        {
            JsonData ret = new JsonData();
            // The caller's user name goes out under the "email" key, the same key that Register
            // uses.
            ret["email"] = username;
            ret["passwordHash"] = passwordHash;
            return ret;
        }
        public Login(string email, string passwordHash)
            : base("login", CreateParameters(email, passwordHash))
        {
        }
    }

    public class MoveResult: IJsonDataLoader
    {
        public void Load(JsonData data)
        {

        }
    }
    public class Move : Request<MoveResult, GenericError>
    {
        static JsonData CreateParameters(int x, int y)
        {
            JsonData ret = new JsonData();
            ret["x"] = x;
            ret["y"] = y;
            return ret;

        }
        public Move(int x, int y)
            : base("move", CreateParameters(x, y))
        {
        }
    }

    public class PlayerStats : Request<PlayerStatsData, GenericError>
    {
        public PlayerStats()
            : base("playerStats", null)
        {

        }
    }

    public class RegisterResult: IJsonDataLoader
    {
        public void Load(JsonData data)
        {

        }
    }
    public class Register : Request<RegisterResult, GenericError>
    {
        static JsonData CreateParameters(string email, string passwordHash, string displayName)
        {
            JsonData ret = new JsonData();
            ret["email"] = email;
            ret["passwordHash"] = passwordHash;
            ret["name"] = displayName;
            return ret;
        }
        public Register(string email, string passwordHash, string displayName)
            : base("register", CreateParameters(email, passwordHash, displayName))
        {

        }
    }
}
