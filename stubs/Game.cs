// Stand-in for the game's own classes, not their real code: plain versions of what the mod and
// the example host call, holding what the host sets and doing the game's part for real.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public long m_playerID = 1;
    public float m_placeRotationDegrees = 22.5f;
    public int m_placeRotation;
    public float m_stamina = 100f;
    public float m_maxStamina = 100f;
    public float m_staminaRegenPerFrame = 2f;
    public bool m_placeMode;
    public bool m_dead;
    public bool m_noCostCheat;
    public bool m_takeInput = true;
    public bool PlacementCostDisabled;
    // Where the build cursor hits the world, or null when it hits nothing.
    public Vector3? m_aimPoint;
    public ItemDrop.ItemData m_rightItem;
    public CraftingStation m_currentStation;
    public readonly Inventory m_inventory = new Inventory();
    public readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    public ZSyncAnimation m_zanim = new ZSyncAnimation();

    private void Awake() { m_localPlayer = this; }
    /// <summary>
    /// Adds a fixed amount every frame, with no pause after use and no scaling by frame time; the
    /// game waits a delay after stamina is spent and regenerates over elapsed time.
    /// </summary>
    private void Update() { m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegenPerFrame); }

    public void Message(MessageHud.MessageType type, string text, int amount, Sprite icon)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, text, amount, icon);
    }

    public bool InPlaceMode() => m_placeMode;
    public bool IsDead() => m_dead;
    public bool TakeInput() => m_takeInput;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public Inventory GetInventory() => m_inventory;
    public bool NoCostCheat() => m_noCostCheat;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public bool HaveStamina(float amount) => m_stamina >= amount;
    public void UseStamina(float amount) { m_stamina = Mathf.Max(0f, m_stamina - amount); }
    public float GetBuildStamina() => m_rightItem == null ? 0f : m_rightItem.m_shared.m_attack.m_attackStamina;
    public float GetPlaceDurability(ItemDrop.ItemData tool) => tool.m_shared.m_useDurabilityDrain;
    // The stand-in has no body to turn.
    public void FaceLookDirection() { }

    /// <summary>
    /// Reports whatever point the host set in m_aimPoint, ignores water, and always gives an upward
    /// normal with no piece, heightmap or collider; the game casts a physics ray from the camera
    /// instead.
    /// </summary>
    public bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider collider, bool water)
    {
        point = m_aimPoint ?? default;
        normal = new Vector3(0, 1, 0);
        piece = null;
        heightmap = null;
        collider = null;
        return m_aimPoint.HasValue;
    }

    // A copy of the piece's prefab in the world, placed by this player.
    public bool PlacePiece(Piece piece, Vector3 position, Quaternion rotation, bool doAttack, bool cheated)
    {
        var placed = Object.Instantiate(piece.gameObject, null);
        placed.transform.SetPositionAndRotation(position, rotation);
        placed.GetComponent<Piece>().m_creator = m_playerID;
        return true;
    }
}

public class ZSyncAnimation
{
    // The stand-in has no body to animate.
    public void SetTrigger(string name) { }
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_dlc = "";
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public long m_creator;

    public bool IsPlacedByPlayer() => m_creator != 0;
    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;

    public static void GetAllPiecesInRadius(Vector3 point, float radius, List<Piece> pieces)
    {
        pieces.AddRange(FindObjectsOfType<Piece>().Where(p => Vector3.Distance(point, p.transform.position) < radius));
    }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_upgraderResource;
        // Pieces have one quality here.
        public int GetAmount(int quality) => m_amount;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;

        public class SharedData
        {
            public string m_name = "";
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public Attack m_attack = new Attack();
        }
    }
}

public class Attack
{
    public float m_attackStamina;
    public string m_attackAnimation = "";
}

public class Inventory
{
    public readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    public int CountItems(string name) => m_items.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
    public bool ContainsItem(ItemDrop.ItemData item) => m_items.Contains(item);
    // No item in this stand-in comes from a cheat.
    public bool ItemCheated(Piece.Requirement[] resources) => false;

    public void RemoveItem(string name, int amount)
    {
        foreach (var item in m_items.Where(i => i.m_shared.m_name == name).ToList())
        {
            int take = System.Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack == 0) m_items.Remove(item);
        }
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public bool m_upgrader;
    public float m_rangeBuild = 20f;

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        return FindObjectsOfType<CraftingStation>().FirstOrDefault(s => s.m_name == name && Vector3.Distance(s.transform.position, point) <= s.m_rangeBuild);
    }
}

public enum GlobalKeys { NoBuildCost, NoWorkbench, AllPiecesUnlocked }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();
    private void Awake() { instance = this; }
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
}

// A place where nothing may be built.
public class Location : MonoBehaviour
{
    public float m_exteriorRadius = 20f;

    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        return FindObjectsOfType<Location>().Any(l => Vector3.Distance(l.transform.position, point) < l.m_exteriorRadius);
    }
}

// A ward; the player has access to none in this stand-in.
public class PrivateArea : MonoBehaviour
{
    public float m_radius = 10f;

    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck)
    {
        return !FindObjectsOfType<PrivateArea>().Any(a => Vector3.Distance(a.transform.position, point) < a.m_radius + radius);
    }
}

public class DLCMan
{
    public static DLCMan instance;
    public readonly HashSet<string> m_installed = new HashSet<string>();
    public bool IsDLCInstalled(string name) => m_installed.Contains(name);
}

public static class PlayerProfile { public static bool s_bypassCheatChecks; }

public static class Game { public static float m_durabilityRate = 1f; }

public class Localization
{
    public static Localization instance;
    public readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
    public string Localize(string token) => m_words.TryGetValue(token, out var word) ? word : token;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft, Center }
    public static MessageHud instance;
    private void Awake() { instance = this; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool notify = false, bool priority = false)
    {
        System.Console.WriteLine("[hud] " + text);
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_pieceSelectionVisible;
    private void Awake() { instance = this; }
    private void OnDestroy() { instance = null; }
    // Throws while there is no HUD, as any use of a missing one does.
    public static bool IsPieceSelectionVisible() => instance.m_pieceSelectionVisible;
    public void StaminaBarEmptyFlash() { System.Console.WriteLine("[hud] the stamina bar flashes"); }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private void Awake() { instance = this; }
}

public static class ZInput
{
    // The frame each key is down in.
    private static readonly Dictionary<KeyCode, int> s_downIn = new Dictionary<KeyCode, int>();
    // The key goes down in the next frame, and only in that one.
    public static void PressKey(KeyCode key) { s_downIn[key] = Time.frameCount + 1; }
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => s_downIn.TryGetValue(key, out var frame) && frame == Time.frameCount;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private readonly List<GameObject> m_prefabs = new List<GameObject>();
    private void Awake() { instance = this; }

    // Held as an asset, never part of the world.
    public void AddPrefab(GameObject prefab)
    {
        prefab.MakeAsset();
        m_prefabs.Add(prefab);
    }

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);
    /// <summary>
    /// string.GetHashCode varies between runs of a .NET process, so these hashes match only within
    /// one run; the game hashes prefab names with a stable hash that stays the same between runs.
    /// </summary>
    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p.name.GetHashCode() == hash);
    public void Destroy(GameObject go) { Object.Destroy(go); }
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    private ZDO m_zdo;

    // A view made while init is forced off stays invalid; any other gets a ZDO naming its prefab.
    private void Awake() { m_zdo = m_forceDisableInit ? null : new ZDO(gameObject.name.Replace("(Clone)", "").GetHashCode()); }
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
}

public class ZDO
{
    private readonly int m_prefab;
    public ZDO(int prefab) { m_prefab = prefab; }
    public int GetPrefab() => m_prefab;
}

public class TerrainOp : MonoBehaviour
{
    public static bool m_forceDisableTerrainOps;
}

public class Terminal
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public readonly List<string> m_lines = new List<string>();

    public void AddString(string text)
    {
        m_lines.Add(text);
        System.Console.WriteLine("[console] " + text);
    }

    // Runs a typed line; a string that comes back is printed as the failure.
    public void TryRunCommand(string text)
    {
        var words = text.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (!commands.TryGetValue(words[0].ToLowerInvariant(), out var command)) AddString("Unknown command " + words[0]);
        else if (command.m_action(new ConsoleEventArgs(words, this)) is string failure) AddString(failure);
    }

    public delegate object ConsoleEventFailable(ConsoleEventArgs args);

    public class ConsoleCommand
    {
        public readonly ConsoleEventFailable m_action;

        public ConsoleCommand(string command, string description, ConsoleEventFailable action)
        {
            m_action = action;
            commands[command] = this;
        }
    }

    public class ConsoleEventArgs
    {
        private readonly string[] m_args;
        public ConsoleEventArgs(string[] args, Terminal context) { m_args = args; Context = context; }
        public Terminal Context { get; }
        public int Length => m_args.Length;
        public string this[int index] => m_args[index];
    }
}

public class Heightmap : MonoBehaviour { }
public class TerrainModifier : MonoBehaviour { }
public class Demister : MonoBehaviour { }
public class GuidePoint : MonoBehaviour { }
public class LightLod : MonoBehaviour { }
public class LightFlicker : MonoBehaviour { }
public class WispSpawner : MonoBehaviour { }
