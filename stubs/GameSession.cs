// The game's start, a stand-in for what the game and BepInEx's chainloader do: host a session or join
// one as a client, load the plug-ins of an assembly, and let a player place scrap, type at the ship's
// terminal, walk away from it and change a config entry while running.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public sealed class GameSession : IDisposable
{
    /// <summary>Where the chainloader keeps the plug-ins; they load once per process and outlive sessions.</summary>
    private static GameObject manager;

    public readonly NetworkManager Host;
    /// <summary>The joined client's game, or null when this process only hosts.</summary>
    public readonly NetworkManager Client;
    public readonly StartOfRound Round;
    public readonly Terminal Terminal;
    public readonly TimeOfDay TimeOfDay;
    public readonly PlayerControllerB LocalPlayer;
    private readonly List<GameObject> scene = new List<GameObject>();

    public static GameSession StartHost(Assembly plugins) => new GameSession(plugins, false, true);

    /// <summary>Joins a host in the same process; hostHasPlugins false stands for a host whose game lacks them.</summary>
    public static GameSession Join(Assembly plugins, bool hostHasPlugins = true) => new GameSession(plugins, true, hostHasPlugins);

    private GameSession(Assembly plugins, bool asClient, bool hostHasPlugins)
    {
        Host = NetworkManager.StartHost();
        NetworkManager.Singleton = Host;

        var host = Add<PlayerControllerB>("Host");
        host.isPlayerControlled = true;
        host.playerUsername = "Host";
        var client = Add<PlayerControllerB>("Client");
        client.actualClientId = 1;
        client.isPlayerControlled = asClient;
        client.playerUsername = "Client";
        LocalPlayer = asClient ? client : host;

        Round = Add<StartOfRound>("StartOfRound");
        Round.allPlayerScripts = new[] { host, client };
        Round.shipInnerRoomBounds = Add<Collider>("ShipInnerRoom");
        Round.shipInnerRoomBounds.bounds = new Bounds(new Vector3(0, 0, 0), new Vector3(10, 6, 20));
        Terminal = Add<Terminal>("Terminal");
        Terminal.screenText = Terminal.gameObject.AddComponent<TMP_InputField>();
        Terminal.groupCredits = 60;
        TimeOfDay = TimeOfDay.Instance = Add<TimeOfDay>("TimeOfDay");
        HUDManager.Instance = Add<HUDManager>("HUDManager");
        GameNetworkManager.Instance = Add<GameNetworkManager>("GameNetworkManager");
        GameNetworkManager.Instance.localPlayerController = LocalPlayer;

        if (manager == null)
        {
            manager = new GameObject("BepInEx_Manager");
            foreach (Type t in plugins.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null)) manager.AddComponent(t);
        }

        Terminal.Start();
        Round.Start();
        if (!hostHasPlugins) Host.CustomMessagingManager.handlers.Clear();
        if (!asClient) return;

        Client = NetworkManager.StartClient(Host);
        NetworkManager.Singleton = Client;
        Round.Start();
        while (NetworkManager.HasQueuedMessages) NetworkManager.Tick();
    }

    private T Add<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        scene.Add(go);
        return go.AddComponent<T>();
    }

    /// <summary>Places an item on the ship's floor, or off the ship, spawned by the host.</summary>
    public T Place<T>(int value, string name, bool onShip = true) where T : GrabbableObject
    {
        var g = Add<T>(name);
        g.itemProperties = ScriptableObject.CreateInstance<Item>();
        g.itemProperties.itemName = name;
        g.itemProperties.isScrap = true;
        g.scrapValue = value;
        g.isInShipRoom = onShip;
        g.transform.position = onShip ? new Vector3(1, 0, scene.Count % 9) : new Vector3(0, 0, 50);
        OnHost(() => g.gameObject.AddComponent<NetworkObject>().Spawn());
        return g;
    }

    /// <summary>The local player steps up to the terminal, types a line and presses Enter.</summary>
    public TerminalNode Type(string line)
    {
        LocalPlayer.inTerminalMenu = true;
        Terminal.screenText.text += line;
        Terminal.textAdded = line.Length;
        Terminal.OnSubmit();
        return Terminal.currentNode;
    }

    public void WalkAway()
    {
        Terminal.QuitTerminal();
        LocalPlayer.inTerminalMenu = false;
    }

    public void Tick() => NetworkManager.Tick();

    /// <summary>Changes a plug-in's config entry (<c>Section.Key</c>) on the host's side, as a config manager would.</summary>
    public void SetConfig(string sectionDotKey, string value)
    {
        OnHost(() =>
        {
            foreach (BaseUnityPlugin p in manager.components.OfType<BaseUnityPlugin>()) p.Config[sectionDotKey].SetSerializedValue(value);
        });
    }

    private void OnHost(Action action)
    {
        NetworkManager before = NetworkManager.Singleton;
        NetworkManager.Singleton = Host;
        try { action(); }
        finally { NetworkManager.Singleton = before; }
    }

    /// <summary>The ship scene goes away, then the games leave the network.</summary>
    public void Dispose()
    {
        Round.OnDestroy();
        Host.Shutdown();
        if (Client != null) Client.Shutdown();
        NetworkManager.Singleton = null;
        foreach (GameObject go in scene) UnityEngine.Object.Destroy(go);
    }
}
