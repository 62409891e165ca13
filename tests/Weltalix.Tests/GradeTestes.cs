/*
 * Exercises the multi-slot planting grid. Holding a Control key lets the arrow keys resize it, and
 * the preview copies are laid out along the camera's snapped heading. Slots that cannot be planted
 * are flagged, and the ghost snaps onto an existing crop row. Clicking plants every valid slot,
 * spending seeds, stamina and tool durability and raising Farming. The preview is built during
 * Engine.Frame, so settings must be in place before that frame runs.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Weltalix.Tests
{
    public class GradeTestes : Cenario
    {
        [Fact]
        public void ModificadorDoOutroLadoMudaEAnunciaAGrade()
        {
            // Either Control key works as the modifier. The new size is announced as a message and
            // written straight to the config file.
            ZInput.Press(KeyCode.RightControl);
            Apertar(KeyCode.UpArrow, KeyCode.RightArrow);
            Assert.Equal((2, 2), (Plugin.Linhas.Value, Plugin.Colunas.Value));
            Assert.Equal("Planting grid: 2 x 2", MessageHud.instance.m_lastMessage);
            Assert.Contains("Colunas = 2", Arquivo());
        }

        [Fact]
        public void TeclasFicamEntreUmEOMaximoESoComOModificador()
        {
            Plugin.MaximoPorLado.Value = 3;
            // Without the modifier held, the arrows leave the grid unchanged.
            Apertar(KeyCode.UpArrow);
            Assert.Equal(1, Plugin.Linhas.Value);
            ZInput.Press(KeyCode.LeftControl);
            // After four presses each, Up has stopped at the maximum of 3 and Left cannot take the
            // columns below 1.
            for (int i = 0; i < 4; i++)
                Apertar(KeyCode.UpArrow, KeyCode.LeftArrow);
            Assert.Equal((3, 1), (Plugin.Linhas.Value, Plugin.Colunas.Value));
        }

        [Fact]
        public void PreviaSegueACameraArredondadaAoAngulo()
        {
            // A 37° yaw is rounded to 45°, so the grid's forward and right axes are the two
            // diagonals below.
            Cena.Novo<GameCamera>("Camera").transform.rotation = Quaternion.Euler(30f, 37f, 0f);
            Plugin.Linhas.Value = 2;
            Plugin.Colunas.Value = 3;
            Engine.Frame();
            Vector3 origem = Jogador.m_placementGhost.transform.position;
            Vector3 frente = new Vector3(0.7071f, 0f, 0.7071f), direita = new Vector3(0.7071f, 0f, -0.7071f);
            // Slot (0, 0) is the ghost itself, so a 2 x 3 grid yields five copies, expected in
            // row-by-row order.
            var vagas = new[] { (0, 1), (0, 2), (1, 0), (1, 1), (1, 2) };
            var copias = Cena.Copias();
            Assert.Equal(vagas.Length, copias.Count);
            for (int k = 0; k < vagas.Length; k++)
                Perto(origem + frente * vagas[k].Item1 + direita * vagas[k].Item2, copias[k].transform.position);
            Assert.All(copias, c => Assert.False(c.m_invalidPlacementHighlight));
            // A green outline means no slot is flagged.
            Assert.Equal(Color.green, Contorno());
            Assert.Equal(40, Resources.FindObjectsOfTypeAll<LineRenderer>().Single().positionCount);
        }

        [Theory]
        [InlineData("agua")]
        [InlineData("inculto")]
        [InlineData("bioma")]
        [InlineData("protecao")]
        [InlineData("planta")]
        [InlineData("fantasma")]
        public void VagaRuimFicaMarcada(string caso)
        {
            // Ghost at (0, 32, -2), its one extra slot at (1, 32, -2).
            Plugin.Encaixe.Value = false;
            // With snapping off, the slot positions stay fixed; two columns give exactly one copy.
            Plugin.Colunas.Value = 2;
            switch (caso)
            {
                // A water level of 40 lies above the ground height of 32.
                case "agua": ZoneSystem.instance.m_waterLevel = 40f; break;
                case "inculto": cena.Chao.m_cultivatedMax.x = 0.5f; break;
                case "bioma": cena.Chao.m_biome = Heightmap.Biome.Plains; break;
                // A ward at x = 1.2 with radius 0.5 reaches the slot at x = 1 but not the ghost at
                // x = 0.
                case "protecao": Cena.Novo<PrivateArea>("Ward", new Vector3(1.2f, 32f, -2f)).m_radius = 0.5f; break;
                // Clear of the slot's own grow radius, inside the other plant's widened one.
                case "planta": Cena.Por(cena.Muda.gameObject, new Vector3(1.62f, 32f, -2f)); break;
                // Raising the cultivated minimum to x = 0.5 puts the ghost at x = 0 outside the
                // cultivated area, while the slot at x = 1 stays inside.
                case "fantasma": cena.Chao.m_cultivatedMin.x = 0.5f; break;
            }
            Engine.Frame();
            Assert.True(Cena.Copias().Single().m_invalidPlacementHighlight);
            // A flagged copy gives a yellow outline; when the ghost's own spot is bad, the outline
            // turns red and the copy is flagged as well.
            Assert.Equal(caso == "fantasma" ? Color.red : Color.yellow, Contorno());
        }

        [Theory]
        [InlineData("planta", true)]
        [InlineData("colhida", true)]
        [InlineData("cogumelo", false)]
        public void EncaixaNaFileiraEViraParaOLadoLivre(string vizinho, bool encaixa)
        {
            // A row of two along x just ahead of the ghost at (0, 32, -2); the free point next to it
            // is (-0.3, 32, -2.4), and the grid's second column turns away from the row.
            Plugin.Colunas.Value = 2;
            // Harvested crops still count as a row to snap to, while mushrooms do not.
            GameObject prefab = vizinho == "planta" ? cena.Muda.gameObject : vizinho == "colhida" ? cena.Cultivo : cena.Cogumelo;
            foreach (float x in new[] { 0.7f, 1.7f })
            {
                GameObject v = Cena.Por(prefab, new Vector3(x, 32f, -2.4f));
                // Pickable prefabs are harvested first, so in that case the row is made of
                // already-picked crops.
                if (v.GetComponent<Pickable>() != null)
                    v.GetComponent<Pickable>().Interact(Jogador, false, false);
            }
            Engine.Frame();
            Vector3 fantasma = Jogador.m_placementGhost.transform.position;
            // With a row present, the ghost moves to -0.3, continuing the row's 1 m spacing from
            // 0.7, and the second column lands at -1.3, away from the row. Otherwise the ghost
            // stays at its own spot.
            Perto(encaixa ? new Vector3(-0.3f, 32f, -2.4f) : new Vector3(0f, 32f, -2f), fantasma);
            if (encaixa)
                Perto(new Vector3(-1.3f, 32f, -2.4f), Cena.Copias().Single().transform.position);
        }

        [Fact]
        public void PlantaCadaVagaBoaECobraCadaUma()
        {
            Plugin.Linhas.Value = 3;
            Plugin.Colunas.Value = 3;
            Engine.Frame();
            Apertar(KeyCode.Mouse0);
            // A 3 x 3 grid plants nine; seeds drop from 20 to 11, one per plant.
            Assert.Equal(9, Cena.Plantadas());
            Assert.Equal(11, Jogador.CountItems("CarrotSeeds"));
            Assert.Equal(55f, Jogador.m_stamina);
            Assert.Equal(92f, Jogador.m_rightItem.m_durability);
            Assert.Equal(8f, Jogador.m_skills[Skills.SkillType.Farming]);
        }

        [Theory]
        [InlineData("sementes", 4, "Planted 4 of 7: not enough seeds")]
        [InlineData("estamina", 3, "Planted 3 of 7: not enough stamina")]
        [InlineData("durabilidade", 3, "Planted 3 of 7: tool is broken")]
        [InlineData("gratis", 7, null)]
        public void OQueFaltaParaORestoEAvisa(string caso, int plantas, string mensagem)
        {
            // Seven columns give seven slots, the ghost's included.
            Plugin.Colunas.Value = 7;
            switch (caso)
            {
                case "sementes": Jogador.m_inventory["CarrotSeeds"] = 4; break;
                case "estamina": Jogador.m_stamina = 15f; break;
                case "durabilidade": Jogador.m_rightItem.m_durability = 2f; break;
                case "gratis": Jogador.m_noPlacementCost = true; break;
            }
            Engine.Frame();
            Apertar(KeyCode.Mouse0);
            // Planting goes as far as the lacking resource allows, then reports which one ran out.
            // With placement cost off, all seven go in, no message appears, and the seeds stay at
            // 20.
            Assert.Equal(plantas, Cena.Plantadas());
            Assert.Equal(mensagem, MessageHud.instance.m_lastMessage);
            if (caso == "gratis")
                Assert.Equal(20, Jogador.CountItems("CarrotSeeds"));
        }
    }
}
