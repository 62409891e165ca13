/*
 * Checks the growth line the plugin adds to a plant's hover text. While growing it shows a
 * percentage and the time left, and once the grow time has passed it shows a fixed notice. No line
 * appears when the option is off, when the ground's biome is set to Plains, or when the plant is
 * the placement ghost. Time is driven by writing the network clock m_time directly.
 */
using UnityEngine;
using Xunit;

namespace Weltalix.Tests
{
    public class CrescimentoTestes : Cenario
    {
        /// <summary>
        /// Each call places the scene's sapling prefab at (-20, 32, 0) and returns that instance's
        /// Plant component.
        /// </summary>
        private Plant Muda() => Cena.Por(cena.Muda.gameObject, new Vector3(-20f, 32f, 0f)).GetComponent<Plant>();

        [Fact]
        public void MostraPorcentagemETempoEDepoisPronta()
        {
            Plant muda = Muda();
            cena.Rede.m_time = 1500d;
            Assert.Equal("Carrot sapling (Healthy)\n<color=#9CE37A>Growing: 50% (25 min left)</color>", muda.GetHoverText());
            // Once the grow time has passed, the percentage and countdown give way to the fixed
            // notice.
            cena.Rede.m_time = 4500d;
            Assert.Equal("Carrot sapling (Healthy)\n<color=#9CE37A>Fully grown</color>", muda.GetHoverText());
        }

        [Theory]
        [InlineData("desligado")]
        [InlineData("bioma")]
        [InlineData("fantasma")]
        public void SemLinhaQuandoNaoCabe(string caso)
        {
            Plant muda = Muda();
            if (caso == "desligado") Plugin.MostrarCrescimento.Value = false;
            if (caso == "bioma") cena.Chao.m_biome = Heightmap.Biome.Plains;
            if (caso == "fantasma")
            {
                Engine.Frame();
                // The ghost needs a frame to exist; its Plant must never get the growth line.
                muda = Jogador.m_placementGhost.GetComponent<Plant>();
            }
            cena.Rede.m_time = 1500d;
            Assert.DoesNotContain("\n", muda.GetHoverText());
        }

        [Theory]
        [InlineData(275d, "1 h 2 min")]
        [InlineData(3939d, "2 min")]
        [InlineData(3970d, "30 s")]
        public void TempoQueFalta(double agora, string falta)
        {
            Plant muda = Muda();
            muda.m_growTime = 4000f;
            cena.Rede.m_time = agora;
            Assert.EndsWith("(" + falta + " left)</color>", muda.GetHoverText());
        }
    }
}
