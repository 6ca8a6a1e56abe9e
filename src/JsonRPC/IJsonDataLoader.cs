/*
 * Contract for types that accept a LitJson JsonData value through Load.
 */
using LitJson;

namespace JsonRPC
{
    public interface IJsonDataLoader
    {
        void Load(JsonData data);
    }
}
