/*
 * Drives the example in a fixed order. Carregar runs the plug-in's Awake, which binds its settings
 * and applies its Harmony patches, before Montar wakes the patched game objects. Each section then
 * moves the network clock, or presses keys through ZInput, and runs Engine.Frame. The stub's
 * ZInput reports a key as down only on the frame of its press, so keys are pressed before the
 * frame and released after it. Each section prints the state that frame left.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

// The host example: loads the plug-in, builds the scene, runs frames and prints what the mod does.
internal static class Program
{
    private static void Main()
    {
        // A fresh settings folder each run, so the grid starts at its default size; removed at the end.
        string pasta = Path.Combine(Path.GetTempPath(), "weltalix-" + Guid.NewGuid().ToString("N"));
        Cena.Carregar(pasta);
        Cena cena = Cena.Montar();
        Player jogador = cena.Jogador;

        Console.WriteLine("== Growth");
        // The plant's age starts at the clock's 0 here. Against the stub's grow time of 3000 s, a
        // clock of 1500 is halfway and 4500 is past it.
        var muda = Cena.Por(cena.Muda.gameObject, new Vector3(-20f, 32f, 0f)).GetComponent<Plant>();
        cena.Rede.m_time = 1500d;
        Console.WriteLine(muda.GetHoverText());
        cena.Rede.m_time = 4500d;
        Console.WriteLine(muda.GetHoverText());

        Console.WriteLine("== Grid size (Ctrl held: Up and Right, twice)");
        ZInput.Press(KeyCode.LeftControl);
        Engine.Frame();
        for (int i = 0; i < 2; i++)
        {
            ZInput.Press(KeyCode.UpArrow);
            ZInput.Press(KeyCode.RightArrow);
            Engine.Frame();
            ZInput.Release(KeyCode.UpArrow);
            ZInput.Release(KeyCode.RightArrow);
        }
        ZInput.Release(KeyCode.LeftControl);

        Console.WriteLine("== Ghost update");
        Engine.Frame();
        var copias = Cena.Copias();
        LineRenderer contorno = Resources.FindObjectsOfTypeAll<LineRenderer>().First();
        // The +1 counts the player's own ghost, which Copias leaves out. It stands at (0, 32, -2),
        // inside the cultivated patch, so the stub rates it a good slot.
        Console.WriteLine("good slots: {0} of {1}, outline {2} with {3} points",
            copias.Count(p => !p.m_invalidPlacementHighlight) + 1, copias.Count + 1,
            contorno.startColor, contorno.positionCount);

        Console.WriteLine("== Placement");
        int antes = Cena.Plantadas();
        ZInput.Press(KeyCode.Mouse0);
        Engine.Frame();
        ZInput.Release(KeyCode.Mouse0);
        Console.WriteLine("plants placed: {0}, seeds left: {1}, stamina left: {2}",
            Cena.Plantadas() - antes, jogador.CountItems("CarrotSeeds"), jogador.m_stamina);

        Console.WriteLine("== Area harvest (Shift held)");
        // The crops form a 4 x 4 block, 1.5 m apart, starting at (20, 32, 0). The farthest, i = 15
        // at (24.5, 32, 4.5), is about 6.4 m from the first, which is inside the default radius of
        // 10.
        var cultivos = Enumerable.Range(0, 16).Select(i => Cena.Por(cena.Cultivo,
            new Vector3(20f + i % 4 * 1.5f, 32f, i / 4 * 1.5f)).GetComponent<Pickable>()).ToList();
        Console.WriteLine(cultivos[0].GetHoverText());
        ZInput.Press(KeyCode.LeftShift);
        cultivos[0].Interact(jogador, false, false);
        Console.WriteLine("picked by hand: 1, by the sweep on this frame: {0}", jogador.CountItems("Carrot") - 1);
        Engine.Frame();
        Console.WriteLine("picked in all after the next frame: {0} of {1}", jogador.CountItems("Carrot"), cultivos.Count);
        ZInput.Release(KeyCode.LeftShift);

        Cena.Desmontar();
        Directory.Delete(pasta, true);
    }
}
