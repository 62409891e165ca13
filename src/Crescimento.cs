/*
 * Adds a green line to a growing plant's hover text. The line shows either a ready message or the
 * percent grown and the time left, both taken from the time since planting over the grow time.
 * Nothing is added when the synced setting is off, the text is empty, the network view is invalid,
 * there is no network instance, or the plant is not healthy.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Weltalix
{
    /// <summary>Porcentagem e tempo restante na dica de toda planta em crescimento.</summary>
    [HarmonyPatch(typeof(Plant), "GetHoverText")]
    internal static class Crescimento
    {
        private static void Postfix(Plant __instance, ref string __result)
        {
            if (!Sincronia.Valor(Plugin.MostrarCrescimento) || string.IsNullOrEmpty(__result)) return;
            if (__instance.m_nview == null || !__instance.m_nview.IsValid()) return;
            if (ZNet.instance == null) return;
            if (__instance.GetStatus() != Plant.Status.Healthy) return;

            double dec = __instance.TimeSincePlanted();
            float gt = __instance.GetGrowTime();
            // A zero or negative grow time would make the division meaningless, so no line is
            // added.
            if (gt <= 0f) return;

            // Progress is clamped to 0..1. For example, 1800 s of a 3600 s grow time gives 0.5,
            // shown as 50 with 1800 s left, which Tempo formats as "30 min".
            float prog = Mathf.Clamp01((float)(dec / gt));
            double restante = Math.Max(0, gt - dec);
            bool pronta = prog >= 1f;

            string linha = pronta
                ? Texto.Pronta
                : Texto.Crescendo(Mathf.FloorToInt(prog * 100f), Tempo(restante));

            __result += "\n<color=#9CE37A>" + linha + "</color>";
        }

        private static string Tempo(double s)
        {
            // From one hour up, hours and minutes are both truncated, so 3725 s gives "1 h 2 min".
            // Below that, the value is rounded up, so 61 s shows "2 min" and 0.4 s shows "1 s".
            if (s >= 3600d)
                return string.Format("{0} h {1} min",
                    (int)(s / 3600d), (int)((s % 3600d) / 60d));
            if (s >= 60d)
                return string.Format("{0} min", (int)Math.Ceiling(s / 60d));
            return string.Format("{0} s", (int)Math.Ceiling(s));
        }
    }
}
