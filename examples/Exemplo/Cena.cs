using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

/// <summary>
/// The loader's and the game's part, with the stand-ins: loads the plug-in, then builds a small
/// scene of flat ground above the water with a cultivated patch, a crop sapling whose grown
/// prefab is a pickable crop, a beehive, and a local player in place mode holding the sapling.
/// </summary>
public sealed class Cena
{
    public ZNet Rede;
    public Heightmap Chao;
    public Player Jogador;
    public Piece Muda;
    public GameObject Cultivo, Colmeia, Cogumelo;

    /// <summary>Loads the plug-in as the loader does, keeping its .cfg files under pasta.</summary>
    public static void Carregar(string pasta)
    {
        Paths.ConfigPath = pasta;
        Chainloader.LoadPlugins(Assembly.Load("Weltalix"), new GameObject("BepInEx_Manager"));
    }

    public static Cena Montar()
    {
        var cena = new Cena();
        cena.Rede = Novo<ZNet>("ZNet");
        Novo<ZoneSystem>("ZoneSystem").m_waterLevel = 30f;
        Novo<MessageHud>("MessageHud");
        cena.Chao = Novo<Heightmap>("Heightmap", new Vector3(0f, 32f, 0f));
        cena.Chao.m_cultivatedMin = new Vector3(-10f, 0f, -10f);
        cena.Chao.m_cultivatedMax = new Vector3(10f, 0f, 10f);

        // Prefabs sit under an inactive holder: out of the scene and never awake.
        var prefabs = new GameObject("prefabs");
        prefabs.SetActive(false);
        ItemDrop semente = Prefab<ItemDrop>(prefabs, "CarrotSeeds");
        ItemDrop cenoura = Prefab<ItemDrop>(prefabs, "Carrot");
        ItemDrop mel = Prefab<ItemDrop>(prefabs, "Honey");
        ItemDrop fungo = Prefab<ItemDrop>(prefabs, "Mushroom");

        var cultivo = Prefab<Pickable>(prefabs, "Pickable_Carrot");
        cultivo.m_itemPrefab = cenoura.gameObject;
        cena.Cultivo = Pedaco<ZNetView, SphereCollider>(cultivo);

        var cogumelo = Prefab<Pickable>(prefabs, "Pickable_Mushroom");
        cogumelo.m_itemPrefab = fungo.gameObject;
        cogumelo.m_respawnTimeMinutes = 240f;
        cena.Cogumelo = Pedaco<ZNetView, SphereCollider>(cogumelo);

        var planta = Prefab<Plant>(prefabs, "sapling_carrot");
        planta.m_name = "Carrot sapling";
        planta.m_grownPrefabs = new[] { cena.Cultivo };
        planta.m_biome = Heightmap.Biome.Meadows;
        Pedaco<ZNetView, CapsuleCollider>(planta).GetComponent<CapsuleCollider>().radius = 0.1f;
        cena.Muda = planta.gameObject.AddComponent<Piece>();
        cena.Muda.m_cultivatedGroundOnly = true;
        cena.Muda.m_resources = new[] { new Piece.Requirement { m_resItem = semente, m_amount = 1 } };

        var colmeia = Prefab<Beehive>(prefabs, "Beehive");
        colmeia.m_honeyItem = mel;
        colmeia.m_honeyLevel = 4;
        cena.Colmeia = Pedaco<ZNetView, SphereCollider>(colmeia);

        // The scene's prefab list is filled before ZNetScene wakes, as the game loads it.
        var znet = new GameObject("ZNetScene");
        znet.SetActive(false);
        znet.AddComponent<ZNetScene>().m_prefabs.AddRange(new[] {
            semente.gameObject, cenoura.gameObject, mel.gameObject, fungo.gameObject,
            cena.Cultivo, cena.Cogumelo, planta.gameObject, cena.Colmeia });
        znet.SetActive(true);

        cena.Jogador = Novo<Player>("Player", new Vector3(0f, 32f, -4f));
        cena.Jogador.m_buildPieces = new PieceTable { m_skill = Skills.SkillType.Farming, m_selectedPiece = cena.Muda };
        cena.Jogador.m_rightItem = new ItemDrop.ItemData();
        cena.Jogador.m_rightItem.m_shared.m_useDurability = true;
        cena.Jogador.AddItem("CarrotSeeds", 20);
        Player.m_localPlayer = cena.Jogador;
        return cena;
    }

    /// <summary>A copy of the prefab in the world, awake.</summary>
    public static GameObject Por(GameObject prefab, Vector3 onde) =>
        Object.Instantiate(prefab, onde, Quaternion.identity);

    public static T Novo<T>(string nome, Vector3 onde = default) where T : Component
    {
        var go = new GameObject(nome);
        go.transform.position = onde;
        return go.AddComponent<T>();
    }

    private static T Prefab<T>(GameObject holder, string nome) where T : Component
    {
        var go = new GameObject(nome);
        go.transform.SetParent(holder.transform, false);
        return go.AddComponent<T>();
    }

    private static GameObject Pedaco<A, B>(Component c) where A : Component where B : Component
    {
        c.gameObject.AddComponent<A>();
        c.gameObject.AddComponent<B>();
        return c.gameObject;
    }

    /// <summary>The grid's clones of the ghost.</summary>
    public static List<Piece> Copias() =>
        Resources.FindObjectsOfTypeAll<Piece>().Where(p => p.name.EndsWith("(grade)")).ToList();

    /// <summary>Plants standing in the world: ghosts and clones have no network object.</summary>
    public static int Plantadas() =>
        Object.FindObjectsByType<Plant>(FindObjectsSortMode.None).Count(p => p.m_nview.IsValid());

    /// <summary>Destroys every object, newest first and the plug-in last, as quitting the game does.</summary>
    public static void Desmontar()
    {
        foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>().Reverse())
            Object.Destroy(go);
    }
}
