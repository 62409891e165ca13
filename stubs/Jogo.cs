// Stand-in for the game's own classes (global namespace, as the mod names them): not the game.
// Plain behaviour written from the mod's calls, enough for the host example and the tests to
// build a scene and run frames: plants on the network clock, pickables and beehives, pieces and
// the player's placement with seeds and stamina, ground, biomes and wards, an RPC between two
// ends in one process, key input and the HUD. Every method the mod patches keeps the name and
// parameter names its patch binds to, and is kept from being inlined so the patch takes hold.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;
    /// <summary>The network clock, in seconds; the host moves it.</summary>
    public double m_time;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake() => instance = this;
    public bool IsServer() => m_isServer;
    public double GetTimeSeconds() => m_time;

    /// <summary>The connection event: the socket layer calls it when a peer connects.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer) => m_peers.Add(peer);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() => m_peers.Clear();
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ZNetPeer(ZRpc rpc) { m_rpc = rpc; }
}

/// <summary>One end of a connection. What is invoked reaches the other end's handler of that
/// name, or waits there until that handler is registered.</summary>
public class ZRpc
{
    private ZRpc outra;
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> metodos = new Dictionary<string, Action<ZRpc, ZPackage>>();
    private readonly List<(string nome, byte[] dados)> espera = new List<(string, byte[])>();

    /// <summary>Makes an end; given the other end, joins the two.</summary>
    public ZRpc(ZRpc other = null)
    {
        if (other == null) return;
        outra = other;
        other.outra = this;
    }

    public void Register<T>(string name, Action<ZRpc, T> f) where T : ZPackage
    {
        metodos[name] = (rpc, pkg) => f(rpc, (T)pkg);
        foreach (var p in espera.FindAll(p => p.nome == name))
        {
            espera.Remove(p);
            Chegou(p.nome, p.dados);
        }
    }

    /// <summary>
    /// Only the first argument is sent, and it must be a ZPackage. The game's ZRpc serialises each
    /// argument and sends it over the peer's socket.
    /// </summary>
    public void Invoke(string method, params object[] parameters) =>
        outra.Chegou(method, ((ZPackage)parameters[0]).GetArray());

    private void Chegou(string nome, byte[] dados)
    {
        if (metodos.TryGetValue(nome, out var f)) f(this, new ZPackage(dados));
        else espera.Add((nome, dados));
    }
}

public class ZPackage
{
    private readonly MemoryStream dados;

    public ZPackage() { dados = new MemoryStream(); }
    public ZPackage(byte[] data) { dados = new MemoryStream(data); }

    public void Write(string data) => new BinaryWriter(dados).Write(data);
    public string ReadString() => new BinaryReader(dados).ReadString();
    public byte[] GetArray() => dados.ToArray();
}

public class ZNetView : MonoBehaviour
{
    /// <summary>While set, new views stay without a network object, as ghosts and clones do.</summary>
    public static bool m_forceDisableInit;
    private bool valido;

    private void Awake() => valido = !m_forceDisableInit;
    public bool IsValid() => valido;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;
}

public static class ZInput
{
    private static readonly HashSet<KeyCode> presas = new HashSet<KeyCode>();
    private static readonly Dictionary<KeyCode, int> desceu = new Dictionary<KeyCode, int>();
    private static readonly Dictionary<KeyCode, int> subiu = new Dictionary<KeyCode, int>();

    /// <summary>The host presses a key; it is down this frame and held until released.</summary>
    public static void Press(KeyCode key)
    {
        presas.Add(key);
        desceu[key] = Time.frameCount;
    }

    public static void Release(KeyCode key)
    {
        presas.Remove(key);
        subiu[key] = Time.frameCount;
    }

    public static bool GetKey(KeyCode key, bool logWarning = true) => presas.Contains(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) =>
        desceu.TryGetValue(key, out int f) && f == Time.frameCount;
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) =>
        subiu.TryGetValue(key, out int f) && f == Time.frameCount;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;

    private void Awake() => instance = this;

    /// <summary>The height of the ground under p, where some heightmap covers it.</summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        Heightmap hm = Heightmap.FindHeightmap(p);
        height = hm != null ? hm.transform.position.y : 0f;
        return hm != null;
    }
}

/// <summary>A flat square of ground centred on its object, with one biome and one cultivated patch.</summary>
public class Heightmap : MonoBehaviour
{
    /// <summary>
    /// Only two biomes exist here, and Plains is 2, which is Swamp's value in the game, where
    /// Plains is 16.
    /// </summary>
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Plains = 2 }

    private static readonly List<Heightmap> todos = new List<Heightmap>();
    public float m_width = 64f;
    public Biome m_biome = Biome.Meadows;
    public Vector3 m_cultivatedMin, m_cultivatedMax;

    private void Awake() => todos.Add(this);
    private void OnDestroy() => todos.Remove(this);

    public static Heightmap FindHeightmap(Vector3 point) => todos.Find(h =>
        Math.Abs(point.x - h.transform.position.x) <= h.m_width / 2f
        && Math.Abs(point.z - h.transform.position.z) <= h.m_width / 2f);

    /// <summary>
    /// Cultivated here means inside the box from m_cultivatedMin to m_cultivatedMax on x and z. The
    /// game reads the ground's painted cultivation instead.
    /// </summary>
    public bool IsCultivated(Vector3 worldPos) =>
        worldPos.x >= m_cultivatedMin.x && worldPos.x <= m_cultivatedMax.x
        && worldPos.z >= m_cultivatedMin.z && worldPos.z <= m_cultivatedMax.z;
}

public class WorldGenerator
{
    public static WorldGenerator instance = new WorldGenerator();

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        Heightmap hm = Heightmap.FindHeightmap(point);
        return hm != null ? hm.m_biome : Heightmap.Biome.None;
    }
}

/// <summary>A ward: inside its radius only a player it permits has access.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> todas = new List<PrivateArea>();
    public float m_radius = 10f;
    public bool m_permitted;

    private void Awake() => todas.Add(this);
    private void OnDestroy() => todas.Remove(this);

    /// <summary>
    /// flash and wardCheck are ignored, and access turns on each ward's own m_permitted flag. The
    /// game checks the local player against the ward's permitted list and flashes the ward when
    /// flash is set.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) =>
        !todas.Exists(a => !a.m_permitted && Vector3.Distance(a.transform.position, point) <= a.m_radius + radius);
}

public class Plant : MonoBehaviour
{
    public enum Status { Healthy, WrongBiome }

    public string m_name = "Sapling";
    public float m_growTime = 3000f;
    public float m_growRadius = 0.5f;
    public float m_growRadiusVines;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public Heightmap.Biome m_biome;
    public ZNetView m_nview;
    private double plantada;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        plantada = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;
    }

    public Status GetStatus() =>
        m_biome != Heightmap.Biome.None && (WorldGenerator.instance.GetBiome(transform.position) & m_biome) == 0
            ? Status.WrongBiome : Status.Healthy;

    /// <summary>
    /// Age counts from the clock when the plant woke. The game keeps the planting time on the
    /// plant's network object.
    /// </summary>
    public double TimeSincePlanted() => ZNet.instance.GetTimeSeconds() - plantada;
    /// <summary>
    /// This always returns m_growTime, while the game picks each plant's time between m_growTime
    /// and m_growTimeMax.
    /// </summary>
    public float GetGrowTime() => m_growTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + " (" + GetStatus() + ")";
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    /// <summary>
    /// Never read here: a picked one stays picked, while the game's regrows after this many
    /// minutes.
    /// </summary>
    public float m_respawnTimeMinutes;
    public ZNetView m_nview;
    private bool colhido;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_nview = GetComponent<ZNetView>();

    public bool CanBePicked() => !colhido;

    /// <summary>Picks once: the item goes to the character.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (colhido) return false;
        colhido = true;
        // The item goes straight into the character's inventory, while the game spawns it as a
        // drop beside the pickable.
        character.AddItem(m_itemPrefab.name, 1);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => colhido ? ""
        : Localization.instance.Localize(m_itemPrefab.name + "\n[<color=yellow><b>$KEY_Use</b></color>] Pick");
}

public class Beehive : MonoBehaviour
{
    public ItemDrop m_honeyItem;
    public int m_honeyLevel;
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_nview = GetComponent<ZNetView>();

    public int GetHoneyLevel() => m_honeyLevel;

    /// <summary>Takes all the honey.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_honeyLevel <= 0) return false;
        character.AddItem(m_honeyItem.gameObject.name, m_honeyLevel);
        m_honeyLevel = 0;
        return true;
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
        }

        public SharedData m_shared = new SharedData();
        public float m_durability = 100f;
    }
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }

    public bool m_cultivatedGroundOnly;
    public Requirement[] m_resources = new Requirement[0];
    /// <summary>Whether the piece is drawn as an invalid placement.</summary>
    public bool m_invalidPlacementHighlight;

    public void SetInvalidPlacementHeightlight(bool enabled) => m_invalidPlacementHighlight = enabled;
}

public class PieceTable
{
    public Skills.SkillType m_skill;
    public Piece m_selectedPiece;
}

public class Skills
{
    public enum SkillType { None, Farming }
}

public class Humanoid : MonoBehaviour
{
    public ItemDrop.ItemData m_rightItem;
    public readonly Dictionary<string, int> m_inventory = new Dictionary<string, int>();

    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public int CountItems(string name) => m_inventory.TryGetValue(name, out int n) ? n : 0;
    public void AddItem(string name, int amount) => m_inventory[name] = CountItems(name) + amount;
}

public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, NeedCultivated, MoreSpace, PrivateZone }
    public enum RequirementMode { CanBuild }

    public static Player m_localPlayer;
    /// <summary>How far ahead of the player the ghost stands.</summary>
    public float m_placeDistance = 2f;
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    public bool m_noPlacementCost;
    public PieceTable m_buildPieces;
    public float m_stamina = 100f;
    public float m_buildStamina = 5f;
    public readonly Dictionary<Skills.SkillType, float> m_skills = new Dictionary<Skills.SkillType, float>();

    public bool InPlaceMode() => m_buildPieces != null;
    public Piece GetSelectedPiece() => m_buildPieces?.m_selectedPiece;
    public void SetPlacementGhostValid(bool valid) =>
        m_placementGhost.GetComponent<Piece>().SetInvalidPlacementHeightlight(!valid);

    public bool HaveRequirements(Piece piece, RequirementMode mode) =>
        Array.TrueForAll(piece.m_resources, r => CountItems(r.m_resItem.gameObject.name) >= r.m_amount);

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement r in requirements)
            AddItem(r.m_resItem.gameObject.name, -r.m_amount * multiplier);
    }

    public float GetBuildStamina() => m_buildStamina;
    public bool HaveStamina(float amount) => m_stamina >= amount;
    public void UseStamina(float v) => m_stamina -= v;
    public float GetPlaceDurability(ItemDrop.ItemData item) => item.m_shared.m_useDurabilityDrain;

    public void RaiseSkill(Skills.SkillType skill, float value) =>
        m_skills[skill] = (m_skills.TryGetValue(skill, out float v) ? v : 0f) + value;

    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool silent) =>
        Instantiate(piece.gameObject, pos, rot);

    private void Update() => UpdatePlacement(true, 0.02f);

    /// <summary>Moves the ghost, and places the piece when the place key goes down.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode()) return;
        UpdatePlacementGhost(false);
        if (takeInput && GetSelectedPiece() != null && ZInput.GetKeyDown(KeyCode.Mouse0, false))
            TryPlacePiece(GetSelectedPiece());
    }

    /// <summary>Keeps a ghost of the selected piece on the ground ahead of the player, with its status.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        Piece piece = GetSelectedPiece();
        if (m_placementGhost != null && (piece == null
            || Utils.GetPrefabName(m_placementGhost) != piece.gameObject.name))
            Destroy(m_placementGhost);
        if (piece == null) return;
        if (m_placementGhost == null)
        {
            ZNetView.m_forceDisableInit = true;
            m_placementGhost = Instantiate(piece.gameObject, transform.position, Quaternion.identity);
            ZNetView.m_forceDisableInit = false;
            foreach (Collider c in m_placementGhost.GetComponentsInChildren<Collider>(true))
                c.enabled = false;
        }
        // The ghost always stands m_placeDistance straight ahead and unturned, while the game aims
        // it with a ray from the camera.
        Vector3 pos = transform.position + transform.forward * m_placeDistance;
        bool chao = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out pos.y);
        m_placementGhost.SetActive(chao);
        if (!chao)
        {
            m_placementStatus = PlacementStatus.Invalid;
            return;
        }
        m_placementGhost.transform.position = pos;
        Heightmap hm = Heightmap.FindHeightmap(pos);
        m_placementStatus = piece.m_cultivatedGroundOnly && !hm.IsCultivated(pos) ? PlacementStatus.NeedCultivated
            : !PrivateArea.CheckAccess(pos, 0f, false, false) ? PlacementStatus.PrivateZone
            : PlacementStatus.Valid;
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    /// <summary>Places the piece where the ghost stands, paying seeds and stamina.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (m_placementStatus != PlacementStatus.Valid) return false;
        if (!m_noPlacementCost && (!HaveRequirements(piece, RequirementMode.CanBuild) || !HaveStamina(GetBuildStamina())))
            return false;
        Transform g = m_placementGhost.transform;
        PlacePiece(piece, g.position, g.rotation, true, false);
        if (!m_noPlacementCost)
        {
            ConsumeResources(piece.m_resources, 0, -1, 1);
            UseStamina(GetBuildStamina());
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() => Destroy(m_placementGhost);
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private void Awake() => instance = this;
}

public class TreeBase : MonoBehaviour { }

public class Vine : MonoBehaviour { }

public class MaterialManNotifier : MonoBehaviour { }

public class Game : MonoBehaviour
{
    public static float m_durabilityRate = 1f;
}

public static class Utils
{
    /// <summary>The name without what a clone adds, as "(Clone)".</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string n = gameObject.name;
        int i = n.IndexOf('(');
        return (i >= 0 ? n.Substring(0, i) : n).Trim();
    }
}

public class Localization
{
    public static Localization instance = new Localization();
    private readonly Dictionary<string, string> palavras = new Dictionary<string, string> { ["KEY_Use"] = "E" };

    /// <summary>Puts each $word's text in its place.</summary>
    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)",
        m => palavras.TryGetValue(m.Groups[1].Value, out string p) ? p : m.Value);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1 }

    public static MessageHud instance;
    public string m_lastMessage;

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text)
    {
        m_lastMessage = text;
        Console.WriteLine("[HUD] " + text);
    }
}
