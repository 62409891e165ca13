/*
 * Lays out a grid of extra sapling slots around the game's own placement ghost and plants them
 * after a successful placement. The Harmony postfix on the ghost update builds the grid every
 * frame: it takes the horizontal camera axes, optionally snaps the ghost onto a neighbouring
 * plant's grid, spawns one stripped copy of the ghost per extra slot, checks each slot, and draws
 * the outline through Marcas. The postfix on the game's placement copies that frame's slots into a
 * queue. The next placement-update postfix plants the valid ones, charging each one's cost. The
 * shared static lists are rebuilt each frame, and the queue carries them across that gap.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Weltalix
{
    // Plantio em grade: com uma muda selecionada, depois do Update do fantasma do jogo,
    // a gente lê a direção da câmera, encaixa o fantasma nas mudas vizinhas, monta
    // N x M vagas com cópias do fantasma e, depois do clique, planta as vagas válidas.

    internal static class Grade
    {
        // as cópias do fantasma e as vagas da rodada atual
        static readonly List<GameObject> copias = new List<GameObject>();
        /// <summary>
        /// One entry per extra slot in row-major order, skipping row 0 column 0 (the game's own
        /// ghost), rebuilt every ghost update.
        /// </summary>
        static readonly List<Vaga> vagas = new List<Vaga>();
        /// <summary>
        /// Root objects created or reused by the grid: every copy plus the game ghost. Overlap
        /// checks skip any collider whose root is in here.
        /// </summary>
        static readonly HashSet<GameObject> nossos = new HashSet<GameObject>();
        /// <summary>
        /// The game ghost the current copies were made from; when the game hands over a different
        /// ghost object, the copies are thrown away and rebuilt.
        /// </summary>
        static GameObject fantasmaBase;
        /// <summary>
        /// Shared result buffer for the slot checks; an overlap that finds more than 256 colliders
        /// is truncated to the first 256.
        /// </summary>
        static readonly Collider[] buffer = new Collider[256];

        /// <summary>
        /// -1 means the layer mask has not been built yet.
        /// </summary>
        static int mascara = -1;

        // camadas onde se procura o que ocupa uma vaga
        static int Mascara()
        {
            // The mask is built on the first call and reused afterwards.
            if (mascara < 0)
                mascara = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
            return mascara;
        }

        /// <summary>
        /// A slot's world position (y already set to ground height when checked), the ghost's
        /// rotation, and whether it passed VagaBoa.
        /// </summary>
        private struct Vaga
        {
            public Vector3 pos;
            public Quaternion rot;
            public bool ok;
        }

        // --- plantio em fila -------------------------------------------------------------
        // O clique planta a muda do jogo; a gente marca o clique e planta as outras vagas
        // no UpdatePlacement seguinte.
        static bool pendente;
        /// <summary>
        /// The piece that was placed on the click, kept so the queue is planted with that same
        /// piece next frame.
        /// </summary>
        static Piece pecaPendente;
        static readonly List<Vaga> filaPendente = new List<Vaga>();

        // --- encaixe nos vizinhos ---------------------------------------------------------
        // As mudas vizinhas de mesmo raio de crescimento: a muda (Plant) ou a colheita
        // (Pickable) que veio de uma muda conhecida.
        static readonly Collider[] vizinhosBuf = new Collider[128];
        /// <summary>
        /// Horizontal positions of matching neighbour plants found near the ghost, with
        /// near-duplicates (closer than 0.1) merged.
        /// </summary>
        static readonly List<Vector3> vizinhos = new List<Vector3>();

        internal static bool EhPlanta(Piece p)
        {
            return p != null && p.GetComponent<Plant>() != null;
        }

        /// <summary>
        /// True only for the local player in place mode, with an existing ghost and a selected
        /// piece that carries a Plant; the piece and plant come back through the out parameters.
        /// </summary>
        static bool EmPlantio(Player p, out Piece peca, out Plant planta)
        {
            peca = null;
            planta = null;
            if (p == null || p != Player.m_localPlayer || !p.InPlaceMode() || p.m_placementGhost == null) return false;
            peca = p.GetSelectedPiece();
            if (!EhPlanta(peca)) return false;
            planta = peca.GetComponent<Plant>();
            return true;
        }

        /// <summary>
        /// Moves the ghost onto the nearest free grid point of an existing matching plant, so new
        /// rows line up with old ones. It searches within 1.6 steps, collects neighbours, tests the
        /// eight points one step around each along the current axes, and keeps the closest one to
        /// the ghost. It then re-checks that point and may override the game's placement status.
        /// </summary>
        static void Encaixar(Player p, GameObject fantasma, Piece peca, Plant planta, Vector3 frente, Vector3 direita, float passo)
        {
            Vector3 origem = fantasma.transform.position;
            vizinhos.Clear();
            // With a step of 1.0 this searches 1.6 around the ghost, enough to reach plants one
            // diagonal step away (about 1.41).
            int n = Physics.OverlapSphereNonAlloc(origem, passo * 1.6f, vizinhosBuf, Mascara());
            for (int i = 0; i < n; i++)
            {
                Collider c = vizinhosBuf[i];
                // The ghost and its copies must not count as neighbours.
                if (c == null || nossos.Contains(c.transform.root.gameObject)) continue;

                Vector3 pos;
                float raio;
                var muda = c.GetComponentInParent<Plant>();
                if (muda != null)
                {
                    pos = muda.transform.position;
                    raio = muda.m_growRadius;
                }
                else
                {
                    var baga = c.GetComponentInParent<Pickable>();
                    Piece pm;
                    // A harvestable counts only if its prefab name maps in Catalogo to a sapling;
                    // that sapling's grow radius is then used for the comparison.
                    if (baga == null || !Catalogo.MudaPorColheita.TryGetValue(Utils.GetPrefabName(baga.gameObject), out pm)) continue;
                    Plant pmm = pm.GetComponent<Plant>();
                    if (pmm == null) continue;
                    pos = baga.transform.position;
                    raio = pmm.m_growRadius;
                }
                // Only plants with the same grow radius (within 0.01) share the grid spacing, so
                // others are ignored.
                if (Mathf.Abs(raio - planta.m_growRadius) > 0.01f) continue;

                bool j = false;
                // Squared distance under 0.01 means the two positions are closer than 0.1, treated
                // as the same plant.
                foreach (Vector3 v in vizinhos) if ((v - pos).sqrMagnitude < 0.01f) { j = true; break; }
                if (!j) vizinhos.Add(pos);
            }
            if (vizinhos.Count == 0) return;

            // o ponto da grade de um vizinho mais perto do fantasma, dentro de 3/4 do passo
            Vector3 melhor = default;
            // A grid point must lie closer than three quarters of a step to the ghost; with step
            // 1.0 that is under 0.75, so the ghost only snaps when already near a point.
            float melhorPla = passo * 0.75f;
            bool achou = false;
            foreach (Vector3 v in vizinhos)
                for (int dlin = -1; dlin <= 1; dlin++)
                for (int dcol = -1; dcol <= 1; dcol++)
                {
                    // Offset (0,0) is the neighbour's own spot and is never a target.
                    if (dlin == 0 && dcol == 0) continue;
                    Vector3 alvo = v + frente * (dlin * passo) + direita * (dcol * passo);
                    float pla = Plano(alvo - origem);
                    if (pla >= melhorPla) continue;
                    // ponto já ocupado por outro vizinho
                    bool ja = false;
                    // Any neighbour within half a step of the candidate already occupies it, so
                    // the point is skipped.
                    foreach (Vector3 w in vizinhos)
                        if (Plano(alvo - w) < passo * 0.5f) { ja = true; break; }
                    if (ja) continue;
                    melhor = alvo;
                    melhorPla = pla;
                    achou = true;
                }
            if (!achou) return;

            // VagaBoa also drops the chosen point onto the ground height, so the ghost is moved to
            // the grounded position.
            bool boa = VagaBoa(ref melhor, peca, planta);
            fantasma.transform.position = melhor;
            // Only the statuses about spacing or cultivation are replaced by the snapped result.
            // Any other game warning is left as it is, and the ghost's validity tint is left
            // untouched too.
            switch (p.m_placementStatus)
            {
                case Player.PlacementStatus.Valid:
                case Player.PlacementStatus.MoreSpace:
                case Player.PlacementStatus.NeedCultivated:
                    break;
                default: return; // os outros avisos do jogo ficam como estão
            }
            p.m_placementStatus = boa ? Player.PlacementStatus.Valid : Player.PlacementStatus.MoreSpace;
            p.SetPlacementGhostValid(boa);
        }

        /// <summary>
        /// Horizontal distance: the vertical component is dropped before taking the length.
        /// </summary>
        static float Plano(Vector3 v)
        {
            v.y = 0f;
            return v.magnitude;
        }

        // --- quantas mudas para cada lado ------------------------------------------------
        // Com o modificador preso (qualquer dos dois lados) e uma muda selecionada, as
        // teclas aumentam e diminuem linhas e colunas.

        static bool Ativa(Player p, out Piece peca, out Plant planta)
        {
            peca = null;
            planta = null;
            if (p == null || p != Player.m_localPlayer || !p.InPlaceMode()) return false;
            peca = p.GetSelectedPiece();
            if (!EhPlanta(peca)) return false;
            planta = peca.GetComponent<Plant>();
            // Same test as EmPlantio, plus the grid must have more than one slot; used to decide
            // whether a click should queue extra plantings.
            return p.m_placementGhost != null && LinhasUso * ColunasUso > 1;
        }

        /// <summary>
        /// Rows and columns come from the config, clamped to at least 1 and at most the synced
        /// per-side maximum.
        /// </summary>
        internal static int LinhasUso => Mathf.Clamp(Plugin.Linhas.Value, 1, Sincronia.Valor(Plugin.MaximoPorLado));
        internal static int ColunasUso => Mathf.Clamp(Plugin.Colunas.Value, 1, Sincronia.Valor(Plugin.MaximoPorLado));

        /// <summary>
        /// Held state of the configured modifier key and of its other-side twin, tracked from
        /// key-down and key-up events.
        /// </summary>
        static bool presoA, presoB;

        /// <summary>
        /// Returns the key on the other side of the keyboard for Shift, Control and Alt, so either
        /// side works as the modifier; any other key maps to itself.
        /// </summary>
        static KeyCode Par(KeyCode k)
        {
            switch (k)
            {
                case KeyCode.LeftShift: return KeyCode.RightShift;
                case KeyCode.RightShift: return KeyCode.LeftShift;
                case KeyCode.LeftControl: return KeyCode.RightControl;
                case KeyCode.RightControl: return KeyCode.LeftControl;
                case KeyCode.LeftAlt: return KeyCode.RightAlt;
                case KeyCode.RightAlt: return KeyCode.LeftAlt;
                default: return k;
            }
        }

        /// <summary>
        /// Modifier state is updated before the early returns, so releases are seen even while no
        /// sapling is selected. With a sapling selected and either modifier held, each key press
        /// changes rows or columns by one, and the result is clamped to 1..max.
        /// </summary>
        internal static void LerTeclas(Player p)
        {
            KeyCode a = Plugin.Modificador.Value, b = Par(a);
            if (ZInput.GetKeyDown(a, false)) presoA = true;
            if (ZInput.GetKeyUp(a, false)) presoA = false;
            if (ZInput.GetKeyDown(b, false)) presoB = true;
            if (ZInput.GetKeyUp(b, false)) presoB = false;

            if (!EhPlanta(p.GetSelectedPiece())) return;
            if (!presoA && !presoB) return;

            int max = Sincronia.Valor(Plugin.MaximoPorLado);
            int lin = LinhasUso, col = ColunasUso;
            if (ZInput.GetKeyDown(Plugin.MaisLinhas.Value, false)) lin++;
            if (ZInput.GetKeyDown(Plugin.MenosLinhas.Value, false)) lin--;
            if (ZInput.GetKeyDown(Plugin.MaisColunas.Value, false)) col++;
            if (ZInput.GetKeyDown(Plugin.MenosColunas.Value, false)) col--;
            lin = Mathf.Clamp(lin, 1, max);
            col = Mathf.Clamp(col, 1, max);
            // Nothing is written or announced when the clamped values equal the stored ones, for
            // example pressing "more rows" when already at the maximum.
            if (lin == Plugin.Linhas.Value && col == Plugin.Colunas.Value) return;
            Plugin.Linhas.Value = lin;
            Plugin.Colunas.Value = col;
            Plugin.Mensagem(Texto.Grade(lin, col));
        }

        // A separação entre vagas: o dobro do raio de crescimento (um pouco mais se a muda
        // vira árvore), no mínimo o raio de vinhas, mais o espaçamento extra.

        internal static float Passo(Plant planta)
        {
            // The sapling counts as a tree if any grown prefab carries a TreeBase.
            bool arvore = false;
            if (planta.m_grownPrefabs != null)
                foreach (GameObject g in planta.m_grownPrefabs)
                    if (g != null && g.GetComponent<TreeBase>() != null) { arvore = true; break; }
            // With grow radius 0.5 this gives 1.0, or 1.1 for a tree; no vines and no extra
            // spacing leave it at 1.0, and the floor of 0.3 only matters for tiny radii.
            float raio = planta.m_growRadius * (arvore ? 2.2f : 2f);
            return Mathf.Max(raio, planta.m_growRadiusVines + 0.2f, 0.3f) + Sincronia.Valor(Plugin.EspacamentoExtra);
        }

        // Raio do colisor da muda, com uma pequena folga.
        static float Grossura(Piece peca)
        {
            // 0.2 is used when the piece has neither a capsule nor a sphere collider.
            float g = 0.2f;
            var cap = peca.GetComponent<CapsuleCollider>();
            // A capsule's radius is scaled by the larger horizontal scale; a sphere's radius is
            // taken unscaled.
            if (cap != null)
                g = cap.radius * Mathf.Max(peca.transform.localScale.x, peca.transform.localScale.z);
            else
            {
                var esf = peca.GetComponent<SphereCollider>();
                if (esf != null) g = esf.radius;
            }
            return g + 0.05f;
        }

        // frente (da câmera, ou do jogador sem câmera) e direita na horizontal; o ângulo
        // é arredondado a um múltiplo do ângulo da grade, se houver.
        static void Eixos(Player p, out Vector3 frente, out Vector3 direita)
        {
            // If the view looks almost straight down or up, the horizontal part is near zero and
            // plain world forward is used instead.
            Vector3 n = GameCamera.instance != null ? GameCamera.instance.transform.forward : p.transform.forward;
            n.y = 0f;
            if (n.sqrMagnitude < 1e-4f) n = Vector3.forward;
            float rumo = Mathf.Atan2(n.x, n.z) * Mathf.Rad2Deg;
            float aDaGrade = Sincronia.Valor(Plugin.AnguloDaGrade);
            // Heading 37° with a grid angle of 15° becomes round(2.47)·15 = 30°; a grid angle of 0
            // keeps the free heading.
            if (aDaGrade > 0.01f) rumo = Mathf.Round(rumo / aDaGrade) * aDaGrade;
            frente = Quaternion.Euler(0f, rumo, 0f) * Vector3.forward;
            direita = Quaternion.Euler(0f, rumo + 90f, 0f) * Vector3.forward;
        }

        // A vaga é válida se, naquele ponto, o chão aceita a muda e nada ocupa o lugar.
        internal static bool VagaBoa(ref Vector3 pos, Piece peca, Plant planta)
        {
            ZoneSystem zs = ZoneSystem.instance;
            float h;
            // chão conhecido e acima da água
            if (zs == null || !zs.GetGroundHeight(pos, out h)) return false;
            // The caller's position gets the ground height here, even when a later check fails.
            pos.y = h;
            if (h < zs.m_waterLevel) return false;

            if (peca.m_cultivatedGroundOnly)
            {
                Heightmap hm = Heightmap.FindHeightmap(pos);
                if (hm == null || !hm.IsCultivated(pos)) return false;
            }

            if (planta.m_biome != Heightmap.Biome.None)
            {
                if (WorldGenerator.instance != null && (WorldGenerator.instance.GetBiome(pos) & planta.m_biome) == 0)
                    return false;
            }

            // área protegida
            if (!PrivateArea.CheckAccess(pos, 0f, false, false)) return false;

            // The occupancy sphere is lifted 0.1 above the ground.
            Vector3 alto = pos + Vector3.up * 0.1f;
            int n;
            // qualquer coisa que não seja nossa dentro do raio de crescimento
            n = Physics.OverlapSphereNonAlloc(alto, planta.m_growRadius, buffer, Mascara());
            for (int i = 0; i < n; i++)
            {
                Collider c = buffer[i];
                if (c == null) continue;
                var estranhas = c.transform.root.gameObject;
                if (!nossos.Contains(estranhas)) return false;
            }

            // outra muda perto demais e que não seja uma das nossas também cancela
            float raioVaga = Grossura(peca);
            // Searches 3 plus the sapling thickness, then rejects only plants whose own grow
            // radius plus that thickness reaches this slot horizontally.
            n = Physics.OverlapSphereNonAlloc(pos, 3f + raioVaga, buffer, Mascara());
            for (int i = 0; i < n; i++)
            {
                Collider c = buffer[i];
                if (c == null || nossos.Contains(c.transform.root.gameObject)) continue;
                // Plant is looked up on the collider's own object, not its parents.
                var outraMuda = c.GetComponent<Plant>();
                if (outraMuda != null && Plano(outraMuda.transform.position - pos) < outraMuda.m_growRadius + raioVaga) return false;
            }

            if (planta.m_growRadiusVines > 0f)
            {
                // For vine saplings, any vine within the vine radius rejects the slot.
                n = Physics.OverlapSphereNonAlloc(pos, planta.m_growRadiusVines, buffer, Mascara());
                for (int i = 0; i < n; i++)
                    if (buffer[i] != null && buffer[i].GetComponentInParent<Vine>() != null) return false;
            }

            return true;
        }

        /// <summary>
        /// Hidden, persistent parent used only while instantiating copies.
        /// </summary>
        static GameObject berco;

        // A cópia do fantasma: sem a muda em si, sem script de rede, sem notificador de
        // material e com os colisores desligados.
        static GameObject Copiar(GameObject fantasma)
        {
            if (berco == null)
            {
                berco = new GameObject("Weltalix berco");
                berco.SetActive(false);
                Object.DontDestroyOnLoad(berco);
            }

            // The flag is raised only for the Instantiate call and restored in finally, even if
            // instantiation throws.
            bool antes = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            GameObject g;
            try { g = Object.Instantiate(fantasma, berco.transform); }
            finally { ZNetView.m_forceDisableInit = antes; }

            g.name = fantasma.name + " (grade)";
            // Components are removed while the copy still sits under the inactive parent.
            // DestroyImmediate takes them off at once, before the copy is shown.
            foreach (Plant p in g.GetComponentsInChildren<Plant>(true)) Object.DestroyImmediate(p);
            foreach (ZNetView v in g.GetComponentsInChildren<ZNetView>(true)) Object.DestroyImmediate(v);
            foreach (MaterialManNotifier m in g.GetComponentsInChildren<MaterialManNotifier>(true)) Object.DestroyImmediate(m);
            foreach (Collider c in g.GetComponentsInChildren<Collider>(true)) c.enabled = false;

            // Detached to the scene root with its local transform kept, so its own root is itself
            // and matches the entry added to nossos.
            g.transform.SetParent(null, false);
            nossos.Add(g);
            return g;
        }

        // Zera as cópias, o contorno e o berço.
        internal static void Descarregar()
        {
            // Full teardown: the copies, the outline object and the hidden parent. Limpar alone
            // keeps the last two.
            Limpar();
            Marcas.Destruir();
            if (berco != null) Object.Destroy(berco);
            berco = null;
        }

        /// <summary>
        /// Destroys every copy and empties the slots and the set of our objects. Clearing
        /// fantasmaBase makes the next grid update start from scratch.
        /// </summary>
        internal static void Limpar()
        {
            foreach (GameObject c in copias) if (c != null) Object.Destroy(c);
            copias.Clear();
            vagas.Clear();
            nossos.Clear();
            fantasmaBase = null;
        }

        // --- fantasmas ------------------------------------------------------------------

        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static class AtualizarFantasmas
        {
            /// <summary>
            /// Runs after the game positions its ghost, so the grid starts from the final ghost
            /// position and rotation of this frame.
            /// </summary>
            static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;

                if (!EmPlantio(__instance, out Piece peca, out Plant planta))
                {
                    if (copias.Count > 0) Limpar();
                    Marcas.Ocultar();
                    return;
                }
                GameObject fantasma = __instance.m_placementGhost;

                Vector3 frente, direita;
                Eixos(__instance, out frente, out direita);

                // The step is the same for snapping, slot spacing and the outline.
                float passo = Passo(planta);

                if (Plugin.Encaixe.Value && fantasma.activeSelf)
                    Encaixar(__instance, fantasma, peca, planta, frente, direita, passo);
                // Read after Encaixar, so it reflects any status the snap wrote.
                bool validaJogo = __instance.m_placementStatus == Player.PlacementStatus.Valid;
                if (!fantasma.activeSelf) Marcas.Ocultar();

                // uma vaga só: sem cópias, só o contorno do fantasma do jogo
                if (Grade.LinhasUso * Grade.ColunasUso <= 1)
                {
                    if (copias.Count > 0) Limpar();
                    if (fantasma.activeSelf)
                        Marcas.Contorno(fantasma.transform.position, frente, direita, passo, 1, 1, validaJogo ? Plugin.CorValida.Value : Plugin.CorInvalida.Value);
                    return;
                }

                // o jogo recriou o fantasma: as cópias antigas não servem mais
                if (fantasmaBase != fantasma)
                {
                    Limpar();
                    fantasmaBase = fantasma;
                    // The game ghost is added to our set so slot checks do not treat it as an
                    // obstacle.
                    nossos.Add(fantasma);
                }

                // Slot (0,0) is the game ghost, so a 3×2 grid needs 5 copies; surplus copies from
                // a smaller new size are removed from the end.
                int precisa = Grade.LinhasUso * Grade.ColunasUso - 1;
                while (copias.Count < precisa) copias.Add(Copiar(fantasma));
                while (copias.Count > precisa)
                {
                    GameObject x = copias[copias.Count - 1];
                    copias.RemoveAt(copias.Count - 1);
                    nossos.Remove(x);
                    if (x != null) Object.Destroy(x);
                }

                bool ativo = fantasma.activeSelf;
                bool chao = validaJogo;
                Vector3 origem = fantasma.transform.position;
                Quaternion rot = fantasma.transform.rotation;

                vagas.Clear();
                int ci = 0, boas = 0;
                for (int lin = 0; lin < Grade.LinhasUso; lin++)
                    for (int col = 0; col < Grade.ColunasUso; col++)
                    {
                        if (lin == 0 && col == 0) continue; // é o fantasma de sempre

                        // With step 1.0, row 2 column 1 sits 2 forward and 1 right of the ghost;
                        // the y is replaced by ground height in VagaBoa.
                        Vector3 pos = origem + frente * (lin * passo) + direita * (col * passo);
                        // If the game rejects its own ghost, or the ghost is hidden, every extra
                        // slot is invalid without being checked.
                        bool ok = ativo && chao && VagaBoa(ref pos, peca, planta);

                        GameObject g = copias[ci++];
                        g.transform.SetPositionAndRotation(pos, rot);
                        // Invalid copies are hidden when the config asks for it; otherwise they
                        // stay visible with the invalid highlight.
                        bool apareceginha = ativo && (ok || !Plugin.EsconderInvalidas.Value);
                        if (g.activeSelf != apareceginha) g.SetActive(apareceginha);

                        Piece pc = g.GetComponent<Piece>();
                        if (pc != null && apareceginha) pc.SetInvalidPlacementHeightlight(!ok);

                        vagas.Add(new Vaga { pos = pos, rot = rot, ok = ok });
                        if (ok) boas++;
                    }

                if (!ativo) { Marcas.Ocultar(); return; }

                // Example: game ghost valid and 4 of 5 copies good gives the partial colour; all 5
                // good gives the valid colour.
                Color cor = !chao ? Plugin.CorInvalida.Value
                    : boas == vagas.Count ? Plugin.CorValida.Value
                    : Plugin.CorParcial.Value;
                Marcas.Contorno(origem, frente, direita, passo, Grade.LinhasUso, Grade.ColunasUso, cor);
            }
        }

        // --- plantio -------------------------------------------------------------------

        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        private static class GuardarPlantio
        {
            /// <summary>
            /// Only a successful placement by the local player, with the same piece that built this
            /// frame's grid, queues the extra slots.
            /// </summary>
            static void Postfix(Player __instance, Piece piece, bool __result)
            {
                if (!__result || __instance != Player.m_localPlayer || vagas.Count == 0) return;
                if (!Ativa(__instance, out Piece peca, out Plant planta) || peca != piece) return;

                pendente = true;
                pecaPendente = piece;
                filaPendente.Clear();
                // Copied because vagas is rebuilt on every ghost update before the queue is used.
                filaPendente.AddRange(vagas);
            }
        }

        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        private static class PlantarExtras
        {
            static void Postfix(Player __instance)
            {
                if (!pendente || __instance != Player.m_localPlayer) return;
                // Cleared first, so a queue is planted at most once.
                pendente = false;
                Piece peca = pecaPendente;
                pecaPendente = null;
                if (peca == null) return;

                var planta = peca.GetComponent<Plant>();
                ItemDrop.ItemData item = __instance.GetRightItem();
                // With no placement cost, resources, stamina and durability are neither checked
                // nor charged.
                bool semCusto = __instance.m_noPlacementCost;

                int plantadas = 0, pulou = 0;
                string motivo = null;
                foreach (Vaga v in filaPendente)
                {
                    if (!v.ok) continue;
                    // Counts every valid slot in the queue, including ones skipped after a
                    // shortfall or failing the re-check.
                    pulou++;
                    // After the first shortfall the remaining slots are only counted, not planted.
                    if (motivo != null) continue;
                    if (!semCusto && !__instance.HaveRequirements(peca, Player.RequirementMode.CanBuild)) { motivo = Texto.Sementes; continue; }

                    float est = __instance.GetBuildStamina();
                    if (!semCusto && !__instance.HaveStamina(est)) { motivo = Texto.Estamina; continue; }
                    if (!semCusto && item != null && item.m_shared.m_useDurability && item.m_durability <= 0f) { motivo = Texto.Durabilidade; continue; }

                    // confere a vaga de novo: as mudas já plantadas nesta fila podem ocupá-la
                    Vector3 ali = v.pos;
                    if (planta != null && !VagaBoa(ref ali, peca, planta)) continue;

                    // Placed at the re-grounded position with the ghost's rotation.
                    __instance.PlacePiece(peca, ali, v.rot, false, false);
                    plantadas++;

                    // o custo de cada muda: recursos, estamina, durabilidade e habilidade
                    if (!semCusto)
                    {
                        // Each extra plant is charged one set of the piece's resources, the build
                        // stamina, the durability loss scaled by the game rate, and one skill
                        // raise.
                        __instance.ConsumeResources(peca.m_resources, 0, -1, 1);
                        __instance.UseStamina(est);
                        if (item != null && item.m_shared.m_useDurability)
                            item.m_durability -= __instance.GetPlaceDurability(item) * Game.m_durabilityRate;
                        PieceTable m = __instance.m_buildPieces;
                        if (m != null && m.m_skill != Skills.SkillType.None)
                            __instance.RaiseSkill(m.m_skill, 1f);
                    }
                }

                filaPendente.Clear();

                // The +1 adds the game's own planting to both counts; the message appears only
                // when something ran out.
                if (motivo != null) Plugin.Mensagem(Texto.Plantadas(plantadas + 1, pulou + 1, motivo));
            }
        }

        // --- saída da sessão -----------------------------------------------------------

        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static class AoSair
        {
            static void Postfix(Player __instance)
            {
                // Also clears when no local player remains.
                if (__instance == Player.m_localPlayer || Player.m_localPlayer == null) Limpar();
            }
        }
    }
}
