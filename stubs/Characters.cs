// Stand-in for the host game's characters, AI, items, inventories, drops, tombstones, chat and HUD,
// which are not served here. They hold the state the plug-in reads and writes and run the plain
// steps its patches hook (death, drop lists, AI update); no physics or animation. Not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public class HitData
{
    public float m_damage;
    public ZDOID m_attacker;
    public Character GetAttacker() => ZNetScene.instance.FindInstance(ZDOMan.instance.GetZDO(m_attacker))?.GetComponent<Character>();
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger }
    public string m_name = "", m_group = "", m_bossEvent = "", m_defeatSetGlobalKey = "", m_dreamCinematic = "";
    public Faction m_faction;
    public bool m_boss, m_flying;
    public int m_bossOrder;
    public float m_health = 100f;
    public Action<float, Character> m_onDamaged;
    public Action m_onDeath;
    protected ZNetView m_nview;
    private HitData m_lastHit;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
    public Vector3 GetPosition() => transform.position;
    public Quaternion GetRotation() => transform.rotation;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public float GetHealth() => Zdo?.GetFloat(ZDOVars.s_health, GetMaxHealth()) ?? GetMaxHealth();
    public float GetMaxHealth() => Zdo?.GetFloat(ZDOVars.s_maxHealth, GetMaxHealthBase()) ?? GetMaxHealthBase();
    public bool IsPlayer() => this is Player;
    public bool IsDead() => Zdo != null && Zdo.GetBool(ZDOVars.s_dead);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual float GetMaxHealthBase() => m_health;

    // A hit takes health; at zero the character dies.
    public void Damage(HitData hit)
    {
        ZDO zdo = Zdo;
        if (zdo == null || IsDead()) return;
        m_lastHit = hit;
        Character attacker = hit.GetAttacker();
        if (attacker is Player p) zdo.Set(ZDOVars.s_attackers.ToString() + p.GetPlayerName(), true);
        // Raw damage is subtracted from health; the game first applies resistances and other
        // modifiers to the hit, which this stub skips.
        zdo.Set(ZDOVars.s_health, Math.Max(0f, GetHealth() - hit.m_damage));
        m_onDamaged?.Invoke(hit.m_damage, attacker);
        if (GetHealth() <= 0f) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        Zdo?.Set(ZDOVars.s_dead, true);
        GetComponent<CharacterDrop>()?.DropAll();
        m_onDeath?.Invoke();
        if (m_nview != null && m_nview.IsValid()) ZDOMan.instance.DestroyZDO(m_nview.GetZDO());
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);
    public Inventory GetInventory() => m_inventory;
    /// <summary>
    /// Only clears the flag; the game's UnequipItem also frees the equipment slot and updates what
    /// the character wears.
    /// </summary>
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true) { if (item != null) item.m_equipped = false; }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public GameObject m_tombstone;
    private long m_playerID;
    private string m_playerName = "";

    public static List<Player> GetAllPlayers() => s_players.Where(p => p).ToList();
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;

    public void Setup(long id, string name)
    {
        m_playerID = id;
        m_playerName = name;
        if (!s_players.Contains(this)) s_players.Add(this);
    }

    // Death: the inventory goes into a tombstone where the player fell, and the map marks the spot.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        Zdo?.Set(ZDOVars.s_dead, true);
        Minimap.instance?.AddPin(transform.position, Minimap.PinType.Death, m_playerName);
        if (m_tombstone != null && m_inventory.NrOfItems() > 0)
        {
            GameObject grave = Object.Instantiate(m_tombstone, GetCenterPoint(), transform.rotation);
            grave.GetComponent<Container>().GetInventory().MoveInventoryToGrave(m_inventory);
            grave.GetComponent<TombStone>().Setup(m_playerName, m_playerID);
        }
    }
}

public class BaseAI : MonoBehaviour
{
    public bool m_randomFly, m_aggravatable;
    public string m_spawnMessage = "", m_deathMessage = "", m_alertedMessage = "";
    public Action<BaseAI.AggravatedReason> m_onBecameAggravated;
    protected Character m_character;
    public enum AggravatedReason { Damage, Building, Theif }

    private void Awake() { m_character = GetComponent<Character>(); }

    /// <summary>
    /// Any two different factions count as enemies here; the game's check also treats tamed
    /// creatures and some faction pairs specially.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b) => a.m_faction != b.m_faction;

    // Steps the character toward the point at the given speed; true once within the distance.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        // Moves the transform straight toward the point at a fixed 20 (run) or 10 units per
        // second. The game's MoveTo follows a computed path and steers the character's own
        // movement instead.
        Vector3 d = point - transform.position;
        if (d.magnitude <= dist) return true;
        float step = Math.Min(d.magnitude, (run ? 20f : 10f) * dt);
        transform.position += d.normalized * step;
        ZDO zdo = m_character?.Zdo;
        if (zdo != null && zdo.IsOwner()) zdo.SetPosition(transform.position);
        return false;
    }
}

public class MonsterAI : BaseAI
{
    public bool m_enableHuntPlayer, m_attackPlayerObjects, m_fleeIfHurtWhenTargetCantBeReached, m_fleeIfNotAlerted;
    private Character m_targetCreature;
    private StaticTarget m_targetStatic;

    /// <summary>
    /// Does nothing and reports true; the game's UpdateAI picks targets, moves and attacks on each
    /// update.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool UpdateAI(float dt) => true;
}

public class StaticTarget : MonoBehaviour
{
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType { None, Material, Trophy }
        public SharedData m_shared = new SharedData();
        public int m_stack = 1, m_quality = 1, m_variant;
        public float m_durability = 100f;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public long m_crafterID;
        public string m_crafterName = "";
        public int m_worldLevel;
        public bool m_pickedUp;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;

        public class SharedData
        {
            public string m_name = "", m_description = "";
            public ItemType m_itemType;
            public bool m_questItem;
            public Sprite[] m_icons = new Sprite[0];
        }

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }
    }
}

public class Inventory
{
    private readonly string m_name;
    private int m_width, m_height;
    private List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public int NrOfItems() => m_inventory.Count;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    public bool AddItem(ItemDrop.ItemData item)
    {
        // Fills the first free cell row by row and never merges into an existing stack, unlike the
        // game's AddItem, which tops up matching stacks first.
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) { item.m_gridPos = new Vector2i(x, y); m_inventory.Add(item); Changed(); return true; }
        return false;
    }

    public void MoveInventoryToGrave(Inventory original)
    {
        m_width = Math.Max(m_width, original.m_width);
        m_height = Math.Max(m_height, original.m_height);
        foreach (ItemDrop.ItemData item in original.m_inventory.Where(i => !i.m_shared.m_questItem).ToList())
        {
            item.m_equipped = false;
            m_inventory.Add(item);
            original.m_inventory.Remove(item);
        }
        original.Changed();
        Changed();
    }

    public Action m_onChanged;
    private void Changed() { m_onChanged?.Invoke(); }

    // Writes the items in the layout that InventoryPackage reads (version, count, then each item).
    public void Save(ZPackage pkg)
    {
        pkg.Write(106);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            pkg.Write(i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name);
            pkg.Write(i.m_stack);
            pkg.Write(i.m_durability);
            pkg.Write(i.m_gridPos.x);
            pkg.Write(i.m_gridPos.y);
            pkg.Write(i.m_equipped);
            pkg.Write(i.m_quality);
            pkg.Write(i.m_variant);
            pkg.Write(i.m_crafterID);
            pkg.Write(i.m_crafterName);
            pkg.Write(i.m_customData.Count);
            foreach (KeyValuePair<string, string> kv in i.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            pkg.Write(i.m_worldLevel);
            pkg.Write(i.m_pickedUp);
        }
    }
}

public class Container : MonoBehaviour
{
    public int m_width = 8, m_height = 4;
    private Inventory m_inventory;
    private void Awake() { m_inventory = new Inventory("Grave", m_width, m_height); }
    public Inventory GetInventory() => m_inventory ?? (m_inventory = new Inventory("Grave", m_width, m_height));
}

public class TombStone : MonoBehaviour
{
    // Marks the grave with its owner, as the game does when a player dies.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(string ownerName, long ownerUID)
    {
        ZDO zdo = GetComponent<ZNetView>().GetZDO();
        zdo.Set(ZDOVars.s_ownerName, ownerName);
        zdo.Set(ZDOVars.s_owner, ownerUID);
        zdo.Set(ZDOVars.s_timeOfDeath, ZNet.instance.GetTime().Ticks);
        ZPackage pkg = new ZPackage();
        GetComponent<Container>().GetInventory().Save(pkg);
        zdo.Set(ZDOVars.s_items, pkg.GetArray());
    }
}

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();
    // What the last death dropped: prefab name and amount.
    public readonly List<KeyValuePair<string, int>> Dropped = new List<KeyValuePair<string, int>>();

    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer, m_levelMultiplier = true, m_dontScale;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        // Chance and the amount range are the only drop fields read here. m_onePerPlayer,
        // m_levelMultiplier and m_dontScale are ignored, while the game uses them to limit drops
        // per player and to scale amounts by level and world level.
        System.Random rng = new System.Random();
        return m_drops.Where(d => d.m_prefab != null && rng.NextDouble() <= d.m_chance)
            .Select(d => new KeyValuePair<GameObject, int>(d.m_prefab, rng.Next(d.m_amountMin, Math.Max(d.m_amountMin + 1, d.m_amountMax))))
            .ToList();
    }

    internal void DropAll()
    {
        // Only records names and amounts for the shown lines; nothing is spawned, whereas the game
        // drops the items into the world.
        Dropped.Clear();
        foreach (KeyValuePair<GameObject, int> d in GenerateDropList()) Dropped.Add(new KeyValuePair<string, int>(d.Key.name, d.Value));
        if (Dropped.Count > 0) Shown.Lines.Add("[добыча] " + string.Join(", ", Dropped.Select(d => d.Key + " x" + d.Value)));
    }
}

public class Ship : MonoBehaviour
{
    public BoxCollider m_floatCollider;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i.name.GetStableHashCode() == hash);
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public float m_worldLevelEnemyHPMultiplier = 2f;
    private PlayerProfile _profile = new PlayerProfile();
    public PlayerProfile GetPlayerProfile() => _profile;
}

public class PlayerProfile
{
    public string Name = "";
    public long Id;
    public string GetName() => Name;
    public long GetPlayerID() => Id;
}

// What the chat, HUD and map would show; kept as lines so the host can print them.
public static class Shown
{
    public static readonly List<string> Lines = new List<string>();
}

public class Talker
{
    public enum Type { Whisper, Normal, Shout, Ping }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public class WorldTextInstance { public long m_talkerID; public string m_text = "", m_name = ""; public Talker.Type m_type; public TMPro.TMP_Text m_textMeshField; }
    public List<WorldTextInstance> WorldTexts = new List<WorldTextInstance>();

    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance.Register("ChatMessage", (long sender, ZPackage p) =>
        {
            Vector3 at = p.ReadVector3();
            Talker.Type type = (Talker.Type)p.ReadInt();
            UserInfo user = new UserInfo { Name = p.ReadString(), UserId = new Splatform.PlatformUserID(p.ReadString()) };
            AddInworldText(null, sender, at, type, user, p.ReadString());
            WorldTextInstance w = WorldTexts.First(t => t.m_talkerID == sender);
            Shown.Lines.Add("[чат " + type + "] " + w.m_textMeshField.text);
        });
    }

    // The sender's text over the world; a ping shows only the label PING.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddInworldText(GameObject go, long senderID, Vector3 position, Talker.Type type, UserInfo user, string text)
    {
        WorldTextInstance w = WorldTexts.FirstOrDefault(t => t.m_talkerID == senderID);
        if (w == null) WorldTexts.Add(w = new WorldTextInstance { m_talkerID = senderID, m_textMeshField = new TMPro.TMP_Text() });
        w.m_name = user.Name;
        w.m_type = type;
        w.m_text = type == Talker.Type.Ping ? "PING" : text;
        w.m_textMeshField.text = w.m_name + ": " + w.m_text;
    }
}

public class UserInfo
{
    public string Name = "";
    public Splatform.PlatformUserID UserId;
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;
    public enum MessageType { TopLeft = 1, Center = 2 }
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showNoIcon = false, bool log = true)
    {
        // Only records the text; the amount, icon and log arguments are ignored, while the game
        // shows the message on screen.
        Shown.Lines.Add("[" + type + "] " + text);
    }
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public enum PinType { Icon0, Death = 4 }
    public class PinData { public PinType m_type; public Vector3 m_pos; public string m_name = ""; }
    private List<PinData> m_pins = new List<PinData>();
    public void RemovePin(PinData pin) { if (m_pins.Remove(pin)) Shown.Lines.Add("[карта] метка " + pin.m_type + " " + pin.m_name + " снята"); }
    public PinData AddPin(Vector3 pos, PinType type, string name)
    {
        PinData p = new PinData { m_pos = pos, m_type = type, m_name = name };
        m_pins.Add(p);
        Shown.Lines.Add("[карта] метка " + type + " " + name + " в " + pos);
        return p;
    }
}

public class SimulationDistance
{
    public SimulationDistance(int area, int distantArea, bool includeDistant) { Area = area; }
    public int Area;
}
