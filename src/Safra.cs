/*
 * Builds sets of crop and honey item names from the scene prefabs each time ZNetScene wakes, and
 * keeps live sets of pickables and beehives. When the local player picks something, or takes
 * honey, while holding the configured key, a coroutine harvests the other valid targets within the
 * synced radius. Targets are filtered either by the same item or by the allow/block rules, sorted
 * by distance, and interacted with in batches across frames. A shared flag stops the harvest's own
 * interactions from starting another harvest.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Weltalix
{
    internal static class Catalogo
    {
        internal static readonly HashSet<string> Cultivos = new HashSet<string>();
        internal static readonly HashSet<string> Mel = new HashSet<string>();
        internal static readonly Dictionary<string, Piece> MudaPorColheita = new Dictionary<string, Piece>();

        /// <summary>
        /// This is the default when an item has no explicit rule: only items dropped by grown
        /// plants and honey items qualify.
        /// </summary>
        internal static bool PadraoPermite(string item)
        {
            return Cultivos.Contains(item)|| Mel.Contains(item);
        }

        /// <summary>
        /// A null or empty name is never allowed. An explicit Allow or Block rule overrides the
        /// default set.
        /// </summary>
        internal static bool Permitido(string item)
        {
            if (string.IsNullOrEmpty(item)) return false;
            switch (Plugin.RegraDe(item))
            {
                case RegraItem.Allow: return true;
                case RegraItem.Block: return false;
                default: return PadraoPermite(item);
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class AoCarregarCena
        {
            private static void Postfix(ZNetScene __instance)
            {
                Montar(__instance);
            }
        }

        /// <summary>
        /// The sets are cleared first, so each scene load rebuilds them from that scene's prefabs
        /// alone.
        /// </summary>
        internal static void Montar(ZNetScene cena)
        {
            Cultivos.Clear();
            Mel.Clear();
            MudaPorColheita.Clear();

            var itensColhiveis = new List<string>();
            foreach (GameObject pf in cena.m_prefabs)
            {
                if (pf == null) continue;
                var plant = pf.GetComponent<Plant>();
                if (plant != null && plant.m_grownPrefabs != null)
                {
                    Piece muda = pf.GetComponent<Piece>();
                    foreach (GameObject grown in plant.m_grownPrefabs)
                    {
                        var pk = grown != null ? grown.GetComponent<Pickable>() : null;
                        if (pk == null || pk.m_itemPrefab == null) continue;
                        Cultivos.Add(pk.m_itemPrefab.name);
                        // A grown prefab is mapped to the piece of the plant that grows it only
                        // when its pickable does not respawn (respawn time zero or less). If
                        // several plants produce the same grown prefab, the first one seen wins.
                        if (muda != null && pk.m_respawnTimeMinutes <= 0f
                            && !MudaPorColheita.ContainsKey(grown.name))
                            MudaPorColheita[grown.name] = muda;
                    }
                }

                // Every prefab with a pickable item is offered for rule creation, not only plant
                // crops. The concatenation at the end can repeat names that are also crops or
                // honey.
                var pk0 = pf.GetComponent<Pickable>();
                if (pk0 != null && pk0.m_itemPrefab != null)
                    itensColhiveis.Add(pk0.m_itemPrefab.name);

                var bh = pf.GetComponent<Beehive>();
                if (bh != null && bh.m_honeyItem != null)
                    Mel.Add(bh.m_honeyItem.gameObject.name);
            }
            Plugin.CriarRegrasDeItens(itensColhiveis.Concat(Cultivos).Concat(Mel));
        }
    }

    /// <summary>Registro vivo do que pode ser colhido na área (planta/árvore/minério e favo).</summary>
    internal static class Registro
    {
        internal static readonly HashSet<Pickable> Colhiveis = new HashSet<Pickable>();
        internal static readonly HashSet<Beehive> Colmeias = new HashSet<Beehive>();

        /// <summary>
        /// This adds objects already in the scene, while the Awake patches below add new ones. The
        /// hash sets ignore duplicates, and destroyed entries are pruned later in ColherArea.
        /// </summary>
        internal static void Preencher()
        {
            foreach (var pk in UnityEngine.Object.FindObjectsByType<Pickable>(
                FindObjectsSortMode.None))
                Colhiveis.Add(pk);
            foreach (var b in UnityEngine.Object.FindObjectsByType<Beehive>(
                FindObjectsSortMode.None))
                Colmeias.Add(b);
        }

        [HarmonyPatch(typeof(Pickable), "Awake")]
        private static class NovoColhivel
        {
            private static void Postfix(Pickable __instance) => Colhiveis.Add(__instance);
        }

        [HarmonyPatch(typeof(Beehive), "Awake")]
        private static class NovaColmeia
        {
            private static void Postfix(Beehive __instance) => Colmeias.Add(__instance);
        }
    }

    internal static class Colheita
    { 
        private static string ItemDe(Pickable pk)
        {
            if (pk == null || pk.m_itemPrefab == null) return null;
            return pk.m_itemPrefab.name;
        }
        private static string MelDe(Beehive b)
        {
            if (b == null || b.m_honeyItem == null) return null;
            return b.m_honeyItem.gameObject.name;
        }
        /// <summary>
        /// This flag is true while ColherArea runs. It blocks a second area harvest and keeps the
        /// harvest's own Interact calls from triggering another one.
        /// </summary>
        private static bool emAndamento;
        /// <summary>
        /// The coroutine yields a frame after every 12 interactions, and the count carries over
        /// from pickables to hives. For example, 30 targets are handled as 12, 12 and 6 over three
        /// frames.
        /// </summary>
        private const int PorQuadro = 12;
        private static bool Valido(ZNetView v)
        {
            return v != null && v.IsValid();
        }



        /// <summary>
        /// A harvest only fires on a fresh, non-repeat interaction by the local player, when no
        /// harvest is running, harvesting is enabled by sync, and the key is held at that moment.
        /// </summary>
        private static bool Disparou(Humanoid quem, bool repeat)
        {
            return !repeat
                && quem != null && quem == Player.m_localPlayer
                && !emAndamento
                && Sincronia.ColheitaAtiva
                && ZInput.GetKey(Plugin.TeclaColheita.Value);
        }

        /// Nome curto da tecla, para o texto do hover: o KeyCode internamente usa "RightShift" e
        /// "LeftControl", que ninguém lê como "Shift" e "Ctrl".
        private static string NomeTecla(KeyCode k)
        {
            string n = k.ToString();
            if (n.EndsWith("Shift")) return "Shift";
            if (n.EndsWith("Control")) return "Ctrl";
            if (n.EndsWith("Alt")) return "Alt";
            return n;
        }

        /// <summary>
        /// jaColhido and jaTirada are the objects the player just used. They are skipped so they
        /// are not interacted with twice. itemBase is the item that started the harvest.
        /// </summary>
        private static IEnumerator ColherArea(
            Player quem, Vector3 centro, string itemBase,
            Pickable jaColhido, Beehive jaTirada)
        {
            emAndamento = true;
            try
            {
                float raio = Sincronia.Raio;
                // Squared distances avoid a square root. With radius 10, r2 is 100, and a target
                // at offset (6, 8) has sqrMagnitude 100, so it is kept because only values greater
                // than r2 are skipped.
                float r2 = raio * raio;
                bool mesmoTipo =
                    Sincronia.Valor(Plugin.Estilo) == EstiloColheita.SameType;

                // Destroyed Unity objects compare equal to null, so they are removed before
                // iterating.
                Registro.Colhiveis.RemoveWhere(p => p == null);
                Registro.Colmeias.RemoveWhere(b => b == null);

                var alvos = new List<Pickable>();
                foreach (var pk in Registro.Colhiveis)
                {
                    if (pk == jaColhido) continue;
                    if (!Valido(pk.m_nview)) continue;
                    var pos = pk.transform.position;
                    if ((pos - centro).sqrMagnitude > r2) continue;
                    if (!pk.CanBePicked()) continue;

                    string item = ItemDe(pk);
                    // In same-type mode, a target needs exactly the starting item. A null item
                    // never matches, because the starting item already passed Permitido. In the
                    // other mode, any permitted item qualifies.
                    if (mesmoTipo ? item != itemBase : !Catalogo.Permitido(item))
                        continue;
                    // Targets at positions where PrivateArea.CheckAccess fails are left alone.
                    if (!PrivateArea.CheckAccess(pos))
                        continue;
                    alvos.Add(pk);
                }
                // Targets are sorted nearest first, so the closest ones are picked in the earliest
                // frames.
                alvos.Sort((x, y) => (x.transform.position - centro).sqrMagnitude
                    .CompareTo((y.transform.position - centro).sqrMagnitude));

                var colmeias = new List<Beehive>();
                foreach (var b in Registro.Colmeias)
                {
                    if (b == jaTirada) continue;
                    if (!Valido(b.m_nview)) continue;
                    if ((b.transform.position - centro).sqrMagnitude > r2) continue;
                    string item = MelDe(b);
                    if (mesmoTipo ? item != itemBase : !Catalogo.Permitido(item))
                        continue;
                    if (b.GetHoneyLevel() <= 0) continue;
                    if (!PrivateArea.CheckAccess(b.transform.position))
                        continue;
                    colmeias.Add(b);
                }

                // Each target is checked again before interacting, because frames pass between
                // batches and a target may have been destroyed, picked or emptied in the meantime.
                int n = 0;
                foreach (var pk in alvos)
                {
                    // If the player is gone, the harvest stops, and the finally block still clears
                    // the flag.
                    if (quem == null) yield break; // saiu do jogo
                    if (pk != null && Valido(pk.m_nview) && pk.CanBePicked())
                        pk.Interact(quem, false, false);
                    if (++n % PorQuadro == 0) yield return null;
                }
                // Hives are handled after all pickables, sharing the same batch counter.
                foreach (var b in colmeias)
                {
                    if (quem == null) yield break;
                    if (b != null && Valido(b.m_nview) && b.GetHoneyLevel() > 0)
                        b.Interact(quem, false, false);
                    if (++n % PorQuadro == 0) yield return null;
                }
            }
            finally
            {
                // The flag is cleared on every exit, including an early yield break, so later
                // harvests can start.
                emAndamento = false;
            }
        }


        [HarmonyPatch(typeof(Pickable), "Interact")]
        private static class AoColher
        {
            private static void Postfix(Pickable __instance, Humanoid character, bool repeat, bool __result)
            {
                try
                {
                    // Only successful picks count. The cheap checks come first, and the picked
                    // item must itself be permitted, whatever the style setting, before an area
                    // harvest starts.
                    if (!__result) return;
                    if (emAndamento || character != Player.m_localPlayer) return;
                    string itemBase = ItemDe(__instance);
                    if (!Disparou(character, repeat) || !Catalogo.Permitido(itemBase)) return;
                    // The cast to Player holds because Disparou already required the character to
                    // be the local player. Exceptions are logged so they do not escape into the
                    // game's Interact.
                    Plugin.Rodar(ColherArea((Player)character,
                        __instance.transform.position, itemBase, __instance, null));
                }
                catch (Exception e) { Plugin.Log.LogError("colheita: " + e); }
            }
        }

        [HarmonyPatch(typeof(Beehive), "Interact")]
        private static class AoTirarMel
        {
            private static void Postfix(Beehive __instance, Humanoid character, bool repeat, bool __result)
            {
                // Disparou rejects any character other than the local player, which makes the cast
                // below valid.
                if (!__result || !Disparou(character, repeat)) return;
                string itemBase = MelDe(__instance);
                if (!Catalogo.Permitido(itemBase)) return;
                Plugin.Rodar(ColherArea((Player)character,
                    __instance.transform.position, itemBase, null, __instance));
            }
        }

        [HarmonyPatch(typeof(Pickable), "GetHoverText")]
        private static class Dica
        {
            private static void Postfix(Pickable __instance, ref string __result)
            {
                // The hint appears only when harvesting is enabled and this pickable could start
                // an area harvest. Localize resolves the $KEY_Use token next to the short name of
                // the configured key.
                if (string.IsNullOrEmpty(__result) || !Sincronia.ColheitaAtiva) return;
                if (!__instance.CanBePicked()
                    || !Catalogo.Permitido(Colheita.ItemDe(__instance))) return;
                string tecla = Colheita.NomeTecla(Plugin.TeclaColheita.Value);
                __result += Localization.instance.Localize(
                    "\n[<color=yellow><b>" + tecla + " + $KEY_Use</b></color>] "
                    + Texto.ColherEmArea);
            }
        }
    }
}
