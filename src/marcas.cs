/*
 * Draws the coloured outline around the slot grid as a looped line that follows the ground.
 * Contorno computes the four corners from the first slot, the axes and the step. It samples each
 * side every 0.25 and lifts each point above the ground height. It feeds the points to one lazily
 * created line object that Ocultar hides and Destruir removes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Weltalix
{
    // A linha colorida em volta do quadro de vagas, seguindo a altura do chão.

    internal static class Marcas
    {
        const float Passo = 0.25f;
        static LineRenderer linha;
        static Material material;
        /// <summary>
        /// Set after the first search, so the material is searched for only once; if none was found
        /// the outline stays hidden from then on.
        /// </summary>
        static bool procurou;
        static readonly List<Vector3> pontos = new List<Vector3>();

        static Material Material()
        {
            // Scans every loaded material for one named "Default-Line"; a failure is logged and
            // leaves the material null.
            if (material != null || procurou) return material;
            procurou = true;
            try
            {
                foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
                {
                    if (m != null && m.name == "Default-Line")
                    {
                        material = m;
                        break;
                    }
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("contorno sem material: " + e.Message);
            }
            return material;
        }

        static LineRenderer Linha()
        {
            if (linha != null) return linha;
            GameObject g = new GameObject("Weltalix contorno");
            Object.DontDestroyOnLoad(g);
            linha = g.AddComponent<LineRenderer>();
            linha.useWorldSpace = true;
            // Looped, so the last point joins back to the first and the corners close.
            linha.loop = true;
            linha.widthMultiplier = 0.09f;
            linha.numCornerVertices = 3;
            linha.shadowCastingMode = ShadowCastingMode.Off;
            linha.receiveShadows = false;
            linha.sharedMaterial = Material();
            return linha;
        }

        internal static void Contorno(Vector3 origem, Vector3 frente, Vector3 direita, float passo, int linhas, int colunas, Color cor)
        {
            if (!Plugin.Contorno.Value || Material() == null)
            {
                Ocultar();
                return;
            }

            // Corners lie half a step outside the slot centres; with step 1 and 2 rows by 3
            // columns, the outline runs from −0.5 to 1.5 forward and from −0.5 to 2.5 right of the
            // ghost.
            float g = passo * 0.5f;
            Vector3 a = origem - frente * g - direita * g;
            Vector3 b = origem + frente * ((linhas - 1) * passo + g) - direita * g;
            Vector3 c = origem + frente * ((linhas - 1) * passo + g) + direita * ((colunas - 1) * passo + g);
            Vector3 d = origem - frente * g + direita * ((colunas - 1) * passo + g);

            pontos.Clear();
            Lado(a, b);
            Lado(b, c);
            Lado(c, d);
            Lado(d, a);

            LineRenderer l = Linha();
            l.startColor = cor;
            l.endColor = cor;
            l.positionCount = pontos.Count;
            l.SetPositions(pontos.ToArray());
            if (!l.gameObject.activeSelf) l.gameObject.SetActive(true);
        }

        static void Lado(Vector3 de, Vector3 ate)
        {
            ZoneSystem zs = ZoneSystem.instance;
            // A side of length 3 gives 12 points; the end point is left out because the next side
            // begins there.
            int passos = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(de, ate) / Passo));
            for (int i = 0; i < passos; i++)
            {
                Vector3 p = Vector3.Lerp(de, ate, i / (float)passos);
                float h;
                if (zs != null && zs.GetGroundHeight(p, out h)) p.y = h;
                // Points sit 0.12 above the ground, or above the straight line where no ground
                // height is known.
                p.y += 0.12f;
                pontos.Add(p);
            }
        }

        internal static void Ocultar()
        {
            // Hides the line without destroying it, so the next Contorno can reuse it.
            if (linha != null && linha.gameObject.activeSelf) linha.gameObject.SetActive(false);
        }

        internal static void Destruir()
        {
            if (linha != null) Object.Destroy(linha.gameObject);
            linha = null;
        }
    }
}
