/*
 * Defines the data shapes and handlers for messages the server pushes. Handlers built on
 * RequestHandler<T> convert incoming params with LitJson's JsonMapper, which fills public fields
 * by name, then pass the typed object to an optional callback. The Entities handlers pass the raw
 * JsonData on, and Event picks a BaseEvent subclass by a numeric type code. BlockData, Entity,
 * DigEvent and PlayerStatsData also fill themselves through IJsonDataLoader.Load, reading only
 * named keys.
 */
using System;
using LitJson;
using JsonRPC;

namespace ServerCommands
{
    public class BlockData : IJsonDataLoader
    {
        public int x;
        public int y;
        public bool isWalkable;
        public BlockType type;
        public string owner;
        public int hitPoints;

        public BlockData ()
        {
        }

        /// <summary>
        /// Used when BlockData is read as an IJsonDataLoader, as DigEvent does; data reaching
        /// BlockUpdate goes through JsonMapper instead and does not call this.
        /// </summary>
        public void Load (JsonData data)
        {
            data.TryGetValue ("isWalkable", ref isWalkable);
            data.TryGetValue ("x", ref x);
            data.TryGetValue ("y", ref y);
            data.TryGetEnumValue ("type", ref type);
            data.TryGetValue ("owner", ref owner);
        }
    }

    public class BlockUpdate : RequestHandler<BlockData>
    {
        Action<BlockData> onBlockUpdate;
        
        public BlockUpdate (Action<BlockData> onBlockUpdate = null)
        {
            this.onBlockUpdate = onBlockUpdate;
        }

        /// <summary>
        /// The callback is optional; without one, the update is dropped.
        /// </summary>
        public override void Handle (BlockData blockData)
        {
            if (onBlockUpdate != null)
                onBlockUpdate (blockData);
        }
    }

    /// <summary>
    /// A plain shape for JsonMapper, whose field names must match the JSON member names exactly.
    /// </summary>
    public class RemoveBlocksRect
    {
        public int x;
        public int y;
        public int width;
        public int height;
    }

    public class BlocksData
    {
        public RemoveBlocksRect[] removed;
        public BlockData[] added;
    }

    public class Blocks : RequestHandler<BlocksData>
    {
        Action<BlocksData> onBlocks;
        
        public Blocks (Action<BlocksData> onBlocks = null)
        {
            this.onBlocks = onBlocks;
        }

        public override void Handle (BlocksData blocks)
        {
            if (onBlocks != null)
                onBlocks (blocks);
        }
    }


    /// <summary>
    /// Passes the params on untouched and leaves parsing to the callback.
    /// </summary>
    public class EntitiesAdded : IRequestHandlerBase, IRequestHandler
    {
        Action<JsonData> onEntitiesAdded;

        public EntitiesAdded (Action<JsonData> onEntitiesAdded = null)
        {
            this.onEntitiesAdded = onEntitiesAdded;
        }

        public void Handle (JsonData parameters)
        {
            if (onEntitiesAdded != null)
                onEntitiesAdded (parameters);
        }
    }

    public class EntitiesRemoved : IRequestHandlerBase, IRequestHandler
    {
        Action<JsonData> onEntitiesRemoved;

        public EntitiesRemoved (Action<JsonData> onEntitiesRemoved = null)
        {
            this.onEntitiesRemoved = onEntitiesRemoved;
        }

        public void Handle (JsonData parameters)
        {
            if (onEntitiesRemoved != null)
                onEntitiesRemoved (parameters);
        }
    }

    public class EntitiesUpdated : IRequestHandlerBase, IRequestHandler
    {
        Action<JsonData> onEntitiesUpdated;

        public EntitiesUpdated (Action<JsonData> onEntitiesUpdated = null)
        {
            this.onEntitiesUpdated = onEntitiesUpdated;
        }

        public void Handle (JsonData parameters)
        {
            if (onEntitiesUpdated != null)
                onEntitiesUpdated (parameters);
        }
    }

    public class Entity : IJsonDataLoader
    {
        public int id;
        EntityType type;
        public float x;
        public float y;

        public Entity() {
        }

        /// <summary>
        /// The id is read with the indexer and an int cast, so it must be present and hold an int,
        /// while type, x and y use TryGet helpers. The method is virtual so subclasses can read
        /// more keys after calling it.
        /// </summary>
        public virtual void Load (JsonData data)
        {
            this.id = (int)data ["id"];
            data.TryGetEnumValue ("type", ref this.type);
            data.TryGetValue ("x", ref this.x);
            data.TryGetValue ("y", ref this.y);
        }
    }

    public class DigEvent : BaseEvent
    {
        public int DiggerId;
        /// <summary>
        /// Created up front so Load has an object to fill.
        /// </summary>
        public BlockData Block = new BlockData ();

        public override void Load (JsonData data)
        {
            data.TryGetValue ("digger", ref DiggerId);
            Block.Load (data ["block"]);
        }
    }

    public abstract class BaseEvent : IJsonDataLoader
    {
        public EventType Type;

        public abstract void Load (JsonData data);
    }

    public class Event : IRequestHandlerBase, IRequestHandler
    {
        Action<BaseEvent> onEvent;

        /// <summary>
        /// Maps each type code to the BaseEvent subclass to build. The constructor registers only
        /// Dig, and any registered subclass needs a public parameterless constructor for Activator.
        /// </summary>
        public System.Collections.Generic.Dictionary<EventType, Type> eventTypes = new System.Collections.Generic.Dictionary<EventType, Type> ();

        public Event (Action<BaseEvent> onEvent = null)
        {
            this.onEvent = onEvent;
            eventTypes [EventType.Dig] = typeof(DigEvent);
        }

        public void Handle (JsonData data)
        {
            // The type code arrives as an int and is cast to EventType; a code with no entry in
            // eventTypes makes Handle return without calling onEvent.
            EventType type = (EventType)((int)data ["type"]);

            Type eventType;
            if (!eventTypes.TryGetValue (type, out eventType))
                return;

            BaseEvent eventData = (BaseEvent)Activator.CreateInstance (eventType);
            eventData.Type = type;
            // The data member is optional; without it, the event keeps its field defaults but is
            // still delivered.
            if (data.HasKey ("data"))
                eventData.Load (data ["data"]);

            if (onEvent != null)
                onEvent (eventData);
        }
    }

    public class PlayerStatsData : Entity
    {
        public string name;
        public int money;

        public override void Load (JsonData data)
        {
            // Calls the Entity reader first, so id is required here too.
            base.Load (data);
            data.TryGetValue ("name", ref this.name);
            data.TryGetValue ("money", ref this.money);
        }
    }

    public abstract class RequestHandler<T> : IRequestHandlerBase, IRequestHandler
    {
        public abstract void Handle (T parameters);

        public void Handle (JsonData parameters)
        {
            // Round-trips the JsonData through a JSON string so JsonMapper.ToObject<T> can map it
            // onto T by field name.
            Handle (JsonMapper.ToObject<T> (parameters.ToJson ()));
        }
    }

    public abstract class RequestWithResponseHandler<T> : IRequestHandlerBase, IRequestWithResponseHandler
    {
        public abstract void Handle (T parameters, Response response);

        public void Handle (JsonData parameters, Response response)
        {
            // Uses the same round trip as RequestHandler<T> and also passes the Response, which
            // replies with the request's id.
            Handle (JsonMapper.ToObject<T> (parameters.ToJson ()), response);
        }
    }

}
