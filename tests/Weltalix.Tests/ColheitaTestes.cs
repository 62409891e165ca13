/*
 * Tests the area harvest. With left Shift held, interacting with one crop or beehive also gathers
 * others of the same kind nearby, and each test counts what ends up in the player's inventory.
 * Pieces are placed as copies of the scene's prefabs, and keys are pressed through ZInput.
 * Engine.Frame is called because part of a harvest arrives only on a later frame. Item rules are
 * set through the plug-in's "Itens" config section, while the harvest style and the on/off switch
 * are set through Plugin's static entries.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

namespace Weltalix.Tests
{
    public class ColheitaTestes : Cenario
    {
        /// <summary>Copies of the prefab in a line along x from (20, 32, 0), 0.5 apart.</summary>
        private static List<Pickable> Fileira(GameObject prefab, int quantos, float z = 0f) =>
            Enumerable.Range(0, quantos).Select(i =>
                Cena.Por(prefab, new Vector3(20f + i * 0.5f, 32f, z)).GetComponent<Pickable>()).ToList();

        /// <summary>
        /// Binding a section and key that already exist returns the plug-in's own entry, so setting
        /// Value here changes the rule the plug-in reads. Single throws if no Plugin exists, or
        /// more than one.
        /// </summary>
        private static void Regra(string item, RegraItem regra) =>
            Object.FindObjectsByType<Plugin>(FindObjectsSortMode.None).Single()
                .Config.Bind("Itens", item, RegraItem.Default, "").Value = regra;

        [Fact]
        public void ColheOsMesmosNoRaioDoMaisPertoParaOMaisLonge()
        {
            // Twenty crops cover x 20 to 29.5. Thirteen are taken during the interaction itself
            // and the other seven on the next frame. The crop at x 31 and the mushroom at z 1 are
            // left standing.
            List<Pickable> cultivos = Fileira(cena.Cultivo, 20);
            Pickable longe = Cena.Por(cena.Cultivo, new Vector3(31f, 32f, 0f)).GetComponent<Pickable>();
            Cena.Por(cena.Cogumelo, new Vector3(20f, 32f, 1f));
            Assert.EndsWith("\n[<color=yellow><b>Shift + E</b></color>] Harvest area", cultivos[0].GetHoverText());

            ZInput.Press(KeyCode.LeftShift);
            cultivos[0].Interact(Jogador, false, false);
            Assert.Equal(13, Jogador.CountItems("Carrot"));
            Assert.All(cultivos.Take(13), c => Assert.False(c.CanBePicked()));
            Engine.Frame();
            Assert.Equal(20, Jogador.CountItems("Carrot"));
            Assert.True(longe.CanBePicked());
            Assert.Equal(0, Jogador.CountItems("Mushroom"));
        }

        /// <summary>
        /// The first four cases yield only the crop interacted with, or nothing for this player
        /// when someone else interacts. The ward case gives 11, which is 20 minus the nine crops it
        /// covers.
        /// </summary>
        [Theory]
        [InlineData("semTecla", 1)]
        [InlineData("repeticao", 1)]
        [InlineData("desligada", 1)]
        [InlineData("outro", 0)]
        [InlineData("protecao", 11)]
        public void QuandoAAreaNaoEColhida(string caso, int cenouras)
        {
            List<Pickable> cultivos = Fileira(cena.Cultivo, 20);
            if (caso != "semTecla") ZInput.Press(KeyCode.LeftShift);
            if (caso == "desligada") Plugin.ColheitaAtiva.Value = false;
            // A ward the player may not use over x 23 to 27: nine crops.
            if (caso == "protecao") Cena.Novo<PrivateArea>("Ward", new Vector3(25f, 32f, 0f)).m_radius = 2f;
            Player quem = caso == "outro" ? Cena.Novo<Player>("Outro") : Jogador;
            cultivos[0].Interact(quem, caso == "repeticao", false);
            Engine.Frame();
            Assert.Equal(cenouras, Jogador.CountItems("Carrot"));
        }

        [Fact]
        public void MelDasColmeiasEmVolta()
        {
            // The hives at x 20 and 22 give 8 honey between them. The hive at x 40 is out of reach
            // and keeps its level of 4.
            var colmeias = new[] { 20f, 22f, 40f }.Select(x =>
                Cena.Por(cena.Colmeia, new Vector3(x, 32f, 0f)).GetComponent<Beehive>()).ToList();
            ZInput.Press(KeyCode.LeftShift);
            colmeias[0].Interact(Jogador, false, false);
            Assert.Equal(8, Jogador.CountItems("Honey"));
            Assert.Equal(4, colmeias[2].GetHoneyLevel());
        }

        [Fact]
        public void CadaItemTemRegraEBlockDeixaForaDaArea()
        {
            Assert.Contains("[Itens]", Arquivo());
            foreach (string item in new[] { "Carrot", "Mushroom", "Honey" })
                Assert.Contains(item + " = Default", Arquivo());

            // Under Block, the hover hint disappears and only the crop that was interacted with is
            // picked.
            Regra("Carrot", RegraItem.Block);
            List<Pickable> cultivos = Fileira(cena.Cultivo, 3);
            Assert.DoesNotContain("Harvest area", cultivos[0].GetHoverText());
            ZInput.Press(KeyCode.LeftShift);
            cultivos[0].Interact(Jogador, false, false);
            Assert.Equal(1, Jogador.CountItems("Carrot"));
        }

        [Theory]
        [InlineData(false, 0)]
        [InlineData(true, 2)]
        public void PorRegraLevaCadaItemPermitido(bool permitirCogumelo, int cogumelos)
        {
            // Carrots at z 0 and the hive at z 2 are always collected: 2 carrots and 4 honey. The
            // mushrooms at z 1 are collected only when their rule is Allow.
            Plugin.Estilo.Value = EstiloColheita.ByItemRule;
            if (permitirCogumelo) Regra("Mushroom", RegraItem.Allow);
            List<Pickable> cultivos = Fileira(cena.Cultivo, 2);
            Fileira(cena.Cogumelo, 2, 1f);
            Cena.Por(cena.Colmeia, new Vector3(21f, 32f, 2f));
            ZInput.Press(KeyCode.LeftShift);
            cultivos[0].Interact(Jogador, false, false);
            Assert.Equal((2, cogumelos, 4),
                (Jogador.CountItems("Carrot"), Jogador.CountItems("Mushroom"), Jogador.CountItems("Honey")));
        }
    }
}
