// Mount Up's host: does BepInEx's part (loads the plug-in) and the game's part (network, Hud,
// Game.Start, two players and a tamed creature for each prefab named on the command line).
using System;
using BepInEx.Configuration;
using MountUp;
using UnityEngine;

Mount plugin = Host.LoadPlugin();
plugin.Config.TryGetEntry("General", "MountModifierKey", out ConfigEntry<KeyCode> modifierKey);
Host.StartGame();
Player rider = Host.SpawnPlayer("Rider", Vector3.zero);
Player guest = Host.SpawnPlayer("Guest", Vector3.zero);

for (int i = 0; i < args.Length; i++)
{
    Character creature = Host.SpawnCreature(args[i], new Vector3(10f * i, 0f, 0f));
    Transform visual = creature.GetVisual().transform;
    Transform seat = visual.GetChild(visual.childCount - 1);
    Console.WriteLine(seat.name == "MountPoint" ? $"{args[i]}: MountPoint at {seat.position}" : $"{args[i]}: no MountPoint");

    Host.Interact(rider, creature.gameObject, modifierKey.Value);
    ZDO zdo = ZDOMan.instance.GetZDO(creature.GetZDOID());
    Console.WriteLine($"Rider mounted: {Mount.isMounted}, attached: {rider.IsAttached()}, rider in ZDO: {zdo.GetZDOID("rider")} (Rider is {rider.GetZDOID()})");
    if (!Mount.isMounted)
    {
        continue;
    }

    rider.SetLookDir(new Vector3(1f, 0f, 1f));
    for (int frame = 0; frame < 4; frame++)
    {
        Time.time += 0.25f;
        rider.SetControls(Vector3.forward, false, false, false, false, false, false, false, true, false);
        rider.CheckRun(rider.m_moveDir, 0.25f);
        Console.WriteLine($"t={Time.time:F2} {args[i]} moves {creature.m_moveDir}, runs: {creature.m_run}, AI on: {creature.GetBaseAI().enabled}; Rider stamina {rider.m_stamina:F2}");
    }

    // The guest plays on another client, whose copy of the plug-in has nobody mounted.
    (bool, bool, Character) riderClient = (Mount.isMounted, Mount.isPassenger, Mount.mount);
    (Mount.isMounted, Mount.isPassenger, Mount.mount) = (false, false, null);
    Host.Interact(guest, creature.gameObject, modifierKey.Value);
    Console.WriteLine($"Guest attached: {guest.IsAttached()} at {guest.m_attachPoint?.name ?? "nothing"}, passenger in ZDO: {zdo.GetZDOID("passenger")}");
    guest.SetControls(Vector3.zero, false, false, false, false, false, true, false, false, false);
    (Mount.isMounted, Mount.isPassenger, Mount.mount) = riderClient;

    Time.time += 0.25f;
    rider.SetControls(Vector3.zero, false, false, false, false, false, true, false, false, false);
    Console.WriteLine($"Rider jumped off: attached: {rider.IsAttached()}, {args[i]} AI on: {creature.GetBaseAI().enabled}");
}

UnityEngine.Object.Destroy(plugin);

public static class Host
{
    // BepInEx's part: the plug-in added to a GameObject; its settings are in BepInEx/config/Ralnelor.MountUp.cfg.
    public static Mount LoadPlugin() => new GameObject("BepInEx_Manager").AddComponent<Mount>();

    // The game's part: the networking singletons, a Hud, and Game.Start sent as the engine sends it.
    public static void StartGame()
    {
        new ZDOMan(1L);
        new ZRoutedRpc();
        new ZNetScene();
        GameObject gameMain = new GameObject("_GameMain");
        gameMain.AddComponent<Hud>();
        gameMain.AddComponent<Game>();
        gameMain.SendMessage("Start");
    }

    public static Player SpawnPlayer(string name, Vector3 position) => Spawn<Player>("Player", name, position);

    // A tamed creature as the game spawns a prefab, with LevelEffects on its visual when scales are given.
    public static Humanoid SpawnCreature(string prefab, Vector3 position, int level = 1, params float[] levelScales)
    {
        Humanoid creature = Spawn<Humanoid>(prefab + "(Clone)", prefab, position);
        creature.m_tamed = true;
        creature.m_level = level;
        if (levelScales.Length > 0)
        {
            LevelEffects levelEffects = creature.GetVisual().AddComponent<LevelEffects>();
            foreach (float scale in levelScales)
            {
                levelEffects.m_levelSetups.Add(new LevelEffects.LevelSetup { m_scale = scale });
            }
        }
        creature.gameObject.AddComponent<BaseAI>();
        creature.gameObject.AddComponent<Tameable>();
        return creature;
    }

    // The player's interact key, with the modifier key held.
    public static void Interact(Player player, GameObject target, KeyCode modifier)
    {
        Input.Press(modifier);
        player.Interact(target, false);
        Input.Release(modifier);
    }

    // A spawned object as the game builds it: a "Visual" child holding the model, its ZDO and collider.
    private static T Spawn<T>(string objectName, string hoverName, Vector3 position) where T : Character, new()
    {
        GameObject go = new GameObject(objectName);
        go.transform.position = position;
        GameObject visual = new GameObject("Visual") { transform = { parent = go.transform } };
        new GameObject("Model").transform.parent = visual.transform;
        go.AddComponent<ZNetView>();
        CapsuleCollider collider = go.AddComponent<CapsuleCollider>();
        collider.height = 1.85f;
        collider.center = new Vector3(0f, 0.925f, 0f);
        T character = go.AddComponent<T>();
        character.m_name = hoverName;
        return character;
    }
}
