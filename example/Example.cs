// The start: does the host's part and no more. It builds the MiniTest scene that Unity would load,
// with blank placeholder prefabs, then runs the stand-in engine's frame loop with its console
// device on standard input.
using System;
using MiniTest;
using ServerCommands;
using UnityEngine;

public static class Example
{
    public static void Main(string[] args)
    {
        BuildScene(args.Length > 0 ? args[0] : "ws://127.0.0.1:4649");
        FrameLoop.Run(Console.In);
    }

    public static Client BuildScene(string serverUrl)
    {
        GameObject camera = new GameObject("Main Camera");
        camera.AddComponent<Camera>();
        camera.transform.rotation = Quaternion.Euler(90, 0, 0);

        GameObject playerPosition = new GameObject("PlayerPosition");
        playerPosition.AddComponent<MoveToPosition>();

        // Prefabs are assets, not scene objects: they wait under an inactive holder.
        GameObject prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);

        GameObject clientObject = new GameObject("Client");
        clientObject.SetActive(false);
        Client client = clientObject.AddComponent<Client>();
        client.LocalServerUrl = client.TestServerUrl = serverUrl;
        client.PlayerPosition = playerPosition;
        BlockType[] types = (BlockType[])Enum.GetValues(typeof(BlockType));
        client.BlockPrefabs = Array.ConvertAll(types, type => Prefab(type + " Block", prefabs, true));
        client.WalkablePrefabs = Array.ConvertAll(types, type => Prefab(type + " Walkable", prefabs, true));
        client.MarkerPrefab = Prefab("Marker", prefabs, false);
        client.PlayersPrefab = Prefab("Player", prefabs, false);
        client.PlayersPrefab.AddComponent<MoveToPosition>();
        clientObject.SetActive(true);
        return client;
    }

    static GameObject Prefab(string name, GameObject holder, bool withCollider)
    {
        GameObject prefab = new GameObject(name);
        prefab.transform.parent = holder.transform;
        if (withCollider)
            prefab.AddComponent<Collider>();
        return prefab;
    }
}
