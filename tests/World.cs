using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyvaRen.Tests;

/// <summary>
/// The loader's and the game's part for one test: a temporary root, the plugin added as the loader
/// adds it, and a world (listen host, dedicated server or client) from the stand-in content.
/// </summary>
internal sealed class World : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "cyvaren-" + Guid.NewGuid().ToString("N"));
    public readonly StringWriter Log = new();
    public GameObject Loader;
    public GameObject Main;
    public ZNetScene Scene;
    public Player Player;

    /// <param name="config">Lines written into the config file before the plugin loads.</param>
    public World(string mode = "host", string config = null, string name = "Test")
    {
        Application.persistentDataPath = Root;
        if (config != null)
        {
            Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(Root, "BepInEx", "config", Plugin.Guid + ".cfg"), config);
        }
        System.Console.SetOut(Log);
        Input.ReleaseAll();
        Loader = new GameObject("BepInEx_Manager");
        Loader.AddComponent<Plugin>();
        Start(mode, name);
    }

    /// <summary>host = listen host with a local player, server = dedicated, client = a client with a player.</summary>
    public void Start(string mode = "host", string name = "Test")
    {
        Main = new GameObject("_GameMain");
        Main.AddComponent<Game>();
        Main.AddComponent<ObjectDB>();
        Main.AddComponent<MessageHud>();
        Main.AddComponent<MaterialMan>();
        Main.AddComponent<Chat>();
        ZNet.m_isServer = mode != "client";
        ZNet.m_isDedicated = mode == "server";
        ZNet.m_worldName = name;
        Scene = new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        new GameObject("_ZNet").AddComponent<ZNet>();
        if (mode != "server")
        {
            Player = new GameObject("Player").AddComponent<Player>();
            Player.transform.position = new Vector3(0f, 0f, -3f);
        }
    }

    /// <summary>The game closes the world: ZNet.Shutdown, then the scene goes.</summary>
    public void Stop()
    {
        ZNet.instance?.Shutdown();
        foreach (var go in new[] { Main, Scene?.gameObject, Player?.gameObject }) if (go != null) UnityEngine.Object.Destroy(go);
        Player = null;
    }

    public void Dispose()
    {
        Stop();
        UnityEngine.Object.Destroy(Loader);
        Input.ReleaseAll();
        System.Console.SetOut(new StreamWriter(System.Console.OpenStandardOutput()) { AutoFlush = true });
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    public static ZDO Zdo(ZNetView view) => view.GetZDO();
    public ZNetView Spawn(string prefab, float x, float z = 0f) => GameContent.Spawn(prefab, new Vector3(x, 0f, z));

    /// <summary>Steps frames; the server plans 10 s after its links load, so a first run needs 11 s.</summary>
    public void Run(float seconds) => Frame.Run(seconds, 0.25f);

    /// <summary>Hovers <paramref name="target"/> and clicks with Alt (and the given keys) held, as a player would.</summary>
    public void Click(ZNetView target, KeyCode button, params KeyCode[] held)
    {
        Player.m_hovering = target.gameObject;
        Input.Hold(KeyCode.LeftAlt);
        Input.Hold(held);
        Input.Press(button);
        Frame.Step(0.1f);
        Input.Release(button, KeyCode.LeftAlt);
        Input.Release(held);
    }

    /// <summary>Link station to chest in the role that the button selects.</summary>
    public void Link(ZNetView station, ZNetView chest, KeyCode button = KeyCode.Mouse0)
    {
        Click(station, button);
        Click(chest, button);
    }

    public List<string> Shown => MessageHud.instance.m_shown;
    public string LastShown => Shown.LastOrDefault();

    /// <summary>Calls kept by the stand-in for the given object (or for none) and method.</summary>
    public static List<ZRoutedRpc.Call> Sent(string method, ZDO target = null) =>
        ZRoutedRpc.instance.m_sent.Where(c => c.Method == method && (target == null || c.Object == target.m_uid)).ToList();
}
