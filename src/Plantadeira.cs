/*
 * Extends the game's planting ghost into a grid of rows and columns of the selected plant. After
 * each ghost update, the UpdatePlacementGhost postfix takes grid axes from the camera. It can snap
 * the ghost onto the spacing of nearby plants of the same size, places stripped-down clones of the
 * ghost on the other slots, checks each slot and draws a ground-following outline through Marcas.
 * When the game accepts a placement of that plant, the slots from the latest update are queued.
 * The UpdatePlacement postfix then plants the good ones, charging seeds, stamina, tool durability
 * and skill for each. Static state links these steps: copias and vagas share one order, nossos
 * lists the ghost and clones so overlap checks ignore them, and Limpar resets it all.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Weltalix
{
    // Enquanto plantar arvôre, arbusto ou árvore frutífera, escolher quantas pegar e em quantas
    // linhas, com a tecla do modificador.
    //
    // Eixos - a câmera pode estar virada, e a grade tem que deitar sempre do mesmo jeito:
    //   e1 = para onde a câmera olha, girado para o múltiplo mais perto do AnguloDaGrade.
    //   e2 = perpendicular, o outro lado da grade.
    // O jogo não impede plantar em cima de outra planta: a gente confere, e a vaga que já tem
    // planta fica vermelha.
    internal static class Grade
    {
        /// <summary>
        /// The game ghost the clones were made for. When the ghost update sees a different ghost
        /// object here, it does a full reset before making new clones.
        /// </summary>
        private static GameObject fantasmaBase;
        /// <summary>
        /// Inactive holder the clones are instantiated under, so they start inactive while their
        /// components are stripped. It is made once and kept across scene loads.
        /// </summary>
        private static GameObject berco;
        /// <summary>
        /// Set by the TryPlacePiece postfix and consumed once by the UpdatePlacement postfix, which
        /// plants the queued slots.
        /// </summary>
        private static bool pendente;
        private static Piece pecaPendente;
        /// <summary>
        /// Held state of the modifier key and of its other-side pair from Par, kept from key-down
        /// and key-up events.
        /// </summary>
        private static bool modPreso;
        private static bool parPreso;
        /// <summary>
        /// Layer mask shared by every overlap query. It is built on the first call and cached in
        /// mascara, where -1 means not built yet.
        /// </summary>
        private static int Mascara()
        {
            // Uma vez, no primeiro uso.
            if (mascara == -1)
                mascara = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
            return mascara;
        }
        /// <summary>
        /// Clones shown on the extra slots. Index k matches vagas index k, since both are filled in
        /// the same row-by-row order that skips the origin.
        /// </summary>
        private static readonly List<GameObject> copias = new List<GameObject>();
        private static readonly List<Vaga> vagas = new List<Vaga>();
        /// <summary>
        /// Root objects the overlap checks ignore: the game's ghost and every clone. Without this
        /// set, each slot would see its own preview as an obstacle.
        /// </summary>
        private static readonly HashSet<GameObject> nossos = new HashSet<GameObject>();
        /// <summary>
        /// Results for VagaBoa. Overlaps beyond 256 colliders are not seen.
        /// </summary>
        private static readonly Collider[] buffer = new Collider[256];
        private static int mascara = -1;
        /// <summary>
        /// Snapshot of vagas taken when the game's placement succeeds, so later ghost updates
        /// cannot change what gets planted.
        /// </summary>
        private static readonly List<Vaga> filaPendente = new List<Vaga>();

        internal static bool EhPlanta(Piece p) =>
            p != null && p.GetComponent<Plant>() != null;
        /// <summary>
        /// True only for the local player in place mode with a ghost and a plant piece selected.
        /// Unlike Ativa, it does not require more than one slot.
        /// </summary>
        private static bool EmPlantio(Player p, out Piece peca, out Plant planta)
        {
            peca = null;
            planta = null;
            if (p == null || p != Player.m_localPlayer || !p.InPlaceMode() || p.m_placementGhost == null)
                return false;
            peca = p.GetSelectedPiece();
            if (!EhPlanta(peca))
                return false;
            planta = peca.GetComponent<Plant>();
            return true;
        }
        /// <summary>
        /// Clears both lists, then fills plantadas with every nearby plant position and mesmoPorte
        /// with those whose grow radius matches the selected plant within 0.01. Our ghost and
        /// clones are ignored.
        /// </summary>
        private static void JuntarVizinhos(Vector3 alvo, Plant planta, float raio)
        {
            mesmoPorte.Clear();
            plantadas.Clear();
            int n = Physics.OverlapSphereNonAlloc(alvo, raio, vizinhosBuf, Mascara());
            for (int i = 0; i < n; i++)
            {
                Collider col = vizinhosBuf[i];
                if (col == null || nossos.Contains(col.transform.root.gameObject))
                    continue;
                Vector3 pos;
                float raioV;
                Plant v = col.GetComponentInParent<Plant>();
                if (v != null)
                {
                    pos = v.transform.position;
                    raioV = v.m_growRadius;
                }
                else
                {
                    // Já colhida, ainda marcada: o ramo volta a contar com a mesma planta.
                    Pickable pk = col.GetComponentInParent<Pickable>();
                    // A harvested pickable counts when its prefab name maps to a sapling in
                    // Catalogo.MudaPorColheita. It takes that sapling's grow radius but keeps its
                    // own position.
                    if (pk == null
                        || !Catalogo.MudaPorColheita.TryGetValue(Utils.GetPrefabName(pk.gameObject), out Piece muda))
                        continue;
                    Plant q = muda.GetComponent<Plant>();
                    if (q == null)
                        continue;
                    pos = pk.transform.position;
                    raioV = q.m_growRadius;
                }
                // One object may have several colliders, so Juntar keeps a single entry per spot.
                Juntar(plantadas, pos);
                if (Mathf.Abs(raioV - planta.m_growRadius) <= 0.01f)
                    Juntar(mesmoPorte, pos);
            }
        }
        private static readonly Collider[] vizinhosBuf = new Collider[256];
        /// <summary>
        /// Nearby plants with the same grow radius, used to find rows and snap points.
        /// </summary>
        private static readonly List<Vector3> mesmoPorte = new List<Vector3>();
        /// <summary>
        /// Every nearby plant of any size, used to tell which grid points are occupied.
        /// </summary>
        private static readonly List<Vector3> plantadas = new List<Vector3>();
        /// <summary>
        /// Adds q unless a point within 0.1 (squared distance under 0.01) is already listed.
        /// </summary>
        private static void Juntar(List<Vector3> lista, Vector3 q)
        {
            foreach (Vector3 p in lista)
                if ((p - q).sqrMagnitude < 0.01f)
                    return;
            lista.Add(q);
        }
        /// <summary>
        /// A grid point counts as taken when any nearby plant is less than half a step away
        /// horizontally. With a step of 2, that is anything within 1.
        /// </summary>
        private static bool Ocupado(Vector3 c, float passo)
        {
            foreach (Vector3 p in plantadas)
                if (Plano(c - p) < passo * 0.5f)
                    return true;
            return false;
        }
        /// <summary>
        /// Finds the row direction of nearby same-size plants. Among all pairs whose horizontal gap
        /// is within 15% of the step (1.7 to 2.3 for a step of 2), the pair with the smallest
        /// summed distance to the target wins. Returns false and leaves the axes alone when no pair
        /// fits.
        /// </summary>
        private static bool DirecaoDaFileira(Vector3 alvo, float passo,
            ref Vector3 frente, ref Vector3 direita)
        {
            float melhor = float.MaxValue;
            Vector3 dir = Vector3.zero;
            for (int i = 0; i < mesmoPorte.Count; i++)
                for (int j = i + 1; j < mesmoPorte.Count; j++)
                {
                    Vector3 d = mesmoPorte[j] - mesmoPorte[i];
                    d.y = 0f;
                    float dist = d.magnitude;
                    if (Mathf.Abs(dist - passo) > passo * 0.15f)
                        continue;
                    float prox = Plano(mesmoPorte[i] - alvo) + Plano(mesmoPorte[j] - alvo);
                    if (prox < melhor) { melhor = prox; dir = d / dist; }
                }
            if (dir == Vector3.zero)
                return false;
            // Of the row direction, its reverse and both perpendiculars, frente becomes the one
            // closest to the camera-based frente. The grid then follows existing rows but still
            // extends roughly where the player looks. direita is frente turned 90 degrees, as in
            // Eixos.
            Vector3 lado = Quaternion.Euler(0f, 90f, 0f) * dir;
            Vector3 melhorF = dir;
            float melhorDot = -2f;
            foreach (Vector3 cand in new[] { dir, -dir, lado, -lado })
            {
                float dot = Vector3.Dot(cand, frente);
                if (dot > melhorDot) { melhorDot = dot; melhorF = cand; }
            }
            frente = melhorF;
            direita = Quaternion.Euler(0f, 90f, 0f) * melhorF;
            return true;
        }
        /// <summary>
        /// Snaps the ghost onto a free grid point next to a same-size plant. Neighbors are gathered
        /// within 2.6 steps and the axes are aligned with their row. Then the eight points one step
        /// around each neighbor are tried, and the closest free one under 0.75 step wins. Example:
        /// with step 2, a free point 1.2 from the ghost is taken, one 1.6 away is not.
        /// </summary>
        private static void Encaixar(Player p, GameObject fantasma, Piece peca, Plant planta,
            ref Vector3 frente, ref Vector3 direita, float passo)
        {
            Vector3 alvo = fantasma.transform.position;

            JuntarVizinhos(alvo, planta, passo * 2.6f);
            if (mesmoPorte.Count == 0)
                return;
            // The return value is not needed here: with no row found, the camera axes stay.
            DirecaoDaFileira(alvo, passo, ref frente, ref direita);

            Vector3 melhor = default;
            float melhorDist = passo * 0.75f;
            bool achou = false;
            foreach (Vector3 alinhada in mesmoPorte)
                for (int i = -1; i <= 1; i++)
                    for (int j = -1; j <= 1; j++)
                    {
                        if (i == 0 && j == 0)
                            continue;
                        Vector3 c = alinhada + frente * (i * passo) + direita * (j * passo);
                        float dist = Plano(c - alvo);
                        if (dist >= melhorDist || Ocupado(c, passo))
                            continue;
                        melhor = c; melhorDist = dist; achou = true;
                    }
            if (!achou)
                return;

            // VagaBoa also drops melhor onto the ground height before the ghost moves there.
            bool ok = VagaBoa(ref melhor, peca, planta);
            fantasma.transform.position = melhor;
            // Only these game statuses are replaced by our own check; any other status the game
            // set is kept.
            switch (p.m_placementStatus)
            {
                case Player.PlacementStatus.Valid:
                case Player.PlacementStatus.MoreSpace:
                case Player.PlacementStatus.NeedCultivated:
                    break;
                default:
                    return;
            }
            p.m_placementStatus = ok ? Player.PlacementStatus.Valid : Player.PlacementStatus.MoreSpace;
            p.SetPlacementGhostValid(ok);
        }
        private static void VirarParaOLadoLivre(Vector3 origem, float passo,
            ref Vector3 frente, ref Vector3 direita)
        {
            // A vaga seguinte já tem planta e o outro lado não: vira a fileira.
            if (plantadas.Count == 0) return;
            // plantadas here is what Encaixar gathered around the ghost before snapping. Flipping
            // happens only along an axis that has more than one slot.
            if (LinhasUso > 1 && Ocupado(origem + frente * passo, passo)
                && !Ocupado(origem - frente * passo, passo))
                frente = -frente;
            if (ColunasUso > 1 && Ocupado(origem + direita * passo, passo)
                && !Ocupado(origem - direita * passo, passo))
                direita = -direita;
        }

        private static float Plano(Vector3 v) { v.y = 0f; return v.magnitude; }
        /// <summary>
        /// Like EmPlantio, but true only when the grid has more than one slot.
        /// </summary>
        private static bool Ativa(Player p, out Piece peca, out Plant planta)
        {
            peca = null;
            planta = null;
            if (p == null || p != Player.m_localPlayer || !p.InPlaceMode())
                return false;
            peca = p.GetSelectedPiece();
            if (!EhPlanta(peca))
                return false;
            planta = peca.GetComponent<Plant>();
            return p.m_placementGhost != null && LinhasUso * ColunasUso > 1;
        }

        // 0 em qualquer lado é um.
        internal static int LinhasUso => Mathf.Clamp(Plugin.Linhas.Value, 1, Sincronia.Valor(Plugin.MaximoPorLado));
        internal static int ColunasUso => Mathf.Clamp(Plugin.Colunas.Value, 1, Sincronia.Valor(Plugin.MaximoPorLado));

        /// <summary>
        /// Maps a left or right Alt, Control or Shift to the other side's key, so either side works
        /// as the modifier. Any other key maps to itself.
        /// </summary>
        private static KeyCode Par(KeyCode k)
        {
            switch (k)
            {
                case KeyCode.LeftAlt: return KeyCode.RightAlt;
                case KeyCode.RightAlt: return KeyCode.LeftAlt;
                case KeyCode.LeftControl: return KeyCode.RightControl;
                case KeyCode.RightControl: return KeyCode.LeftControl;
                case KeyCode.LeftShift: return KeyCode.RightShift;
                case KeyCode.RightShift: return KeyCode.LeftShift;
                default: return k;
            }
        }
        /// <summary>
        /// While the modifier or its pair is held with a plant selected, steps rows and columns by
        /// one and clamps both to 1 through the synced maximum. It stores and announces them only
        /// when they differ from the stored settings. Because it compares with the stored values,
        /// holding the modifier with a stored 0 writes back 1 and announces it even with no step
        /// key pressed.
        /// </summary>
        internal static void LerTeclas(Player p)
        {
            KeyCode mod = Plugin.Modificador.Value;
            KeyCode par = Par(mod);
            // Held state comes from down and up events rather than polling.
            if (ZInput.GetKeyDown(mod, false)) modPreso = true;
            if (ZInput.GetKeyUp(mod, false)) modPreso = false;
            if (ZInput.GetKeyDown(par, false)) parPreso = true;
            if (ZInput.GetKeyUp(par, false)) parPreso = false;
            if (!EhPlanta(p.GetSelectedPiece()) || (!modPreso && !parPreso))
                return;
            int maximo = Sincronia.Valor(Plugin.MaximoPorLado);
            int linhas = LinhasUso, colunas = ColunasUso;
            if (ZInput.GetKeyDown(Plugin.MaisLinhas.Value, false)) linhas++;
            if (ZInput.GetKeyDown(Plugin.MenosLinhas.Value, false)) linhas--;
            if (ZInput.GetKeyDown(Plugin.MaisColunas.Value, false)) colunas++;
            if (ZInput.GetKeyDown(Plugin.MenosColunas.Value, false)) colunas--;
            linhas = Mathf.Clamp(linhas, 1, maximo);
            colunas = Mathf.Clamp(colunas, 1, maximo);
            if (linhas == Plugin.Linhas.Value && colunas == Plugin.Colunas.Value)
                return;
            Plugin.Linhas.Value = linhas;
            Plugin.Colunas.Value = colunas;
            Plugin.Mensagem(Texto.Grade(linhas, colunas));
        }

        /// <summary>
        /// Grid step: twice the grow radius, or 2.2 times when any grown prefab is a tree. It is at
        /// least the vine radius plus 0.2 and at least 0.3, plus the synced extra spacing. Example:
        /// a tree with grow radius 0.5 gives 1.1; a bush with radius 0.5 and vine radius 1.0 gives
        /// 1.2.
        /// </summary>
        internal static float Passo(Plant planta)
        {
            bool arvore = false;
            if (planta.m_grownPrefabs != null)
                foreach (GameObject gp in planta.m_grownPrefabs)
                    if (gp != null && gp.GetComponent<TreeBase>() != null)
                    {
                        arvore = true;
                        break;
                    }
            float envelope = planta.m_growRadius * (arvore ? 2.2f : 2f);
            return Mathf.Max(envelope, planta.m_growRadiusVines + 0.2f, 0.3f)
                + Sincronia.Valor(Plugin.EspacamentoExtra);
        }
        /// <summary>
        /// Horizontal thickness of the sapling: the capsule radius times the larger of its x and z
        /// scale, else the sphere radius, else 0.2. A 0.05 margin is added in every case.
        /// </summary>
        private static float Grossura(Piece peca)
        {
            float r = 0.2f;
            CapsuleCollider cap = peca.GetComponent<CapsuleCollider>();
            if (cap != null)
                r = cap.radius * Mathf.Max(peca.transform.localScale.x, peca.transform.localScale.z);
            else
            {
                SphereCollider sp = peca.GetComponent<SphereCollider>();
                if (sp != null) r = sp.radius;
            }
            return r + 0.05f;
        }
        /// <summary>
        /// Flattens the camera's look direction, or the player's when there is no camera, or world
        /// forward when looking straight up or down. It takes the yaw and rounds it to the nearest
        /// multiple of the synced grid angle when that angle is above 0.01. Example: yaw 37 with a
        /// 45 step becomes 45; with 90 it becomes 0.
        /// </summary>
        private static void Eixos(Player p, out Vector3 frente, out Vector3 direita)
        {
            Vector3 olhar = GameCamera.instance != null
                ? GameCamera.instance.transform.forward : p.transform.forward;
            olhar.y = 0f;
            if (olhar.sqrMagnitude < 0.0001f)
                olhar = Vector3.forward;
            float yaw = Mathf.Atan2(olhar.x, olhar.z) * Mathf.Rad2Deg;
            float passo = Sincronia.Valor(Plugin.AnguloDaGrade);
            if (passo > 0.01f)
                yaw = Mathf.Round(yaw / passo) * passo;
            frente = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            direita = Quaternion.Euler(0f, yaw + 90f, 0f) * Vector3.forward;
        }

        // Onde dá: terra pronta de verdade, e nada na linha nem cercando a muda nova.
        internal static bool VagaBoa(ref Vector3 pos, Piece peca, Plant planta)
        {
            // pos is dropped onto the ground height before the other checks, so it changes even
            // when a later check fails.
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(pos, out float alt))
                return false;
            pos.y = alt;
            if (alt < ZoneSystem.instance.m_waterLevel)
                return false;
            if (peca.m_cultivatedGroundOnly)
            {
                Heightmap hm = Heightmap.FindHeightmap(pos);
                if (hm == null || !hm.IsCultivated(pos))
                    return false;
            }
            if (planta.m_biome != Heightmap.Biome.None && WorldGenerator.instance != null
                && (WorldGenerator.instance.GetBiome(pos) & planta.m_biome) == 0)
                return false;
            if (!PrivateArea.CheckAccess(pos, 0f, false, false))
                return false;

            // Anything but our ghost and clones touching the grow radius just above the ground
            // blocks the slot.
            int n = Physics.OverlapSphereNonAlloc(pos + Vector3.up * 0.1f, planta.m_growRadius, buffer, Mascara());
            for (int i = 0; i < n; i++)
            {
                Collider col = buffer[i];
                if (col == null)
                    continue;
                GameObject raiz = col.transform.root.gameObject;
                if (nossos.Contains(raiz))
                    continue;
                return false;
            }

            float grossura = Grossura(peca);
            // A wider pass, out to 3 plus the thickness, looks for other plants. A slot is refused
            // when it sits inside another plant's grow radius widened by this sapling's thickness.
            // Only a Plant on the collider's own object is found here.
            n = Physics.OverlapSphereNonAlloc(pos, 3f + grossura, buffer, Mascara());
            for (int i = 0; i < n; i++)
            {
                Collider col = buffer[i];
                if (col == null || nossos.Contains(col.transform.root.gameObject))
                    continue;
                Plant outra = col.GetComponent<Plant>();
                if (outra != null && Plano(outra.transform.position - pos) < outra.m_growRadius + grossura)
                    return false;
            }

            // Vine-grown plants also need no vine object within their vine radius.
            if (planta.m_growRadiusVines > 0f)
            {
                n = Physics.OverlapSphereNonAlloc(pos, planta.m_growRadiusVines, buffer, Mascara());
                for (int i = 0; i < n; i++)
                    if (buffer[i] != null && buffer[i].GetComponentInParent<Vine>() != null)
                        return false;
            }
            return true;
        }

        /// <summary>
        /// Clones the ghost under the inactive holder with ZNetView.m_forceDisableInit raised,
        /// restoring the old value in finally even if Instantiate throws. Plant, ZNetView and
        /// MaterialManNotifier components are removed and colliders disabled while the clone is
        /// still inactive. The clone is then moved to the scene root, keeping its local transform,
        /// and registered in nossos.
        /// </summary>
        private static GameObject Copiar(GameObject fantasma)
        {
            if (berco == null)
            {
                berco = new GameObject("Weltalix berco");
                berco.SetActive(false);
                Object.DontDestroyOnLoad(berco);
            }
            bool impedido = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            GameObject copia;
            try { copia = Object.Instantiate(fantasma, berco.transform); }
            finally { ZNetView.m_forceDisableInit = impedido; }
            copia.name = fantasma.name + " (grade)";

            foreach (Plant p in copia.GetComponentsInChildren<Plant>(true))
                Object.DestroyImmediate(p);

            foreach (ZNetView v in copia.GetComponentsInChildren<ZNetView>(true))
                Object.DestroyImmediate(v);

            foreach (MaterialManNotifier n in copia.GetComponentsInChildren<MaterialManNotifier>(true))
                Object.DestroyImmediate(n);

            foreach (Collider c in copia.GetComponentsInChildren<Collider>(true))
                c.enabled = false;

            // Leaving the inactive holder is what lets the clone show, if its own active flag is
            // set.
            copia.transform.SetParent(null, false);
            nossos.Add(copia);
            return copia;
        }
        /// <summary>
        /// Runs Limpar, then destroys the outline and the holder. The holder is made again on the
        /// next Copiar.
        /// </summary>
        internal static void Descarregar()
        {
            Limpar();
            Marcas.Destruir();
            if (berco != null)
                Object.Destroy(berco);
            berco = null;
        }
        /// <summary>
        /// Destroys the clones and forgets the ghost, so the next ghost update registers it again
        /// in nossos.
        /// </summary>
        internal static void Limpar()
        {
            foreach (GameObject c in copias)
                if (c != null)
                    Object.Destroy(c);
            copias.Clear();
            vagas.Clear();
            nossos.Clear();
            fantasmaBase = null;
        }

        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static class AtualizarFantasmas
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer)
                    return;
                if (!EmPlantio(__instance, out Piece peca, out Plant planta))
                {
                    if (copias.Count > 0)
                        Limpar();
                    Marcas.Ocultar();
                    return;
                }
                GameObject fantasma = __instance.m_placementGhost;
                // Axes come from the camera first; Encaixar and VirarParaOLadoLivre may then
                // replace them.
                Eixos(__instance, out Vector3 frente, out Vector3 direita);
                float passo = Passo(planta);
                // Cleared so neighbor data from an earlier frame is not used when snapping is off
                // or the ghost is hidden.
                plantadas.Clear();
                mesmoPorte.Clear();
                if (Plugin.Encaixe.Value && fantasma.activeSelf)
                {
                    Encaixar(__instance, fantasma, peca, planta, ref frente, ref direita, passo);
                    VirarParaOLadoLivre(fantasma.transform.position, passo, ref frente, ref direita);
                }
                // Read after Encaixar, which may have rewritten the status.
                bool valido = __instance.m_placementStatus == Player.PlacementStatus.Valid;
                if (!fantasma.activeSelf)
                    Marcas.Ocultar();
                if (LinhasUso * ColunasUso <= 1)
                {
                    if (copias.Count > 0)
                        Limpar();
                    if (fantasma.activeSelf)
                        Marcas.Contorno(fantasma.transform.position, frente, direita, passo, 1, 1,
                            valido ? Plugin.CorValida.Value : Plugin.CorInvalida.Value);
                    return;
                }
                // A new ghost object means the clones belong to the old one.
                if (fantasmaBase != fantasma)
                {
                    Limpar();
                    fantasmaBase = fantasma;
                    nossos.Add(fantasma);
                }
                // One clone per slot except the origin, which the game's ghost fills. Clones are
                // added or trimmed from the end.
                int extras = LinhasUso * ColunasUso - 1;
                while (copias.Count < extras)
                    copias.Add(Copiar(fantasma));
                while (copias.Count > extras)
                {
                    GameObject sobra = copias[copias.Count - 1];
                    copias.RemoveAt(copias.Count - 1);
                    nossos.Remove(sobra);
                    if (sobra != null)
                        Object.Destroy(sobra);
                }
                bool ativo = fantasma.activeSelf;
                Vector3 origem = fantasma.transform.position;
                Quaternion rot = fantasma.transform.rotation;
                vagas.Clear();
                int usada = 0;
                int boas = 0;
                // i steps along frente (rows) and j along direita (columns). Example: 2 rows by 3
                // columns gives slots (0,1), (0,2), (1,0), (1,1) and (1,2), using clones 0 to 4.
                for (int i = 0; i < LinhasUso; i++)
                    for (int j = 0; j < ColunasUso; j++)
                    {
                        if (i == 0 && j == 0)
                            continue;
                        Vector3 pos = origem + frente * (i * passo) + direita * (j * passo);
                        // An extra slot can only be good when the main ghost is visible and valid.
                        bool ok = ativo && valido && VagaBoa(ref pos, peca, planta);
                        GameObject copia = copias[usada++];
                        copia.transform.SetPositionAndRotation(pos, rot);
                        bool mostrar = ativo && (ok || !Plugin.EsconderInvalidas.Value);
                        if (copia.activeSelf != mostrar)
                            copia.SetActive(mostrar);
                        Piece pc = copia.GetComponent<Piece>();
                        if (pc != null && mostrar)
                            pc.SetInvalidPlacementHeightlight(!ok);
                        vagas.Add(new Vaga { pos = pos, rot = rot, ok = ok });
                        if (ok)
                            boas++;
                    }
                if (!ativo)
                {
                    Marcas.Ocultar();
                    return;
                }
                // Outline color is invalid when the main ghost is invalid, valid when every extra
                // slot is good, and partial otherwise.
                Color cor = !valido ? Plugin.CorInvalida.Value
                    : boas == vagas.Count ? Plugin.CorValida.Value : Plugin.CorParcial.Value;
                Marcas.Contorno(origem, frente, direita, passo, LinhasUso, ColunasUso, cor);
            }
        }

        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        private static class GuardarPlantio
        {
            /// <summary>
            /// After the game accepts a placement by the local player of the piece the grid is
            /// built for, queues the slots of the latest ghost update for PlantarExtras.
            /// </summary>
            private static void Postfix(Player __instance, Piece piece, bool __result)
            {
                if (!__result || __instance != Player.m_localPlayer || vagas.Count == 0)
                    return;
                if (!Ativa(__instance, out Piece peca, out Plant planta) || peca != piece)
                    return;
                pendente = true;
                pecaPendente = piece;
                filaPendente.Clear();
                filaPendente.AddRange(vagas);
            }
        }

        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        private static class PlantarExtras
        {
            /// <summary>
            /// Consumes the queue once, and every good slot counts as tried. The first missing
            /// seeds, stamina or tool durability stops planting, and later slots are only counted.
            /// Each planted slot pays its cost unless the player has no placement cost.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (!pendente || __instance != Player.m_localPlayer)
                    return;
                pendente = false;
                Piece peca = pecaPendente;
                pecaPendente = null;
                if (peca == null)
                    return;
                Plant planta = peca.GetComponent<Plant>();
                ItemDrop.ItemData ferramenta = __instance.GetRightItem();
                bool gratis = __instance.m_noPlacementCost;
                int plantou = 0;
                int tentou = 0;
                string motivo = null;
                foreach (Vaga v in filaPendente)
                {
                    if (!v.ok)
                        continue;
                    tentou++;
                    if (motivo != null)
                        continue;
                    if (!gratis && !__instance.HaveRequirements(peca, Player.RequirementMode.CanBuild))
                    {
                        motivo = Texto.Sementes;
                        continue;
                    }
                    float estamina = __instance.GetBuildStamina();
                    if (!gratis && !__instance.HaveStamina(estamina))
                    {
                        motivo = Texto.Estamina;
                        continue;
                    }
                    if (!gratis && ferramenta != null && ferramenta.m_shared.m_useDurability
                        && ferramenta.m_durability <= 0f)
                    {
                        motivo = Texto.Durabilidade;
                        continue;
                    }
                    Vector3 pos = v.pos;
                    // Checked again against the world as it is now. A failure here skips the slot
                    // silently without stopping the rest.
                    if (planta != null && !VagaBoa(ref pos, peca, planta))
                        continue;
                    __instance.PlacePiece(peca, pos, v.rot, false, false);
                    plantou++;
                    if (gratis)
                        continue;
                    // Each extra plant costs its seeds, one build stamina, one durability use and
                    // one skill raise.
                    __instance.ConsumeResources(peca.m_resources, 0, -1, 1);
                    __instance.UseStamina(estamina);
                    if (ferramenta != null && ferramenta.m_shared.m_useDurability)
                        ferramenta.m_durability -= __instance.GetPlaceDurability(ferramenta) * Game.m_durabilityRate;
                    PieceTable tabela = __instance.m_buildPieces;
                    if (tabela != null && tabela.m_skill != Skills.SkillType.None)
                        __instance.RaiseSkill(tabela.m_skill, 1f);
                }
                filaPendente.Clear();
                // The message appears only when something stopped the planting. The +1 counts the
                // plant the game placed itself. Example: with 6 good slots and seeds running out
                // after 3, plantou is 3 and tentou is 6, so it reports 4 of 7.
                if (motivo != null)
                    Plugin.Mensagem(Texto.Plantadas(plantou + 1, tentou + 1, motivo));
            }
        }

        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static class AoSair
        {
            /// <summary>
            /// Clears the grid when the local player is destroyed, or when there is no local
            /// player.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance == Player.m_localPlayer || Player.m_localPlayer == null)
                    Limpar();
            }
        }

        /// <summary>
        /// One extra slot from the latest ghost update: position (ground-adjusted when the check
        /// got that far), the ghost's rotation, and whether it passed.
        /// </summary>
        private struct Vaga
        {
            public Vector3 pos;
            public Quaternion rot;
            public bool ok;
        }
    }

    /// <summary>
    /// Draws the grid outline as one looping LineRenderer that follows the terrain. The object is
    /// made on first use and then reused.
    /// </summary>
    internal static class Marcas
    {
        /// <summary>
        /// Largest gap between outline points along an edge.
        /// </summary>
        private const float Passo = 0.25f;
        private static LineRenderer linha;
        private static Material material;
        private static readonly List<Vector3> pontos = new List<Vector3>();

        private static bool procurou;
        /// <summary>
        /// Looks up the built-in "Default-Line" material by name among loaded materials, once.
        /// procurou stops later searches even when none was found, which keeps the outline hidden.
        /// </summary>
        private static Material Material()
        {
            if (material != null || procurou)
                return material;
            procurou = true;
            try
            {
                foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
                    if (m != null && m.name == "Default-Line")
                    {
                        material = m;
                        break;
                    }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("contorno sem material: " + e.Message);
            }
            return material;
        }

        private static LineRenderer Linha()
        {
            if (linha != null)
                return linha;
            GameObject go = new GameObject("Weltalix contorno");
            Object.DontDestroyOnLoad(go);
            linha = go.AddComponent<LineRenderer>();
            linha.useWorldSpace = true;
            linha.loop = true;
            linha.widthMultiplier = 0.09f;
            linha.numCornerVertices = 3;
            linha.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            linha.receiveShadows = false;
            linha.sharedMaterial = Material();
            return linha;
        }
        /// <summary>
        /// Splits an edge into pieces of at most Passo and adds the start of each, lifted 0.12
        /// above the ground height. The end point is left out because the next edge starts there,
        /// and loop closes the last edge. Example: an edge of 2.1 gives ceil(8.4) = 9 points.
        /// </summary>
        private static void Lado(Vector3 de, Vector3 ate)
        {
            ZoneSystem z = ZoneSystem.instance;
            int n = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(de, ate) / Passo));
            for (int i = 0; i < n; i++)
            {
                Vector3 p = Vector3.Lerp(de, ate, i / (float)n);
                if (z != null && z.GetGroundHeight(p, out float alt))
                    p.y = alt;
                p.y += 0.12f;
                pontos.Add(p);
            }
        }
        internal static void Ocultar()
        {
            if (linha != null && linha.gameObject.activeSelf)
                linha.gameObject.SetActive(false);
        }
        internal static void Destruir()
        {
            if (linha != null) Object.Destroy(linha.gameObject);
            linha = null;
        }
        /// <summary>
        /// Corners lie half a step outside the outer slot centers, so each slot sits in the middle
        /// of its own cell. Example: with step 2, 2 rows and 3 columns, the outline runs from 1
        /// behind to 3 ahead of origin and from 1 left to 5 right, a 4 by 6 rectangle.
        /// </summary>
        internal static void Contorno(Vector3 origem, Vector3 frente, Vector3 direita,
            float passo, int linhas, int colunas, Color cor)
        {
            // If the outline is turned off in settings or no material was found, it is hidden
            // instead.
            if (!Plugin.Contorno.Value || Material() == null)
            {
                Ocultar();
                return;
            }
            float a = passo * 0.5f;
            Vector3 ab = origem - frente * a - direita * a;
            Vector3 ad = origem + frente * ((linhas - 1) * passo + a) - direita * a;
            Vector3 cd = origem + frente * ((linhas - 1) * passo + a) + direita * ((colunas - 1) * passo + a);
            Vector3 bc = origem - frente * a + direita * ((colunas - 1) * passo + a);
            pontos.Clear();
            Lado(ab, ad);
            Lado(ad, cd);
            Lado(cd, bc);
            Lado(bc, ab);
            LineRenderer l = Linha();
            l.startColor = cor;
            l.endColor = cor;
            l.positionCount = pontos.Count;
            l.SetPositions(pontos.ToArray());
            if (!l.gameObject.activeSelf)
                l.gameObject.SetActive(true);
        }
    }
}
