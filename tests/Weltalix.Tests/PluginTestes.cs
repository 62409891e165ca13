/*
 * Covers the plugin's lifecycle. Loading writes the [Grade] config section with its defaults and
 * patches Plant.GetHoverText under the plugin's Guid. A key change is saved at once. Destroying
 * the plugin's GameObject removes the preview copies, the outline LineRenderer and every Harmony
 * patch.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Weltalix.Tests
{
    public class PluginTestes : Cenario
    {
        [Fact]
        public void CarregaLeAsTeclasEDescarrega()
        {
            Assert.Contains("[Grade]", Arquivo());
            Assert.Contains("MaximoPorLado = 10", Arquivo());
            Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(Plant), "GetHoverText")).Owners);

            ZInput.Press(KeyCode.LeftControl);
            Apertar(KeyCode.UpArrow);
            Assert.Contains("Linhas = 2", Arquivo());
            Engine.Frame();
            Assert.Single(Cena.Copias());
            Assert.Single(Resources.FindObjectsOfTypeAll<LineRenderer>());

            Object.Destroy(Object.FindObjectsByType<Plugin>(FindObjectsSortMode.None).Single().gameObject);
            Assert.Empty(Cena.Copias());
            Assert.Empty(Resources.FindObjectsOfTypeAll<LineRenderer>());
            Assert.Empty(Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners));
        }
    }
}
