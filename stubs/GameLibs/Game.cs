// Stand-in for the game's own classes (its main assembly), written from FarmHand's calls: the local
// player (inventory, hands, stamina, skills, placement), crops that grow, are picked and regrow, the
// world's biomes and cultivated ground, the prefabs, localization, the ESC menu, the HUD and the input
// flags. Plain: nothing is drawn and there is no network; the start (stubs/GameHost) builds the scene.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public static class StringExtensionMethods
{
    /// <summary>
    /// This hash gives different numbers from the game's own GetStableHashCode, so any hash from
    /// this stub matches only other hashes made here.
    /// </summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in text) hash = hash * 33 ^ c;
            return hash;
        }
    }
}

public static class ZInput
{
    /// <summary>
    /// Only these four button names map to keys, and those keys are fixed. Any other name is never
    /// pressed. The game reads its buttons from its own bindings.
    /// </summary>
    private static readonly Dictionary<string, KeyCode> Buttons = new Dictionary<string, KeyCode>
    {
        { "Attack", KeyCode.Mouse0 }, { "Use", KeyCode.E }, { "AltPlace", KeyCode.LeftShift }, { "JoyMenu", KeyCode.JoystickButton7 }
    };

    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetButton(string name) => Buttons.TryGetValue(name, out var key) && Input.GetKey(key);
    public static bool GetButtonDown(string name) => Buttons.TryGetValue(name, out var key) && Input.GetKeyDown(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}

public class Game { public static float m_durabilityRate = 1f; }
public class PlayerProfile { public static bool s_bypassCheatChecks; }
public class Skills { public enum SkillType { None = 0, Farming = 1 } }
public class MessageHud { public enum MessageType { TopLeft = 1, Center = 2 } }

public class Localization
{
    public static Localization instance { get; } = new Localization();
    private string _language = "English";

    private static readonly Dictionary<string, string[]> Words = new Dictionary<string, string[]>
    {
        { "item_cultivator", new[] { "Cultivator", "경작기" } }, { "item_axe_stone", new[] { "Stone axe", "돌도끼" } },
        { "item_shield_wood", new[] { "Wood shield", "나무 방패" } },
        { "item_carrotseeds", new[] { "Carrot seeds", "당근 씨앗" } }, { "item_carrot", new[] { "Carrot", "당근" } },
        { "item_turnipseeds", new[] { "Turnip seeds", "순무 씨앗" } }, { "item_turnip", new[] { "Turnip", "순무" } },
        { "piece_sapling_carrot", new[] { "Carrot", "당근" } }, { "piece_sapling_seedcarrot", new[] { "Seed carrot", "씨앗 당근" } },
        { "piece_sapling_turnip", new[] { "Turnip", "순무" } }, { "piece_sapling_seedturnip", new[] { "Seed turnip", "씨앗 순무" } },
        { "piece_woodroof", new[] { "Wood roof", "나무 지붕" } },
        { "item_raspberries", new[] { "Raspberries", "라즈베리" } }, { "item_blueberries", new[] { "Blueberries", "블루베리" } },
        { "item_cloudberries", new[] { "Cloudberries", "클라우드베리" } }, { "item_mushroomcommon", new[] { "Mushroom", "버섯" } },
        { "item_mushroomyellow", new[] { "Yellow mushroom", "노란 버섯" } }, { "item_mushroomblue", new[] { "Blue mushroom", "파란 버섯" } },
        { "item_thistle", new[] { "Thistle", "엉겅퀴" } }, { "item_dandelion", new[] { "Dandelion", "민들레" } },
        { "item_fiddlehead", new[] { "Fiddlehead", "고사리순" } }, { "item_smokepuff", new[] { "Smoke puff", "연기버섯" } },
        { "msg_invalidplacement", new[] { "Invalid placement", "설치할 수 없는 곳" } },
        { "msg_needcultivated", new[] { "Needs cultivated ground", "경작한 땅이 필요함" } },
        { "msg_wrongbiome", new[] { "Wrong biome", "맞지 않는 바이옴" } }, { "msg_morespace", new[] { "Needs more space", "공간이 더 필요함" } },
        { "msg_missingrequirement", new[] { "Missing requirements", "재료 부족" } },
        { "inventory_pickup", new[] { "Pick", "줍기" } },
        { "menu_continue", new[] { "Continue", "계속하기" } }, { "menu_logout", new[] { "Logout", "로그아웃" } },
    };

    public string GetSelectedLanguage() => _language;
    public void SetLanguage(string language) => _language = language;

    /// <summary>
    /// Only "Korean" picks the second column. Every other language name gives the English words,
    /// and a token not in the table is left as written. The game loads a word table for each
    /// language.
    /// </summary>
    public string Localize(string text) => Regex.Replace(text ?? "", @"\$(\w+)",
        m => Words.TryGetValue(m.Groups[1].Value, out var w) ? w[_language == "Korean" ? 1 : 0] : m.Value);
}

public class Heightmap : MonoBehaviour
{
    [System.Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    private static readonly List<Heightmap> All = new List<Heightmap>();
    private readonly List<(Biome biome, Vector3 centre, float radius)> m_biomes = new List<(Biome, Vector3, float)>();
    private readonly List<(Vector3 centre, float radius)> m_cultivated = new List<(Vector3, float)>();

    private void Awake() => All.Add(this);
    private void OnDestroy() => All.Remove(this);

    /// <summary>
    /// The point is ignored and the first heightmap made is returned. The game returns the
    /// heightmap whose area holds the point.
    /// </summary>
    public static Heightmap FindHeightmap(Vector3 point) => All.FirstOrDefault();

    private static bool Within(Vector3 point, Vector3 centre, float radius) =>
        (point.x - centre.x) * (point.x - centre.x) + (point.z - centre.z) * (point.z - centre.z) <= radius * radius;

    /// Meadows, unless a later area says otherwise.
    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        // The biome comes only from areas added with SetBiome, and oceanLevel and waterAlwaysOcean
        // have no effect. In the game the biome comes from the generated world.
        var areas = m_biomes.Where(a => Within(point, a.centre, a.radius)).ToList();
        return areas.Count > 0 ? areas[areas.Count - 1].biome : Biome.Meadows;
    }

    public bool IsCultivated(Vector3 worldPos) => m_cultivated.Any(a => Within(worldPos, a.centre, a.radius));
    public void SetBiome(Biome biome, Vector3 centre, float radius) => m_biomes.Add((biome, centre, radius));
    public void Cultivate(Vector3 centre, float radius) => m_cultivated.Add((centre, radius));
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public readonly HashSet<string> m_globalKeys = new HashSet<string>();
    private void Awake() => instance = this;
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);

    /// The stand-in's ground is flat, at height 0.
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = 0f;
        return true;
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public float m_dayLengthSec = 1800f;
    private void Awake() => instance = this;
}

public class ShieldGenerator : MonoBehaviour
{
    public float m_radius = 10f;
    public static bool IsInsideShield(Vector3 point) =>
        Object.FindObjectsOfType<ShieldGenerator>().Any(s => Vector3.Distance(s.transform.position, point) < s.m_radius);
}

public class ZNetView : MonoBehaviour
{
    /// Set while a placement ghost is made, so the ghost never joins the world.
    public static bool m_forceDisableInit;
    private bool m_valid;
    private void Awake() => m_valid = !m_forceDisableInit;
    public bool IsValid() => m_valid && this != null;
}

public interface Hoverable { string GetHoverText(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); }

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType { Material = 1, OneHandedWeapon = 3, Shield = 5, Tool = 19 }

        public int m_stack = 1;
        public float m_durability;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_useDurabilityDrain = 1f;
            public float m_attackStamina;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    /// No item in the stand-in is spawned by a cheat.
    public bool ItemCheated(Piece.Requirement[] requirements) => false;

    /// Materials stack; tools, weapons and shields come one to an item, at full durability.
    public void AddItem(GameObject prefab, int amount)
    {
        // Every add succeeds here: there is no slot grid, no size limit and no result value. The
        // game's inventory has a fixed grid and can refuse an item.
        var data = prefab.GetComponent<ItemDrop>().m_itemData;
        bool material = data.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material;
        var stack = material ? m_inventory.FirstOrDefault(i => i.m_shared.m_name == data.m_shared.m_name) : null;
        if (stack != null) stack.m_stack += amount;
        else
            for (int n = material ? 1 : amount; n > 0; n--)
            {
                var item = data.Clone();
                item.m_dropPrefab = prefab;
                item.m_stack = material ? amount : 1;
                item.m_durability = item.m_shared.m_maxDurability;
                m_inventory.Add(item);
            }
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int take = Mathf.Max(0, amount < item.m_stack ? amount : item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
    }
}

public class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public Skills.SkillType m_skill;
    public int m_selected = -1;
    public Piece GetSelectedPiece() => m_selected >= 0 && m_selected < m_pieces.Count ? m_pieces[m_selected].GetComponent<Piece>() : null;
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_cultivatedGroundOnly;
    public bool m_canBeRemoved = true;

    /// The global key that makes building free.
    public string FreeBuildKey() => "nobuildcost";

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}

public class Humanoid : MonoBehaviour
{
    private readonly Inventory m_inventory = new Inventory();
    public ItemDrop.ItemData RightItem { get; private set; }
    public ItemDrop.ItemData LeftItem { get; private set; }

    public Inventory GetInventory() => m_inventory;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (item == RightItem || item == LeftItem);

    /// Shields go to the left hand; tools and weapons to the right.
    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        var type = item.m_shared.m_itemType;
        if (type == ItemDrop.ItemData.ItemType.Shield) LeftItem = item;
        else if (type == ItemDrop.ItemData.ItemType.Tool || type == ItemDrop.ItemData.ItemType.OneHandedWeapon) RightItem = item;
        else return false;
        return true;
    }

    public virtual void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (item == RightItem) RightItem = null;
        if (item == LeftItem) LeftItem = null;
    }
}

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild }
    private enum PlacementStatus { Valid, Invalid, NeedCultivated, WrongBiome, MoreSpace }

    public static Player m_localPlayer;

    private GameObject m_placementGhost;
    private PlacementStatus m_placementStatus;
    private bool m_placementGhostValid;
    private PieceTable m_buildPieces;
    private int m_placeRotation;
    private bool m_dead;
    public float m_stamina = 100f;
    public float m_maxStamina = 100f;
    public readonly Dictionary<Skills.SkillType, float> m_skills = new Dictionary<Skills.SkillType, float>();
    /// Where the player looks, and where the ghost stands.
    public Vector3 m_aimPoint;

    private void Awake() => m_localPlayer = this;

    private void OnDestroy()
    {
        if (m_placementGhost != null) Object.Destroy(m_placementGhost);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    private void Update()
    {
        if (m_localPlayer != this || IsDead()) return;
        if (InPlaceMode())
        {
            float wheel = ZInput.GetMouseScrollWheel();
            if (wheel > 0f) m_placeRotation++;
            else if (wheel < 0f) m_placeRotation--;
            UpdatePlacementGhost(false);
            if (ZInput.GetButtonDown("Attack") && m_placementGhost != null) TryPlacePiece(m_buildPieces.GetSelectedPiece());
        }
        else if (m_placementGhost != null)
        {
            Object.Destroy(m_placementGhost);
            m_placementGhost = null;
        }
        if (ZInput.GetButtonDown("Use")) GetHoverObject()?.GetComponentInParent<Interactable>()?.Interact(this, false, false);
    }

    public bool IsDead() => m_dead;
    public bool InPlaceMode() => m_buildPieces != null;

    /// <summary>
    /// The message is printed, and the amount and icon are ignored. The game shows all of them on
    /// its message HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) =>
        System.Console.WriteLine($"[{type}] {Localization.instance.Localize(msg)}");

    /// The nearest thing under the aim, looking down from eye height.
    public GameObject GetHoverObject()
    {
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
        return Physics.Raycast(m_aimPoint + Vector3.up * 1.8f, Vector3.down, out RaycastHit hit, 10f, mask) ? hit.collider.gameObject : null;
    }

    public override bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        bool equipped = base.EquipItem(item, triggerEquipEffects);
        m_buildPieces = RightItem?.m_shared.m_buildPieces;
        return equipped;
    }

    public override void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        base.UnequipItem(item, triggerEquipEffects);
        m_buildPieces = RightItem?.m_shared.m_buildPieces;
    }

    public bool HaveStamina(float amount = 0f) => m_stamina >= amount;
    public void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);

    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (skill == Skills.SkillType.None) return;
        m_skills.TryGetValue(skill, out float level);
        m_skills[skill] = level + value;
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode) =>
        piece.m_resources.All(r => r.m_resItem == null || GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel)
    {
        foreach (var r in requirements)
            if (r.m_resItem != null) GetInventory().RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        Piece piece = m_buildPieces.GetSelectedPiece();
        if (piece == null)
        {
            if (m_placementGhost != null) Object.Destroy(m_placementGhost);
            m_placementGhost = null;
            return;
        }
        if (m_placementGhost == null || m_placementGhost.name != piece.gameObject.name) SetupPlacementGhost();
        Vector3 pos = m_aimPoint;
        ZoneSystem.instance.GetGroundHeight(pos, out pos.y);
        m_placementGhost.transform.SetPositionAndRotation(pos, Quaternion.Euler(0f, 22.5f * m_placeRotation, 0f));
        Heightmap hm = Heightmap.FindHeightmap(pos);
        // Only the cultivated-ground rule is checked, so Invalid, WrongBiome and MoreSpace are
        // never set here. The game's placement also checks things such as biome, space and
        // overlap.
        m_placementStatus = piece.m_cultivatedGroundOnly && hm != null && !hm.IsCultivated(pos) ? PlacementStatus.NeedCultivated : PlacementStatus.Valid;
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupPlacementGhost()
    {
        if (m_placementGhost != null) Object.DestroyImmediate(m_placementGhost);
        Piece piece = m_buildPieces.GetSelectedPiece();
        ZNetView.m_forceDisableInit = true;
        m_placementGhost = Object.Instantiate(piece.gameObject);
        ZNetView.m_forceDisableInit = false;
        m_placementGhost.name = piece.gameObject.name;
        foreach (var c in m_placementGhost.GetComponentsInChildren<Collider>(true)) c.gameObject.layer = LayerMask.NameToLayer("ghost");
    }

    private void SetPlacementGhostValid(bool valid) => m_placementGhostValid = valid;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetBuildStamina() => RightItem?.m_shared.m_attackStamina ?? 0f;

    private float GetPlaceDurability(ItemDrop.ItemData item) => item.m_shared.m_useDurabilityDrain;

    private static readonly Dictionary<PlacementStatus, string> StatusMessages = new Dictionary<PlacementStatus, string>
    {
        { PlacementStatus.Invalid, "$msg_invalidplacement" }, { PlacementStatus.NeedCultivated, "$msg_needcultivated" },
        { PlacementStatus.WrongBiome, "$msg_wrongbiome" }, { PlacementStatus.MoreSpace, "$msg_morespace" }
    };

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryPlacePiece(Piece piece)
    {
        if (m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, StatusMessages[m_placementStatus]);
            return false;
        }
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        float stamina = GetBuildStamina();
        if (!HaveStamina(stamina))
        {
            Hud.instance.StaminaBarEmptyFlash();
            return false;
        }
        ItemDrop.ItemData tool = RightItem;
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true, false);
        ConsumeResources(piece.m_resources, 0);
        UseStamina(stamina);
        if (tool.m_shared.m_useDurability) tool.m_durability -= GetPlaceDurability(tool) * Game.m_durabilityRate;
        RaiseSkill(m_buildPieces.m_skill, 1f);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool cheat) =>
        Object.Instantiate(piece.gameObject, pos, rot);
}

public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public int m_minAmountScaled = 1;
    public float m_respawnTimeMinutes;
    public float m_respawnTimeInitMin;
    public float m_respawnTimeInitMax;
    public bool m_defaultPicked;
    public GameObject m_hideWhenPicked;
    public Skills.SkillType m_pickRaiseSkill;
    private ZNetView m_nview;
    private bool m_picked;
    private float m_pickedTime;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_defaultPicked) SetPicked(true);
    }

    /// A picked crop that regrows shows its harvest again once its time is up.
    private void Update()
    {
        // Regrowth is timed on Time.time from the moment of picking. The game times it on the
        // network clock and keeps the picked time in the object's network data.
        if (m_picked && m_respawnTimeMinutes > 0f && Time.time - m_pickedTime >= m_respawnTimeMinutes * 60f) SetPicked(false);
    }

    private void SetPicked(bool picked)
    {
        m_picked = picked;
        m_pickedTime = Time.time;
        if (m_hideWhenPicked != null) m_hideWhenPicked.SetActive(!picked);
    }

    public bool CanBePicked() => !m_picked && m_nview != null && m_nview.IsValid();

    /// The drop goes to the picker; a crop that regrows hides its harvest, any other is gone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (!CanBePicked()) return false;
        character.GetInventory().AddItem(m_itemPrefab, m_amount);
        (character as Player)?.RaiseSkill(m_pickRaiseSkill);
        SetPicked(true);
        if (m_respawnTimeMinutes <= 0f) Object.Destroy(gameObject);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(
        m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name + (CanBePicked() ? "\n[E] $inventory_pickup" : ""));
}

public class Plant : MonoBehaviour, Hoverable
{
    public enum Status { Healthy, NoSun, NoSpace, WrongBiome, NotCultivated, TooHot, TooCold }

    public string m_name = "";
    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_minScale = 1f;
    public float m_maxScale = 1f;
    public float m_growRadius = 1f;
    public bool m_needCultivatedGround;
    public bool m_destroyIfCantGrow;
    public Heightmap.Biome m_biome;
    public bool m_tolerateHeat;
    public bool m_tolerateCold;
    private ZNetView m_nview;
    private float m_plantTime;
    private float m_growFraction;
    private float m_nextCheck;
    private Status m_status;
    private static readonly Collider[] Hits = new Collider[32];

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // The planting time and the grow-time draw use Time.time and an unseeded random value, so
        // they start over whenever the object is made again. The game stores the planting time in
        // the plant's network data and seeds the draw from the object's network id.
        m_plantTime = Time.time;
        m_growFraction = UnityEngine.Random.Range(0f, 1f);
        m_nextCheck = Time.time + 10f;
    }

    /// The periodic check, every 10 s: a healthy plant whose time is up grows; one that can't grow
    /// withers when its time is up, if it is of the kind that does.
    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || Time.time < m_nextCheck) return;
        m_nextCheck = Time.time + 10f;
        m_status = CheckStatus();
        if (TimeSincePlanted() < GetGrowTime()) return;
        if (m_status == Status.Healthy) Grow();
        else if (m_destroyIfCantGrow) Object.Destroy(gameObject);
    }

    public Status GetStatus() => m_status;
    public double TimeSincePlanted() => Time.time - m_plantTime;
    public float GetGrowTime() => Mathf.Lerp(m_growTime, m_growTimeMax, m_growFraction);

    private void Grow()
    {
        if (m_grownPrefabs.Length == 0) return;
        Object.Instantiate(m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)], transform.position, transform.rotation);
        Object.Destroy(gameObject);
    }

    private Status CheckStatus()
    {
        Vector3 p = transform.position;
        Heightmap hm = Heightmap.FindHeightmap(p);
        Heightmap.Biome biome = hm != null ? hm.GetBiome(p) : Heightmap.Biome.None;
        if (hm != null && (biome & m_biome) == 0) return Status.WrongBiome;
        if (hm != null && m_needCultivatedGround && !hm.IsCultivated(p)) return Status.NotCultivated;
        if (Physics.Raycast(p + Vector3.up * 0.05f, Vector3.up, 100f, LayerMask.GetMask("Default", "static_solid", "piece"))) return Status.NoSun;
        int n = Physics.OverlapSphereNonAlloc(p, m_growRadius, Hits, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid"));
        for (int i = 0; i < n; i++)
            if (!Hits[i].transform.IsChildOf(transform)) return Status.NoSpace;
        bool shielded = ShieldGenerator.IsInsideShield(p);
        if (!m_tolerateHeat && biome == Heightmap.Biome.AshLands && !shielded) return Status.TooHot;
        if (!m_tolerateCold && (biome == Heightmap.Biome.DeepNorth || biome == Heightmap.Biome.Mountain) && !shielded) return Status.TooCold;
        return Status.Healthy;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name);
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    private void Awake()
    {
        instance = this;
        var hover = new GameObject("HoverName", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        hover.transform.SetParent(transform, false);
        hover.font = new TMP_FontAsset("AveriaSerifLibre-Bold SDF");
    }

    /// The stand-in has no build menu.
    public static bool IsPieceSelectionVisible() => false;

    public void StaminaBarEmptyFlash() => System.Console.WriteLine("[Hud] not enough stamina");
}

/// The ESC menu: Escape shows or hides it; its dialog holds the buttons.
public class Menu : MonoBehaviour
{
    public static Menu instance;
    public GameObject m_root;
    public RectTransform m_menuDialog;

    private void Awake()
    {
        instance = this;
        m_root = new GameObject("Menu", typeof(RectTransform));
        m_root.transform.SetParent(transform, false);
        m_root.AddComponent<Canvas>();
        m_menuDialog = new GameObject("MenuDialog", typeof(RectTransform)).GetComponent<RectTransform>();
        m_menuDialog.SetParent(m_root.transform, false);
        AddButton("$menu_continue", Hide);
        AddButton("$menu_logout", Logout);
        m_root.SetActive(false);
    }

    private void AddButton(string label, UnityAction action)
    {
        var go = new GameObject("Button", typeof(RectTransform));
        go.transform.SetParent(m_menuDialog, false);
        go.AddComponent<RawImage>();
        go.AddComponent<Button>().onClick.AddListener(action);
        var text = new GameObject(label, typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        text.transform.SetParent(go.transform, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!ZInput.GetKeyDown(KeyCode.Escape)) return;
        if (IsVisible()) Hide();
        else Show();
    }

    public static bool IsVisible() => instance != null && instance.m_root.activeSelf;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show()
    {
        foreach (var text in m_menuDialog.GetComponentsInChildren<TextMeshProUGUI>(true))
            if (text.name.StartsWith("$")) text.text = Localization.instance.Localize(text.name);
        m_root.SetActive(true);
    }

    public void Hide() => m_root.SetActive(false);

    private void Logout()
    {
        Hide();
        if (Player.m_localPlayer != null) Object.Destroy(Player.m_localPlayer.gameObject);
    }
}

// The panels that take the keyboard, each opened and closed by its key, and those with no key.
public class Chat : MonoBehaviour
{
    public static Chat instance;
    private bool m_focus;
    private void Awake() => instance = this;
    public bool HasFocus() => m_focus;
    private void Update() { if (Input.GetKeyDown(KeyCode.Return)) m_focus = !m_focus; }
}

public class Console : MonoBehaviour
{
    private static bool s_visible;
    public static bool IsVisible() => s_visible;
    private void Update() { if (Input.GetKeyDown(KeyCode.F5)) s_visible = !s_visible; }
}

public class InventoryGui : MonoBehaviour
{
    private static bool s_visible;
    public static bool IsVisible() => s_visible;
    private void Update() { if (Input.GetKeyDown(KeyCode.Tab)) s_visible = !s_visible; }
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    private void Awake() => instance = this;
    private void Update() { if (Input.GetKeyDown(KeyCode.M)) m_mode = m_mode == MapMode.Large ? MapMode.Small : MapMode.Large; }
}

public static class TextInput { public static bool s_visible; public static bool IsVisible() => s_visible; }
public static class StoreGui { public static bool s_visible; public static bool IsVisible() => s_visible; }

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_prefabs.AddRange(Prefabs.Build());
        foreach (var prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out var prefab) ? prefab : null;
}

/// The game's prefabs that FarmHand and the start use, kept under an inactive holder as assets are.
internal static class Prefabs
{
    private static GameObject _holder;
    private static List<GameObject> _list;

    internal static List<GameObject> Build()
    {
        _list = new List<GameObject>();
        _holder = new GameObject("_Prefabs");
        _holder.SetActive(false);
        var B = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains;

        var table = new PieceTable { m_skill = Skills.SkillType.Farming };
        var cultivator = Item("Cultivator", "$item_cultivator", ItemDrop.ItemData.ItemType.Tool).m_itemData.m_shared;
        cultivator.m_buildPieces = table;
        cultivator.m_useDurability = true;
        cultivator.m_maxDurability = 200f;
        cultivator.m_attackStamina = 10f;
        Item("AxeStone", "$item_axe_stone", ItemDrop.ItemData.ItemType.OneHandedWeapon);
        Item("ShieldWood", "$item_shield_wood", ItemDrop.ItemData.ItemType.Shield);

        foreach (var (crop, token) in new[] { ("Carrot", "carrot"), ("Turnip", "turnip") })
        {
            var seeds = Item(crop + "Seeds", $"$item_{token}seeds");
            var harvest = Item(crop, "$item_" + token);
            Sapling("sapling_" + token, "$piece_sapling_" + token, seeds, Crop("Pickable_" + crop, harvest, 1, 0f), B, table);
            Sapling("sapling_seed" + token, "$piece_sapling_seed" + token, harvest, Crop("Pickable_Seed" + crop, seeds, 3, 0f), B, table);
        }

        foreach (var (wild, item, token) in new[] { ("RaspberryBush", "Raspberry", "raspberries"), ("BlueberryBush", "Blueberries", "blueberries"), ("CloudberryBush", "Cloudberry", "cloudberries") })
        {
            var bush = Crop(wild, Item(item, "$item_" + token), 1, 300f);
            bush.m_hideWhenPicked = Model(bush.gameObject, "berries");
        }
        foreach (var (wild, item, token) in new[] { ("Pickable_Mushroom", "Mushroom", "mushroomcommon"), ("Pickable_Mushroom_yellow", "MushroomYellow", "mushroomyellow"),
            ("Pickable_Mushroom_blue", "MushroomBlue", "mushroomblue"), ("Pickable_Thistle", "Thistle", "thistle"), ("Pickable_Dandelion", "Dandelion", "dandelion"),
            ("Pickable_Fiddlehead", "Fiddleheadfern", "fiddlehead"), ("Pickable_SmokePuff", "SmokePuff", "smokepuff") })
        {
            var herb = Crop(wild, Item(item, "$item_" + token), 1, 0f).gameObject;
            Object.DestroyImmediate(herb.transform.GetChild(0).gameObject);
            herb.AddComponent<MeshFilter>().sharedMesh = new Mesh();
            herb.AddComponent<MeshRenderer>();
        }

        var roof = New("wood_roof", "piece", new Vector3(4f, 0.2f, 4f), 3f);
        roof.AddComponent<Piece>().m_name = "$piece_woodroof";
        Model(roof, "model");
        return _list;
    }

    private static GameObject New(string name, string layer = null, Vector3 size = default, float height = 0f)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_holder.transform, false);
        _list.Add(go);
        if (layer == null) return go;
        go.AddComponent<ZNetView>();
        go.layer = LayerMask.NameToLayer(layer);
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0f, height + size.y / 2f, 0f);
        return go;
    }

    private static GameObject Model(GameObject parent, string name)
    {
        var model = new GameObject(name);
        model.transform.SetParent(parent.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh();
        model.AddComponent<MeshRenderer>();
        return model;
    }

    private static ItemDrop Item(string name, string token, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material)
    {
        var drop = New(name).AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = token;
        drop.m_itemData.m_shared.m_itemType = type;
        drop.m_itemData.m_shared.m_icons = new[] { new Sprite() };
        return drop;
    }

    private static Pickable Crop(string name, ItemDrop item, int amount, float respawnMinutes)
    {
        var go = New(name, "piece_nonsolid", new Vector3(0.4f, 0.4f, 0.4f));
        var pickable = go.AddComponent<Pickable>();
        pickable.m_itemPrefab = item.gameObject;
        pickable.m_amount = amount;
        pickable.m_respawnTimeMinutes = respawnMinutes;
        Model(go, "model");
        return pickable;
    }

    private static void Sapling(string name, string token, ItemDrop cost, Pickable grown, Heightmap.Biome biome, PieceTable table)
    {
        var go = New(name, "piece_nonsolid", new Vector3(0.4f, 0.4f, 0.4f));
        var piece = go.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = cost, m_amount = 1 } };
        piece.m_cultivatedGroundOnly = true;
        var plant = go.AddComponent<Plant>();
        plant.m_name = token;
        plant.m_growTime = 3000f;
        plant.m_growTimeMax = 3600f;
        plant.m_grownPrefabs = new[] { grown.gameObject };
        plant.m_growRadius = 0.5f;
        plant.m_needCultivatedGround = true;
        plant.m_destroyIfCantGrow = true;
        plant.m_biome = biome;
        Model(go, "model");
        table.m_pieces.Add(go);
    }
}
