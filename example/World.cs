/*
 * Builds a small scripted world and drives it one typed line at a time. The constructor first
 * clears the engine's scene. It then makes item and piece prefabs (each piece with a cost, and
 * some with a required workbench), a workbench the player did not build, a no-build place, and a
 * player holding a hammer with starting stacks. Only after all that does it attach the plug-in
 * class, so the plug-in's Awake finds everything already in place. Run carries out one line,
 * prints Help when a word is unknown or cannot be parsed, and then advances the frame loop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// The host's part: a small world (piece prefabs with requirements, a workbench, a player with a
/// hammer and an inventory), the mod loaded as BepInEx loads it, and the player's actions.
/// </summary>
public sealed class World
{
    public const string Help = "words: bp ... | build <prefab> <x> <y> <z> [yaw] | move <x> <y> <z> | aim <x> <y> <z> | aim none | rotate <steps> | press <key> | buildmode on|off | pickup <item> <amount> | hud on|off | wait <frames> | print";
    /// <summary>
    /// Each frame adds this to Time.unscaledTime, so 'wait 10' moves the clock on by one second.
    /// </summary>
    public const float FrameSeconds = 0.1f;

    public readonly Terminal Console = new Terminal();
    public readonly Player Player;
    public readonly ItemDrop.ItemData Hammer;
    private readonly ZNetScene _scene;
    /// <summary>
    /// Maps short keys such as "wood" to item prefabs; Prefab and Pickup read it, so an unknown key
    /// throws KeyNotFoundException, which Run catches.
    /// </summary>
    private readonly Dictionary<string, ItemDrop> _items = new Dictionary<string, ItemDrop>();

    public World(string configPath)
    {
        // Destroys every live object and drops running coroutines, so a World built after another
        // starts from an empty scene, though the frame count keeps counting.
        HostLoop.Reset();
        Paths.ConfigPath = configPath;
        // With only "Default" before it, "ghost" becomes layer 1; the check keeps later Worlds
        // from adding a duplicate name.
        if (!LayerMask.s_names.Contains("ghost")) LayerMask.s_names.Add("ghost");
        var game = new GameObject("_Game");
        _scene = game.AddComponent<ZNetScene>();
        game.AddComponent<ZoneSystem>();
        game.AddComponent<MessageHud>();
        game.AddComponent<GameCamera>();
        new GameObject("_Hud").AddComponent<Hud>();
        DLCMan.instance = new DLCMan();
        Localization.instance = new Localization();
        Localization.instance.m_words["$item_hammer"] = "Hammer";

        foreach (var (key, token, word) in new[] { ("wood", "$item_wood", "Wood"), ("stone", "$item_stone", "Stone"), ("resin", "$item_resin", "Resin"),
            ("finewood", "$item_finewood", "Fine wood"), ("surtlingcore", "$item_surtlingcore", "Surtling core") })
        {
            var item = new GameObject(key).AddComponent<ItemDrop>();
            item.m_itemData.m_shared.m_name = token;
            item.gameObject.MakeAsset();
            _items[key] = item;
            Localization.instance.m_words[token] = word;
        }

        // Costs 10 wood and needs no station. Its CraftingStation is named "$piece_workbench", the
        // station the ward and wooden pieces require, and HaveBuildStationInRange finds any live
        // copy within 20 m.
        var workbench = Prefab("piece_workbench", "$piece_workbench", null, ("wood", 10));
        var station = workbench.AddComponent<CraftingStation>();
        station.m_name = "$piece_workbench";
        var ghostOnly = new GameObject("_GhostOnly");
        ghostOnly.transform.SetParent(workbench.transform);
        ghostOnly.SetActive(false);
        var torch = Prefab("piece_torch", "$piece_torch", null, ("wood", 1), ("resin", 2));
        torch.AddComponent<Light>();
        torch.AddComponent<LightFlicker>();
        torch.AddComponent<AudioSource>();
        var flames = new GameObject("flames");
        flames.AddComponent<ParticleSystem>();
        flames.transform.SetParent(torch.transform);
        // The player starts with no fine wood or surtling cores, and "$piece_ward" is not among
        // the known recipes added below. A placed copy's PrivateArea makes CheckAccess fail within
        // 10 m plus the radius asked for.
        var ward = Prefab("guard_stone", "$piece_ward", station, ("finewood", 5), ("surtlingcore", 1));
        ward.AddComponent<PrivateArea>();
        foreach (var prefab in new[] { workbench, torch, ward, Prefab("wood_floor", "$piece_woodfloor", station, ("wood", 2)),
            Prefab("wood_wall", "$piece_woodwall", station, ("wood", 2)), Prefab("stone_floor", "$piece_stonefloor", null, ("stone", 6)) })
            _scene.AddPrefab(prefab);

        // A workbench the player did not build, and a place where nothing may be built.
        Object.Instantiate(workbench, null).transform.position = new Vector3(0, 0, -6);
        // Location's default radius is 20, so IsInsideNoBuildLocation holds for (90, 0, 100) but
        // not for the origin.
        new GameObject("village").AddComponent<Location>().transform.position = new Vector3(100, 0, 100);

        Player = new GameObject("Player").AddComponent<Player>();
        foreach (var known in new[] { "$piece_workbench", "$piece_torch", "$piece_woodfloor", "$piece_woodwall", "$piece_stonefloor" }) Player.m_knownRecipes.Add(known);
        Hammer = new ItemDrop.ItemData { m_durability = 100f };
        Hammer.m_shared.m_name = "$item_hammer";
        Hammer.m_shared.m_useDurability = true;
        Hammer.m_shared.m_attack.m_attackStamina = 10f;
        Hammer.m_shared.m_attack.m_attackAnimation = "swing_hammer";
        Player.m_inventory.m_items.Add(Hammer);
        Player.m_rightItem = Hammer;
        Pickup("wood", 40);
        Pickup("stone", 20);
        Pickup("resin", 10);

        // As BepInEx does: the class marked as a plug-in in the plug-in's file, on a manager object.
        var plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "PeldeBex.Blueprints.dll")).GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
        new GameObject("BepInEx_Manager").AddComponent(plugin);
    }

    /// <summary>
    /// Builds a piece prefab while it is still a live object; AddPrefab turns it into an asset
    /// later. Each cost pair becomes a Requirement on the item prefab, so ("wood", 2) asks for 2
    /// wood.
    /// </summary>
    private GameObject Prefab(string name, string token, CraftingStation station, params (string item, int amount)[] cost)
    {
        var go = new GameObject(name);
        var piece = go.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_craftingStation = station;
        piece.m_resources = cost.Select(c => new Piece.Requirement { m_resItem = _items[c.item], m_amount = c.amount }).ToArray();
        go.AddComponent<ZNetView>();
        go.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(name, new Dictionary<string, float> { ["_ValueNoise"] = 1f, ["_TriplanarLocalPos"] = 0f }) };
        go.AddComponent<Collider>();
        return go;
    }

    private void Pickup(string item, int amount)
    {
        // Adds a new stack that shares the prefab's SharedData, and so its name, instead of
        // merging. CountItems and Print sum stacks by name, so 40 wood plus 'pickup wood 5' counts
        // 45.
        var data = new ItemDrop.ItemData { m_shared = _items[item].m_itemData.m_shared, m_stack = amount };
        Player.m_inventory.m_items.Add(data);
    }

    private static float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    private static Vector3 At(string[] w, int i) => new Vector3(F(w[i]), F(w[i + 1]), F(w[i + 2]));
    /// <summary>
    /// Assumes a turn about Y only. For Euler(0, 90, 0), y = sin 45° and w = cos 45°, so Atan2
    /// gives 45°, doubled to 90. Adding 360 and taking the remainder turns -90 into 270.
    /// </summary>
    private static float Yaw(Quaternion q) => ((float)(2 * Math.Atan2(q.y, q.w) * 180 / Math.PI) + 360f) % 360f;

    /// <summary>
    /// Does what one typed line says, then runs one frame (or as many as 'wait' says).
    /// </summary>
    public void Run(string line)
    {
        var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int frames = 1;
        try
        {
            switch (w.Length == 0 ? "" : w[0])
            {
                case "": break;
                case "bp": Console.TryRunCommand(line); break;
                case "build":
                    // An unknown prefab name gives null and so a NullReferenceException; the
                    // optional sixth word is yaw in degrees. Player.PlacePiece is called directly,
                    // so no resources are taken and nothing is checked.
                    Player.PlacePiece(_scene.GetPrefab(w[1]).GetComponent<Piece>(), At(w, 2), Quaternion.Euler(0, w.Length > 5 ? F(w[5]) : 0, 0), false, false);
                    break;
                case "move": Player.transform.position = At(w, 1); break;
                case "aim": Player.m_aimPoint = w[1] == "none" ? (Vector3?)null : At(w, 1); break;
                // Steps add up; Print shows steps times 22.5, so 'rotate 3' reads 67.5 degrees.
                case "rotate": Player.m_placeRotation += int.Parse(w[1]); break;
                // PressKey marks the key down for frameCount + 1, which is the frame this Run
                // itself runs below, so the plug-in's Update sees the press within this call.
                case "press": ZInput.PressKey(Enum.Parse<KeyCode>(w[1], true)); break;
                case "buildmode": Player.m_placeMode = w[1] == "on"; break;
                case "pickup": Pickup(w[1], int.Parse(w[2])); break;
                case "hud":
                    // 'hud off' with no HUD left throws NullReferenceException on the null
                    // instance, which is caught. 'hud on' twice makes a second HUD that replaces
                    // instance.
                    if (w[1] == "on") new GameObject("_Hud").AddComponent<Hud>();
                    else Object.Destroy(Hud.instance.gameObject);
                    break;
                case "wait": frames = int.Parse(w[1]); break;
                case "print": Print(); break;
                default: System.Console.WriteLine("[host] " + Help); break;
            }
        }
        catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is ArgumentException || ex is NullReferenceException || ex is KeyNotFoundException)
        {
            System.Console.WriteLine("[host] cannot do '" + line + "'; " + Help);
        }
        // Frames always come after the action, and a failed line still costs its one frame.
        for (int i = 0; i < frames; i++) HostLoop.Frame(FrameSeconds);
    }

    // The mod's preview root, shown or hidden, or null when there is none.
    public static Transform Preview => Object.FindObjectsOfType<Transform>(true).FirstOrDefault(t => t.name == "PeldeBex.BlueprintPreview");

    private void Print()
    {
        // Lists only live, active pieces, never prefabs. "(Clone)" is cut so copies print their
        // prefab's name, and the constructor's workbench (creator 0) is marked as not built by
        // you.
        foreach (var piece in Object.FindObjectsOfType<Piece>())
            System.Console.WriteLine("[world] piece " + piece.name.Replace("(Clone)", "") + " at " + piece.transform.position + " yaw " + Yaw(piece.transform.rotation) + (piece.IsPlacedByPlayer() ? "" : " (not built by you)"));
        var root = Preview;
        System.Console.WriteLine(root == null ? "[world] no preview" : "[world] preview " + (root.gameObject.activeSelf ? "shown" : "hidden") + " at " + root.position + " yaw " + Yaw(root.rotation) + " with " + root.childCount + " ghosts");
        // Stacks are grouped by token, summed and localized, so the hammer prints as "Hammer 1"
        // and two wood stacks print as one total.
        System.Console.WriteLine("[world] inventory: " + string.Join(", ", Player.m_inventory.m_items.GroupBy(i => i.m_shared.m_name).Select(g => Localization.instance.Localize(g.Key) + " " + g.Sum(i => i.m_stack))));
        System.Console.WriteLine(FormattableString.Invariant($"[world] stamina {Player.m_stamina:0}/{Player.m_maxStamina:0}, hammer {Hammer.m_durability:0}/100, build mode {(Player.m_placeMode ? "on" : "off")}, rotation {Player.m_placeRotation * Player.m_placeRotationDegrees} degrees"));
    }
}
