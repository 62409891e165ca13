/*
 * Binds every setting in Awake, then applies all the Harmony patches of the assembly and lets
 * Registro fill in. Update hands the local player to Grade each frame for the grid keys, and
 * OnDestroy removes the patches and unloads Grade. Its statics are shared with the other classes:
 * Log, the setting entries, Mensagem for the HUD, and Rodar, which runs coroutines on this
 * plug-in's object. Area-harvest rules per item are bound on request through CriarRegrasDeItens
 * and read back with RegraDe.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Weltalix
{
    /// <summary>Regra de um item na colheita em área.</summary>
    internal enum RegraItem
    {
        // No explicit rule: Catalogo.Permitido falls back to the built-in crop and honey lists.
        Default,
        Allow,
        Block
    }

    /// <summary>O que a colheita em área leva junto.</summary>
    internal enum EstiloColheita
    {
        // Only the exact item that was picked.
        SameType,
        // Each item by its own rule.
        ByItemRule
    }

    /// <summary>
    /// Guid names both the settings file and the Harmony instance, so UnpatchAll(Guid) in OnDestroy
    /// takes off only the patches this plug-in applied.
    /// </summary>
    [BepInPlugin(Guid, "Weltalix", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "weltalix";
        internal static ManualLogSource Log;
        /// <summary>
        /// Set in Awake. Rodar and CriarRegrasDeItens go through it, so calling them before the
        /// plug-in wakes throws a NullReferenceException.
        /// </summary>
        private static Plugin instancia;
        private Harmony harmony;

        /// <summary>
        /// The seven settings whose descriptions say synced are the ones Sincronia sends from the
        /// server. On a client their .Value stays local, and Sincronia.Valor gives the server's
        /// value.
        /// </summary>
        internal static ConfigEntry<bool> MostrarCrescimento;
        internal static ConfigEntry<KeyCode> Modificador, MaisLinhas, MenosLinhas, MaisColunas, MenosColunas;
        internal static ConfigEntry<int> Linhas, Colunas, MaximoPorLado;
        internal static ConfigEntry<float> EspacamentoExtra, AnguloDaGrade;
        internal static ConfigEntry<bool> Encaixe, EsconderInvalidas, Contorno;
        internal static ConfigEntry<Color> CorValida, CorInvalida, CorParcial;
        internal static ConfigEntry<bool> ColheitaAtiva;
        internal static ConfigEntry<float> Raio;
        internal static ConfigEntry<KeyCode> TeclaColheita;
        internal static ConfigEntry<EstiloColheita> Estilo;
        /// <summary>The rule setting of each pickable item, by item name.</summary>
        private static readonly Dictionary<string, ConfigEntry<RegraItem>> regras = new Dictionary<string, ConfigEntry<RegraItem>>();

        private void Awake()
        {
            instancia = this;
            Log = Logger;
            // regras is static, so a plug-in woken again would otherwise keep entries bound to the
            // previous instance's Config. Clearing it lets CriarRegrasDeItens bind them afresh to
            // this one.
            regras.Clear();
            MostrarCrescimento = Config.Bind("Crescimento", "MostrarCrescimento", true,
                "Show growth percent and time left on growing plants (synced).");
            Modificador = Config.Bind("Grade", "Modificador", KeyCode.LeftControl,
                "Hold (either side) to change the grid size.");
            MaisLinhas = Config.Bind("Grade", "MaisLinhas", KeyCode.UpArrow, "With the modifier: one row more.");
            MenosLinhas = Config.Bind("Grade", "MenosLinhas", KeyCode.DownArrow, "With the modifier: one row less.");
            MaisColunas = Config.Bind("Grade", "MaisColunas", KeyCode.RightArrow, "With the modifier: one column more.");
            MenosColunas = Config.Bind("Grade", "MenosColunas", KeyCode.LeftArrow, "With the modifier: one column less.");
            Linhas = Config.Bind("Grade", "Linhas", 1, "Rows of the planting grid.");
            Colunas = Config.Bind("Grade", "Colunas", 1, "Columns of the planting grid.");
            MaximoPorLado = Config.Bind("Grade", "MaximoPorLado", 10, "Most rows or columns (synced).");
            EspacamentoExtra = Config.Bind("Grade", "EspacamentoExtra", 0f, "Extra space between plants (synced).");
            AnguloDaGrade = Config.Bind("Grade", "AnguloDaGrade", 45f,
                "The grid turns in steps of this angle; 0 follows the camera (synced).");
            Encaixe = Config.Bind("Grade", "Encaixe", true, "Snap the ghost onto the rows of nearby plants.");
            EsconderInvalidas = Config.Bind("Grade", "EsconderInvalidas", false, "Hide the ghosts of bad slots.");
            Contorno = Config.Bind("Grade", "Contorno", true, "Draw an outline around the grid.");
            CorValida = Config.Bind("Cores", "CorValida", Color.green, "Outline when every slot is good.");
            CorInvalida = Config.Bind("Cores", "CorInvalida", Color.red, "Outline when the main ghost is bad.");
            CorParcial = Config.Bind("Cores", "CorParcial", Color.yellow, "Outline when some slots are bad.");
            ColheitaAtiva = Config.Bind("Colheita", "ColheitaAtiva", true, "Harvest in an area (synced).");
            Raio = Config.Bind("Colheita", "Raio", 10f, "Radius of the area harvest (synced).");
            TeclaColheita = Config.Bind("Colheita", "TeclaColheita", KeyCode.LeftShift,
                "Hold while picking to harvest the area.");
            Estilo = Config.Bind("Colheita", "Estilo", EstiloColheita.SameType,
                "SameType: only the item picked; ByItemRule: every item its rule allows (synced).");
            // Settings are bound before patching because Sincronia's connection patch serialises
            // seven of these entries, so they must exist before any patch can run.
            harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(Plugin).Assembly);
            Registro.Preencher();
        }

        private void Update()
        {
            // Unity's overloaded != also treats a destroyed player as null. No keys are read until
            // a live local player exists; the example sets one at the end of Cena.Montar.
            if (Player.m_localPlayer != null)
                Grade.LerTeclas(Player.m_localPlayer);
        }

        private void OnDestroy()
        {
            harmony.UnpatchAll(Guid);
            Grade.Descarregar();
        }

        internal static void Mensagem(string texto)
        {
            // With no HUD yet, the message is dropped, not queued.
            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, texto);
        }

        /// <summary>
        /// The coroutine runs on the plug-in's own GameObject, so it stops if that object is
        /// destroyed or deactivated.
        /// </summary>
        internal static void Rodar(IEnumerator rotina) => instancia.StartCoroutine(rotina);

        /// <summary>One rule setting per item, bound once; Catalogo calls it at every scene load.</summary>
        internal static void CriarRegrasDeItens(IEnumerable<string> itens)
        {
            // Each item is bound once for the plug-in's life, even though this is called at every
            // scene load. Duplicates in itens collapse too, so ["Carrot", "Carrot", "Honey"] binds
            // two entries in section Itens.
            foreach (string item in itens)
                if (!regras.ContainsKey(item))
                    regras[item] = instancia.Config.Bind("Itens", item, RegraItem.Default,
                        "Area harvest: Default follows the crop and honey lists; Allow or Block.");
        }

        /// <summary>
        /// An item never passed to CriarRegrasDeItens gives Default, so it follows the crop and
        /// honey lists.
        /// </summary>
        internal static RegraItem RegraDe(string item) =>
            regras.TryGetValue(item, out ConfigEntry<RegraItem> regra) ? regra.Value : RegraItem.Default;
    }
}
