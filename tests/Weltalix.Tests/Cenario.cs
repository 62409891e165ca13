using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The patches and the stand-ins keep static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Weltalix.Tests
{
    /// <summary>Each test starts with the plug-in loaded by the loader and the example's scene built.</summary>
    public abstract class Cenario : IDisposable
    {
        protected readonly string pasta = Path.Combine(Path.GetTempPath(), "weltalix-testes-" + Guid.NewGuid().ToString("N"));
        protected readonly Cena cena;
        protected Player Jogador => cena.Jogador;

        protected Cenario()
        {
            Cena.Carregar(pasta);
            cena = Cena.Montar();
        }

        public void Dispose()
        {
            foreach (KeyCode k in Enum.GetValues<KeyCode>())
                ZInput.Release(k);
            Engine.Frame();
            Cena.Desmontar();
            Directory.Delete(pasta, true);
        }

        /// <summary>Presses the keys for one frame.</summary>
        protected static void Apertar(params KeyCode[] teclas)
        {
            foreach (KeyCode k in teclas) ZInput.Press(k);
            Engine.Frame();
            foreach (KeyCode k in teclas) ZInput.Release(k);
        }

        protected static Color Contorno() => Resources.FindObjectsOfTypeAll<LineRenderer>().Single().startColor;

        protected static void Perto(Vector3 esperado, Vector3 visto) =>
            Assert.True(Vector3.Distance(esperado, visto) < 0.01f, esperado + " != " + visto);

        protected string Arquivo() => File.ReadAllText(Path.Combine(pasta, "weltalix.cfg"));
    }
}
