// Stand-in for the Unity engine: not Unity. It holds only the types and members that the mod,
// the host example and the tests use, doing plain work so the mod runs outside the engine:
// objects and components (a destroyed object compares equal to null), Awake when an object first
// becomes active, a transform hierarchy (scale left out of it), overlap queries against enabled
// colliders, and Engine.Frame, the host's call that runs one frame of Update and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// In this stub a destroyed object does not equal null through Equals, since Equals compares
    /// references only; in Unity, Equals on a destroyed object gives true against null, just as ==
    /// does.
    /// </summary>
    public class Object
    {
        /// <summary>Every object not yet destroyed, in the order it was made.</summary>
        internal static readonly List<Object> vivos = new List<Object>();
        internal bool destruido;

        public virtual string name { get; set; }

        public Object() { vivos.Add(this); }

        private static bool Vivo(Object o) => (object)o != null && !o.destruido;

        public static bool operator ==(Object a, Object b) =>
            Vivo(a) && Vivo(b) ? ReferenceEquals(a, b) : Vivo(a) == Vivo(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Vivo(o);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destruction happens at once here, so the object compares equal to null on the next line;
        /// Unity delays Destroy until the end of the frame.
        /// </summary>
        public static void Destroy(Object o) { if (Vivo(o)) o.Destruir(); }
        public static void DestroyImmediate(Object o) => Destroy(o);
        // There is one scene and it is never unloaded.
        public static void DontDestroyOnLoad(Object o) { }

        internal virtual void Destruir()
        {
            destruido = true;
            vivos.Remove(this);
        }

        /// <summary>Objects of type T; components only where their object is active.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            vivos.OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject copia = Clonar(original, parent, original.name + "(Clone)");
            copia.Acordar();
            return copia;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copia = Clonar(original, null, original.name + "(Clone)");
            copia.transform.SetPositionAndRotation(position, rotation);
            copia.Acordar();
            return copia;
        }

        /// <summary>Copies the object, its fields, components and children, none of them awake.</summary>
        private static GameObject Clonar(GameObject original, Transform parent, string nome)
        {
            var copia = new GameObject(nome) { layer = original.layer };
            copia.activeSelf = original.activeSelf;
            Transform de = original.transform, para = copia.transform;
            para.localPosition = de.localPosition;
            para.localRotation = de.localRotation;
            para.localScale = de.localScale;
            para.Ligar(parent);
            foreach (Component c in original.componentes.Skip(1))
            {
                var novo = (Component)c.MemberwiseClone();
                novo.destruido = false;
                novo.acordado = false;
                vivos.Add(novo);
                copia.Juntar(novo);
            }
            foreach (Transform filho in de.filhos)
                Clonar(filho.gameObject, para, filho.gameObject.name);
            return copia;
        }

        /// <summary>Calls a message method such as Awake or Update, public or not, as the engine does.</summary>
        internal static void Chamar(object alvo, string metodo)
        {
            for (Type t = alvo.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(metodo, BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                m.Invoke(alvo, BindingFlags.DoNotWrapExceptions, null, null, null);
                return;
            }
        }
    }

    public enum FindObjectsSortMode { None }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> componentes = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            Juntar(new Transform());
        }

        public Transform transform => (Transform)componentes[0];
        public int layer { get; set; }
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy =>
            activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // Only Awake runs here, and only on first activation; Unity also calls OnEnable when
            // an object is activated and OnDisable when it is deactivated.
            activeSelf = value;
            Acordar();
        }

        public T GetComponent<T>() => componentes.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var achados = new List<T>();
            Juntar(achados, includeInactive);
            return achados.ToArray();
        }

        private void Juntar<T>(List<T> achados, bool inativos)
        {
            if (!inativos && !activeInHierarchy) return;
            achados.AddRange(componentes.OfType<T>());
            foreach (Transform f in transform.filhos)
                f.gameObject.Juntar(achados, inativos);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            Juntar(c);
            Acordar();
            return c;
        }

        internal void Juntar(Component c)
        {
            c.gameObject = this;
            componentes.Add(c);
        }

        /// <summary>Runs Awake once on each component, once the object is active in the hierarchy.</summary>
        internal void Acordar()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in componentes.ToList())
                if (!c.acordado && !c.destruido)
                {
                    c.acordado = true;
                    Chamar(c, "Awake");
                }
            foreach (Transform f in transform.filhos.ToList())
                f.gameObject.Acordar();
        }

        internal override void Destruir()
        {
            destruido = true;
            foreach (Transform f in transform.filhos.ToList())
                f.gameObject.Destruir();
            foreach (Component c in componentes.ToList())
                c.Destruir();
            transform.Ligar(null);
            base.Destruir();
        }
    }

    public class Component : Object
    {
        internal bool acordado;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal override void Destruir()
        {
            if (acordado) Chamar(this, "OnDestroy");
            // A component destroyed on its own leaves its object; one destroyed with it stays listed.
            if (!gameObject.destruido) gameObject.componentes.Remove(this);
            base.Destruir();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class Coroutine { }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine up to its first yield now, then one step a frame.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The yielded value is never looked at, so a routine moves one step each frame
            // whatever it yields; Unity waits on a yielded WaitForSeconds or nested routine.
            if (routine.MoveNext()) Engine.rotinas.Add((this, routine));
            return new Coroutine();
        }
    }

    /// <summary>The host's side of the engine loop.</summary>
    public static class Engine
    {
        internal static readonly List<(MonoBehaviour dono, IEnumerator rotina)> rotinas =
            new List<(MonoBehaviour, IEnumerator)>();

        /// <summary>One frame: Update on every active, enabled and awake behaviour, then one step of each coroutine.</summary>
        public static void Frame()
        {
            foreach (MonoBehaviour m in Object.vivos.OfType<MonoBehaviour>().ToList())
                if (m && m.acordado && m.enabled && m.gameObject.activeInHierarchy)
                    Object.Chamar(m, "Update");
            // A routine here ends only when it finishes or its behaviour is destroyed; Unity also
            // stops a behaviour's coroutines when its object is deactivated.
            foreach (var r in rotinas.ToList())
                if (!r.dono || !r.rotina.MoveNext())
                    rotinas.Remove(r);
            Time.frameCount++;
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> filhos = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value
                : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Transform root => parent == null ? this : parent.root;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            Ligar(p);
            if (worldPositionStays) SetPositionAndRotation(pos, rot);
            gameObject.Acordar();
        }

        internal void Ligar(Transform p)
        {
            parent?.filhos.Remove(this);
            parent = p;
            p?.filhos.Add(this);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>How far the collider reaches from its object's position.</summary>
        internal virtual float Alcance => 0f;
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
        internal override float Alcance => radius;
    }

    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f;
        /// <summary>
        /// The capsule is treated as a sphere of its radius with no height; in Unity, a capsule
        /// reaches along its height as well.
        /// </summary>
        internal override float Alcance => radius;
    }

    public static class Physics
    {
        /// <summary>Enabled colliders of active objects on the masked layers that reach into the sphere.</summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask)
        {
            int n = 0;
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (n == results.Length) break;
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (Vector3.Distance(c.transform.position, position) <= radius + c.Alcance)
                    results[n++] = c;
            }
            return n;
        }
    }

    public static class LayerMask
    {
        /// <summary>
        /// Layer names come from this fixed list, and a name's index is its layer number; in Unity
        /// the names are set in the project's settings.
        /// </summary>
        private static readonly string[] camadas =
            { "Default", "static_solid", "Default_small", "piece", "piece_nonsolid" };

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
                if (Array.IndexOf(camadas, n) >= 0) mask |= 1 << Array.IndexOf(camadas, n);
            return mask;
        }
    }

    public sealed class Material : Object
    {
        public Material(string name) { this.name = name; }
    }

    public static class Resources
    {
        // The engine's built-in line material is loaded with the engine.
        static Resources() { new Material("Default-Line"); }

        /// <summary>Every loaded object of type T, active or not.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.vivos.OfType<T>().ToArray();
    }

    public sealed class LineRenderer : Component
    {
        private Vector3[] pontos = new Vector3[0];

        public bool useWorldSpace { get; set; }
        public bool loop { get; set; }
        public float widthMultiplier { get; set; }
        public int numCornerVertices { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public Material sharedMaterial { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }

        public int positionCount
        {
            get => pontos.Length;
            set => Array.Resize(ref pontos, value);
        }

        public void SetPositions(Vector3[] positions) =>
            Array.Copy(positions, pontos, Math.Min(positions.Length, pontos.Length));
    }

    public enum KeyCode
    {
        None, UpArrow, DownArrow, RightArrow, LeftArrow,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, Mouse0
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r; this.g = g; this.b = b; this.a = a;
        }

        /// <summary>
        /// Unity's yellow is (1, 0.92, 0.016, 1), not the pure (1, 1, 0) given here, so it prints
        /// differently through ToString.
        /// </summary>
        public static Color red => new Color(1f, 0f, 0f);
        public static Color green => new Color(0f, 1f, 0f);
        public static Color yellow => new Color(1f, 1f, 0f);

        public override string ToString() => string.Format(
            System.Globalization.CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public static class Mathf
    {
        public const float Rad2Deg = (float)(180.0 / Math.PI);
        public const float Deg2Rad = (float)(Math.PI / 180.0);

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Round(float f) => (float)Math.Round(f);
        public static float Max(params float[] values) => values.Max();
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x; this.y = y; this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && this == v;
        public override int GetHashCode() => (x, y, z).GetHashCode();

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        internal static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public override string ToString() => string.Format(
            System.Globalization.CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x; this.y = y; this.z = z; this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>Turns about z, then x, then y, in degrees; a positive y turn takes forward to the right.</summary>
        public static Quaternion Euler(float x, float y, float z) =>
            Eixo(Vector3.up, y) * Eixo(new Vector3(1f, 0f, 0f), x) * Eixo(Vector3.forward, z);

        private static Quaternion Eixo(Vector3 eixo, float graus)
        {
            float meio = graus * Mathf.Deg2Rad * 0.5f;
            Vector3 v = eixo * (float)Math.Sin(meio);
            return new Quaternion(v.x, v.y, v.z, (float)Math.Cos(meio));
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off }
}
