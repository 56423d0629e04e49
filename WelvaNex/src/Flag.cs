/*
 * Simulates a flag as a 22×15 grid of cloth particles, using Verlet integration with distance
 * constraints, and draws it as a double-sided dynamic mesh. The cloth either hangs from a pole
 * rigidbody by its left column or is pinned by individual corners, which may be hung in the world
 * or held in a hand. The constructor builds the particles, constraints and mesh. Each frame,
 * Follow places the pole transform from the hand or from network state. Tick reads that transform
 * and the pins, runs the physics substeps and rewrites the mesh. Pack and Apply move pole pose or
 * cloth pins through a flat float array, and Destroy releases the objects and assets.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Il2CppSLZ.Marrow;

namespace WelvaNex
{
    /// <summary>
    /// Small float vector used for all particle math. From and U convert to and from Unity's
    /// Vector3.
    /// </summary>
    struct V
    {
        public float x, y, z;

        public V(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static V operator +(V a, V b) { return new V(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static V operator -(V a, V b) { return new V(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static V operator *(V a, float s) { return new V(a.x * s, a.y * s, a.z * s); }
        public static float Dot(V a, V b) { return a.x * b.x + a.y * b.y + a.z * b.z; }

        /// <summary>
        /// Right-handed cross product. Aero uses its length as twice the triangle's area and its
        /// direction as the normal.
        /// </summary>
        public static V Cross(V a, V b)
        {
            return new V(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        public static V Lerp(V a, V b, float t) { return a + (b - a) * t; }

        public float Len { get { return (float)Math.Sqrt(x * x + y * y + z * z); } }

        public static V From(Vector3 v) { return new V(v.x, v.y, v.z); }
        public Vector3 U { get { return new Vector3(x, y, z); } }
    }

    /// <summary>
    /// One hand's grip. For a pole it stores the palm's pose relative to the flag transform. For a
    /// cloth it stores the held particle index, and -1 means no particle.
    /// </summary>
    sealed class Hold
    {
        public Hand Hand;
        public Vector3 LocalPos;
        public Quaternion LocalRot;
        public int Vertex = -1;
    }

    // One cloth whose properties change between flags waving free,
    // held in a hand, or pinned by their two corners from a wall.
    sealed class Flag
    {
        /// <summary>
        /// Pole length and radius. Top is how far below the pole tip the cloth's top row sits.
        /// </summary>
        public const float PoleLen = 1.9f;
        public const float PoleR = 0.022f;
        const float Top = 0.08f;
        const float ClothW = 0.9f;
        const float ClothH = 0.6f;
        const float ClothMass = 0.16f;
        /// <summary>
        /// Row-major grid with 22 columns and 15 rows, 330 particles in all. Particle (i, j) is at
        /// index j*NX + i.
        /// </summary>
        const int NX = 22, NY = 15, N = NX * NY;
        /// <summary>
        /// Number of constraint passes per substep. More passes make the cloth stiffer but cost
        /// more.
        /// </summary>
        const int Iters = 6;

        public readonly string Country;
        public readonly bool HasPole;
        public int Id;
        /// <summary>
        /// Set to this player's id by Take.
        /// </summary>
        public byte Owner;
        public bool Remote, Replay;
        public float LastHeard;
        public float NextSend;

        public GameObject Root;
        public Rigidbody Body; // pole: the pole itself
        /// <summary>
        /// Colliders belonging to this flag. IsMine uses them so the ground raycast ignores the
        /// flag's own pole.
        /// </summary>
        public readonly List<Collider> Colliders = new List<Collider>();
        public readonly List<Hold> Holds = new List<Hold>();

        Transform _t;
        readonly List<Material> _mats = new List<Material>();
        Mesh _mesh;

        /// <summary>
        /// Current positions, previous positions and per-substep accelerations. In Verlet
        /// integration velocity is implicit as _p - _o, so any write to _p without _o adds
        /// velocity.
        /// </summary>
        readonly V[] _p = new V[N], _o = new V[N], _acc = new V[N];
        /// <summary>
        /// Pin target for this frame and for the previous frame. Pin interpolates between the two
        /// across substeps so pinned particles glide instead of jumping.
        /// </summary>
        readonly V[] _pin = new V[N], _pinLast = new V[N];
        readonly bool[] _pinned = new bool[N];
        /// <summary>
        /// Parallel constraint arrays: the endpoint indices and the rest length of each link.
        /// </summary>
        readonly int[] _ca, _cb;
        readonly float[] _cl;
        /// <summary>
        /// _seed shifts the Perlin gust noise so flags do not gust in step. _aero scales every
        /// aerodynamic force.
        /// </summary>
        readonly float _seed, _aero;
        /// <summary>
        /// Scratch marks used by UpdateClothPins to find which pins survive.
        /// </summary>
        readonly bool[] _keep = new bool[N];
        /// <summary>
        /// Twice N because the mesh holds a front copy and a back copy of every particle.
        /// </summary>
        readonly Vector3[] _verts = new Vector3[N * 2];
        /// <summary>
        /// The first Tick uses this to seed the previous pole top, axis and pin targets, so no
        /// interpolation starts from zero.
        /// </summary>
        bool _first = true;
        /// <summary>
        /// -1000 stands for no ground found, which puts the floor far below anything reachable.
        /// </summary>
        float _groundY = -1000;

        /// <summary>
        /// Previous frame's pole attachment point and axis, interpolated toward the current ones
        /// across substeps.
        /// </summary>
        V _lastTop, _lastAxis;
        /// <summary>
        /// Cloth pins received through Apply: up to two particle indices and positions, plus the
        /// received centre particle.
        /// </summary>
        readonly int[] _netV = new int[2];
        readonly V[] _netP = new V[2];
        int _netN;
        V _netCenter;
        bool _hasCenter;

        // Cloth hanging from the world by its two top corners.
        V _hungA, _hungB;
        bool _hung;

        // Pole held in the hand.
        readonly Vector3[] _hp = new Vector3[6];
        readonly Quaternion[] _hr = new Quaternion[6];
        readonly float[] _ht = new float[6];
        int _hn, _hi;

        /// <summary>
        /// Pole pose received through Apply, which Follow eases toward.
        /// </summary>
        Vector3 _netPos;
        Quaternion _netRot;
        bool _hasNet;

        /// <summary>
        /// Time of the next ground raycast.
        /// </summary>
        float _nextGround;

        /// <summary>
        /// False once Destroy has cleared Root.
        /// </summary>
        public bool Alive { get { return Root != null; } }
        public bool Local { get { return !Remote && !Replay; } }
        public bool Held { get { return Holds.Count > 0; } }

        /// <summary>
        /// Places the particles in world space, pins them according to the mode, builds the
        /// constraints from those starting distances, and then builds the mesh. A pole flag's cloth
        /// starts beside the pole. A hand flag's cloth starts centred on at.
        /// </summary>
        public Flag(string country, FlagArt.Art art, Vector3 at, Quaternion facing, bool pole, bool remote = false, bool replay = false)
        {
            Country = country;
            HasPole = pole;
            Remote = remote;
            Replay = replay;
            // A random offset in the range [0, 100).
            _seed = (float)new System.Random().NextDouble() * 100f;
            _aero = 412.50003f;

            Root = new GameObject((replay ? "WigglesFlagReplay_" : pole ? "WigglesFlag_" : "WigglesHandFlag_") + country);
            _t = Root.transform;
            // A hand flag keeps an identity rotation. Its facing is used only to lay out the
            // cloth.
            _t.SetPositionAndRotation(at, pole ? facing : Quaternion.identity);

            if (pole)
            {
                BuildPole();
                _netPos = at;
                _netRot = facing;
            }

            GameObject cloth = new GameObject("Cloth");
            cloth.transform.SetParent(_t, false);
            _mesh = new Mesh();
            _mesh.name = "WigglesFlagCloth";
            _mesh.MarkDynamic();
            cloth.AddComponent<MeshFilter>().sharedMesh = _mesh;
            Material mat = FlagArt.MakeMaterial(Color.white, art.Albedo, art.Normal, 0f, 0.18f);
            _mats.Add(mat);
            cloth.AddComponent<MeshRenderer>().sharedMaterial = mat;

            // Square cells: 0.9/21 and 0.6/14 both come to about 0.043.
            float dx = ClothW / (NX - 1), dz = ClothH / (NY - 1);
            Vector3 dir = facing * Vector3.right;
            for (int j = 0; j < NY; j++)
                for (int i = 0; i < NX; i++)
                {
                    // On a pole, column 0 starts at the pole surface and row 0 sits at PoleLen -
                    // Top, 1.82 up the pole. Otherwise the cloth is centred on at along facing's
                    // right axis and hangs downward.
                    var w = pole
                        ? _t.TransformPoint(new Vector3(PoleR + i * dx, PoleLen - Top - j * dz, 0f))
                        : at + dir * (i * dx - ClothW * 0.5f) + Vector3.down * (j * dz);
                    V v = V.From(w);
                    // For example, i = 3 and j = 2 give index 47.
                    int k = j * NX + i;
                    _p[k] = v;
                    _o[k] = v;
                }

            // A pole pins the whole left column. Pin then sets those particles on the pole every
            // substep.
            if (pole)
            {
                for (int j = 0; j < NY; j++)
                    _pinned[j * NX] = true;
            }
            else if (!remote && !replay)
            {
                _hung = true;
                _hungA = _p[0];
                _hungB = _p[NX - 1];
            }

            // Each particle links right and down for structure, along both diagonals for shear,
            // and two cells over for bending. Rest lengths come from the positions just filled
            // into _p, so this must follow them.
            List<int> ca = new List<int>();
            List<int> cb = new List<int>();
            List<float> cl = new List<float>();
            for (int j = 0; j < NY; j++)
                for (int i = 0; i < NX; i++)
                {
                    Link(i, j, i + 1, j, ca, cb, cl);
                    Link(i, j, i, j + 1, ca, cb, cl);
                    Link(i, j, i + 1, j + 1, ca, cb, cl);
                    // The down-left diagonal, so that every cell is braced both ways.
                    Link(i, j, i - 1, j + 1, ca, cb, cl);
                    Link(i, j, i + 2, j, ca, cb, cl);
                    Link(i, j, i, j + 2, ca, cb, cl);
                }
            _ca = ca.ToArray();
            _cb = cb.ToArray();
            _cl = cl.ToArray();

            // Both copies share UVs. v is flipped so row 0, the top of the cloth, maps to v = 1.
            Vector2[] uv = new Vector2[N * 2];
            for (int j = 0; j < NY; j++)
                for (int i = 0; i < NX; i++)
                {
                    Vector2 u = new Vector2(i / (float)(NX - 1), 1f - j / (float)(NY - 1));
                    uv[j * NX + i] = u;
                    uv[N + j * NX + i] = u;
                }

            // Two triangles per cell for each side, 21×14×12 = 3528 indices. The back copy, offset
            // by N, uses reversed winding so it faces the other way.
            int[] tris = new int[(NX - 1) * (NY - 1) * 6 * 2];
            int t = 0;
            for (int j = 0; j < NY - 1; j++)
                for (int i = 0; i < NX - 1; i++)
                {
                    int a = j * NX + i;
                    int b = a + 1;
                    int c2 = (j + 1) * NX + i;
                    int d2 = c2 + 1;
                    tris[t++] = a;
                    tris[t++] = b;
                    tris[t++] = c2;
                    tris[t++] = b;
                    tris[t++] = d2;
                    tris[t++] = c2;
                    tris[t++] = N + a;
                    tris[t++] = N + c2;
                    tris[t++] = N + b;
                    tris[t++] = N + b;
                    tris[t++] = N + c2;
                    tris[t++] = N + d2;
                }

            // Local vertex positions depend on _t, which was placed above.
            WriteVerts();
            _mesh.vertices = _verts;
            _mesh.uv = uv;
            _mesh.triangles = tris;
            RefreshMesh();
        }

        // A heavier rigidbody standing on the ground, kinematic when carried
        // or when it is someone else's flag.
        void BuildPole()
        {
            // Remote and replay poles are kinematic so network or replay poses drive them.
            Body = Root.AddComponent<Rigidbody>();
            Body.mass = 2.2f;
            Body.angularDrag = 0.6f;
            Body.maxAngularVelocity = 40f;
            Body.interpolation = RigidbodyInterpolation.Interpolate;
            Body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            Body.isKinematic = Remote || Replay;
            CapsuleCollider cap = Root.AddComponent<CapsuleCollider>();
            // Axis 1 is local Y. The capsule runs from the pole's base to its tip.
            cap.direction = 1;
            cap.radius = 0.028f;
            cap.height = PoleLen;
            cap.center = new Vector3(0, PoleLen * 0.5f, 0);
            SphereCollider tip = Root.AddComponent<SphereCollider>();
            tip.radius = 0.045f;
            tip.center = new Vector3(0, PoleLen + 0.045f, 0);
            Colliders.Add(cap);
            Colliders.Add(tip);
            // Replay poles are shown but never collide.
            if (Replay)
            {
                cap.enabled = false;
                tip.enabled = false;
            }

            Color silver = new Color(0.62f, 0.63f, 0.65f);
            Color gold = new Color(0.78f, 0.6f, 0.25f);
            // Visual parts only: the shaft, gold finial pieces, a dark foot, and two rings marking
            // the cloth's top and bottom on the pole, the lower one at 1.9 - 0.08 - 0.6 = 1.22.
            Part(PrimitiveType.Cylinder, new Vector3(0, PoleLen * 0.5f, 0), new Vector3(PoleR * 2, PoleLen * 0.5f, PoleR * 2), silver, 0.85f, 0.55f);
            Part(PrimitiveType.Cylinder, new Vector3(0, PoleLen + 0.005f, 0), new Vector3(0.05f, 0.012f, 0.05f), gold, 1f, 0.65f);
            Part(PrimitiveType.Sphere, new Vector3(0, PoleLen + 0.045f, 0), Vector3.one * 0.075f, gold, 1f, 0.7f);
            Part(PrimitiveType.Capsule, new Vector3(0, PoleLen + 0.1f, 0), new Vector3(0.018f, 0.035f, 0.018f), gold, 1f, 0.7f);
            Part(PrimitiveType.Cylinder, new Vector3(0, 0.02f, 0), new Vector3(PoleR * 2.4f, 0.02f, PoleR * 2.4f), new Color(0.06f, 0.06f, 0.07f), 0f, 0.3f);
            Part(PrimitiveType.Cylinder, new Vector3(0, PoleLen - 0.07f, 0), new Vector3(PoleR * 2.6f, 0.006f, PoleR * 2.6f), silver * 0.8f, 0.9f, 0.6f);
            Part(PrimitiveType.Cylinder, new Vector3(0, PoleLen - Top - ClothH, 0), new Vector3(PoleR * 2.6f, 0.006f, PoleR * 2.6f), silver * 0.8f, 0.9f, 0.6f);
        }

        /// <summary>
        /// Builds one child primitive and gives it its own material, which _mats tracks for
        /// Destroy.
        /// </summary>
        void Part(PrimitiveType type, Vector3 pos, Vector3 scale, Color color, float metallic, float smooth)
        {
            GameObject o = GameObject.CreatePrimitive(type);
            Collider col = o.GetComponent<Collider>();
            // The primitive's own collider is removed at once, so the pole's collision shape is
            // only the capsule and sphere in Colliders.
            if (col != null) UnityEngine.Object.DestroyImmediate(col);
            o.transform.SetParent(_t, false);
            o.transform.localPosition = pos;
            o.transform.localScale = scale;
            Material m = FlagArt.MakeMaterial(color, null, null, metallic, smooth);
            _mats.Add(m);
            o.GetComponent<MeshRenderer>().sharedMaterial = m;
        }

        /// <summary>
        /// Adds one constraint unless the other end falls off the grid. No link points upward, so
        /// j1 is never negative. The rest length is the current distance between the two particles.
        /// </summary>
        void Link(int i0, int j0, int i1, int j1, List<int> ca, List<int> cb, List<float> cl)
        {
            if (i1 < 0 || i1 >= NX || j1 >= NY) return;
            int a = j0 * NX + i0, b = j1 * NX + i1;
            ca.Add(a);
            cb.Add(b);
            cl.Add((_p[a] - _p[b]).Len);
        }

        // ---------- holding ----------

        // The nearest thing of this flag's to the palm, as a world distance,
        // and, for a flag that hangs instead of being carried, which vertex
        // that is.
        public float Reach(Vector3 palm, out int vertex)
        {
            vertex = -1;
            if (HasPole)
            {
                Vector3 a = _t.position;
                Vector3 b = _t.TransformPoint(new Vector3(0f, PoleLen, 0f));
                Vector3 d = b - a;
                float s = Mathf.Clamp01(Vector3.Dot(palm - a, d) / d.sqrMagnitude);
                return Vector3.Distance(palm, a + d * s);
            }

            float best = float.MaxValue;
            V pv = V.From(palm);
            for (int j = 0; j < NY; j++)
                for (int i = 0; i < NX; i++)
                {
                    bool edge = i == 0 || i == NX - 1 || j == 0 || j == NY - 1;
                    if (!edge) continue;
                    int idx = j * NX + i;
                    if (Holds.Exists(h => h.Vertex == idx)) continue;
                    float d = (_p[idx] - pv).Len;
                    if (d < best)
                    {
                        best = d;
                        vertex = idx;
                    }
                }
            return best;
        }

        /// <summary>
        /// Grabbing makes this instance the owner, so it simulates locally from then on.
        /// </summary>
        public void Take(Hand hand, Transform palm, int vertex)
        {
            Remote = false;
            Owner = Net.LocalId();
            Hold h = new Hold { Hand = hand };
            if (HasPole)
            {
                // The palm pose is stored relative to the flag so Follow can keep that offset for
                // as long as the grip lasts.
                h.LocalPos = _t.InverseTransformPoint(palm.position);
                h.LocalRot = Quaternion.Inverse(_t.rotation) * palm.rotation;
                Body.isKinematic = true;
                // No interpolation, because Follow sets the transform directly every frame.
                Body.interpolation = RigidbodyInterpolation.None;
                // Resets the throw history so only samples from this grip are used.
                _hn = 0;
            }
            else
            {
                // Stops the hang. The next UpdateClothPins releases the corners unless a hand
                // holds them.
                _hung = false;
                h.Vertex = vertex;
            }
            Holds.Add(h);
        }

        /// <summary>
        /// Releasing a cloth particle takes effect at the next UpdateClothPins. A cloth flag does
        /// not go back to hanging.
        /// </summary>
        public void Let(Hand hand)
        {
            Hold h = Holds.Find(x => x.Hand == hand);
            if (h == null) return;
            Holds.Remove(h);
            // Only when the last hand lets go of a local pole does it become dynamic again and get
            // thrown.
            if (HasPole && Holds.Count == 0 && Local)
            {
                Body.isKinematic = false;
                Body.interpolation = RigidbodyInterpolation.Interpolate;
                Throw();
            }
        }

        /// <summary>
        /// Estimates release velocity from the oldest and newest samples in the ring. With _hn = 6
        /// and _hi = 2, newer is 1 and older is 2. With _hn = 3 and _hi = 3, newer is 2 and older
        /// is 0. Linear speed is capped at 20 and angular speed at 30 rad/s.
        /// </summary>
        void Throw()
        {
            if (_hn < 2) return;
            int newer = (_hi + 5) % 6;
            int older = (_hi + 6 - _hn) % 6;
            float dt = _ht[newer] - _ht[older];
            // A span shorter than 5 ms is skipped so the division cannot blow up.
            if (dt < 0.005f) return;
            Vector3 v = (_hp[newer] - _hp[older]) / dt;
            if (v.magnitude > 20f) v = v.normalized * 20f;
            Body.velocity = v;

            Quaternion dq = _hr[newer] * Quaternion.Inverse(_hr[older]);
            float ang;
            Vector3 axis;
            dq.ToAngleAxis(out ang, out axis);
            // ToAngleAxis returns angles in [0, 360). Wrapping gives the shorter turn, so 350°
            // becomes -10°.
            if (ang > 180f) ang -= 360f;
            // A near-identity rotation can yield a NaN or meaningless axis, so the angular
            // velocity is left unchanged in that case.
            if (!float.IsNaN(axis.x) && Mathf.Abs(ang) > 0.01f)
            {
                Vector3 av = axis * (ang * Mathf.Deg2Rad / dt);
                if (av.magnitude > 30f) av = av.normalized * 30f;
                Body.angularVelocity = av;
            }
        }

        // ---------- per-frame ----------

        public void Follow(float dt)
        {
            if (!HasPole) return;

            if (Local && Holds.Count > 0)
            {
                Hold h = Holds[0];
                Transform palm = FlagMod.Palm(h.Hand);
                if (palm == null) return;
                Quaternion rotation = palm.rotation * Quaternion.Inverse(h.LocalRot);
                // With a second hand, the pole is turned so the line between the two grip points
                // points from the first palm to the second.
                if (Holds.Count > 1)
                {
                    Transform other = FlagMod.Palm(Holds[1].Hand);
                    if (other != null)
                    {
                        Vector3 local = rotation * (Holds[1].LocalPos - h.LocalPos);
                        Vector3 want = other.position - palm.position;
                        // Both vectors must be longer than 1 cm, or FromToRotation would be
                        // unstable.
                        if (local.sqrMagnitude > 1e-4f && want.sqrMagnitude > 1e-4f)
                            rotation = Quaternion.FromToRotation(local, want) * rotation;
                    }
                }
                // Places the flag so the first palm sits exactly at its grip point.
                Vector3 position = palm.position - rotation * h.LocalPos;
                _t.SetPositionAndRotation(position, rotation);

                // Records the pose and time for Throw.
                _hp[_hi] = position;
                _hr[_hi] = rotation;
                _ht[_hi] = Time.time;
                _hi = (_hi + 1) % 6;
                if (_hn < 6) _hn++;
            }
            else if (Remote || Replay)
            {
                if (_hasNet)
                {
                    // Replays, and remote poles more than 3 m off, snap straight to the pose.
                    if (Replay || Vector3.Distance(_t.position, _netPos) > 3f)
                        _t.SetPositionAndRotation(_netPos, _netRot);
                    else
                    {
                        // Frame-rate independent smoothing. At dt = 1/60, k ≈ 0.26 of the
                        // remaining gap per frame.
                        float k = 1f - Mathf.Exp(-18f * dt);
                        _t.SetPositionAndRotation(
                            Vector3.Lerp(_t.position, _netPos, k),
                            Quaternion.Slerp(_t.rotation, _netRot, k));
                    }
                }
            }
        }

        public bool Moving
        {
            get
            {
                // A banner counts as moving from its centre particle's step since the last substep.
                if (!HasPole) return (_p[NY / 2 * NX + NX / 2] - _o[NY / 2 * NX + NX / 2]).Len > 0.0005f;
                // Thresholds of about 0.055 m/s and 0.1 rad/s. A kinematic pole, whether held or
                // remote, never counts as moving.
                if (Body != null && !Body.isKinematic)
                    return Body.velocity.sqrMagnitude > 0.003f || Body.angularVelocity.sqrMagnitude > 0.01f;
                return false;
            }
        }

        // Up to two held corners as slot, index, position and then a point
        // near the cloth's middle, so the listeners see it ripple near where
        // it is being grabbed.
        public void Pack(float[] p)
        {
            // Zeroes unused slots. The array needs at least 12 entries.
            Array.Clear(p, 0, p.Length);
            if (HasPole)
            {
                // Pole layout: 0-2 position, 3-6 rotation x, y, z, w.
                Vector3 pos = _t.position;
                Quaternion rot = _t.rotation;
                p[0] = pos.x;
                p[1] = pos.y;
                p[2] = pos.z;
                p[3] = rot.x;
                p[4] = rot.y;
                p[5] = rot.z;
                p[6] = rot.w;
            }
            else
            {
                // Cloth layout: 0 is the count, then four floats per slot (index, x, y, z) at 1-4
                // and 5-8, with the centre at 9-11. The first two pinned indices are sent in
                // ascending order.
                int n = 0;
                for (int i = 0; i < N && n < 2; i++)
                    if (_pinned[i])
                    {
                        p[1 + n * 4] = i;
                        p[2 + n * 4] = _p[i].x;
                        p[3 + n * 4] = _p[i].y;
                        p[4 + n * 4] = _p[i].z;
                        n++;
                    }
                p[0] = n;
                V c = _p[NY / 2 * NX + NX / 2];
                p[9] = c.x;
                p[10] = c.y;
                p[11] = c.z;
            }
        }

        /// <summary>
        /// Reads the layout written by Pack.
        /// </summary>
        public void Apply(float[] p)
        {
            if (HasPole)
            {
                _netPos = new Vector3(p[0], p[1], p[2]);
                Quaternion q = new Quaternion(p[3], p[4], p[5], p[6]);
                // Normalizes the received rotation. A near-zero quaternion returns before _netRot
                // and _hasNet are set, although _netPos is already updated.
                float m = (float)Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
                if (m < 1e-4f) return;
                _netRot = new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
                _hasNet = true;
            }
            else
            {
                // The count and the indices are clamped so received values always index inside the
                // arrays.
                _netN = Math.Clamp((int)p[0], 0, 2);
                for (int i = 0; i < _netN; i++)
                {
                    _netV[i] = Math.Clamp((int)p[1 + i * 4], 0, N - 1);
                    _netP[i] = new V(p[2 + i * 4], p[3 + i * 4], p[4 + i * 4]);
                }
                _netCenter = new V(p[9], p[10], p[11]);
                _hasCenter = true;
            }
        }

        /// <summary>
        /// On a fresh pin, the last target is the particle's current spot, so it slides from there
        /// toward the target across substeps.
        /// </summary>
        void SetPin(int v, V target)
        {
            if (!_pinned[v])
            {
                _pinned[v] = true;
                _pinLast[v] = _p[v];
            }
            _pin[v] = target;
        }

        /// <summary>
        /// Rebuilds cloth pins each frame. Pins that are no longer wanted are dropped first, then
        /// the wanted ones get targets.
        /// </summary>
        void UpdateClothPins()
        {
            if (HasPole) return;
            Array.Clear(_keep, 0, N);
            if (Local)
            {
                if (_hung)
                {
                    _keep[0] = true;
                    _keep[NX - 1] = true;
                }
                foreach (Hold h in Holds)
                    if (h.Vertex >= 0) _keep[h.Vertex] = true;
                for (int i = 0; i < N; i++)
                    if (_pinned[i] && !_keep[i]) _pinned[i] = false;

                if (_hung)
                {
                    SetPin(0, _hungA);
                    SetPin(NX - 1, _hungB);
                }
                foreach (Hold h in Holds)
                    if (h.Vertex >= 0)
                    {
                        Transform palm = FlagMod.Palm(h.Hand);
                        // Held particles follow a point 3 cm in front of the palm.
                        if (palm != null) SetPin(h.Vertex, V.From(palm.position + palm.forward * 0.03f));
                    }
            }
            else
            {
                for (int i = 0; i < _netN; i++) _keep[_netV[i]] = true;
                for (int i = 0; i < N; i++)
                    if (_pinned[i] && !_keep[i]) _pinned[i] = false;
                for (int i = 0; i < _netN; i++) SetPin(_netV[i], _netP[i]);
                // With no received pins, a drift of more than 0.8 m from the received centre moves
                // the whole cloth. _o moves too, so no velocity is added.
                if (_netN == 0 && _hasCenter)
                {
                    V d = _netCenter - _p[NY / 2 * NX + NX / 2];
                    if (d.Len > 0.8f)
                        for (int i = 0; i < N; i++)
                        {
                            _p[i] = _p[i] + d;
                            _o[i] = _o[i] + d;
                        }
                }
            }
        }

        /// <summary>
        /// Advances the cloth by one frame, clamped to 1/30 s and split into substeps of about 1/90
        /// s. For dt = 1/60, ceil(1.5) = 2 substeps of 1/120 s. The pole top, the pole axis and the
        /// pins are interpolated over those substeps by the fraction f.
        /// </summary>
        public void Tick(float dt, V wind, float time)
        {
            if (dt <= 0) return;
            if (dt > 1f / 30f) dt = 1f / 30f;

            V top = default(V);
            V axis = default(V);
            if (HasPole)
            {
                top = V.From(_t.TransformPoint(new Vector3(PoleR, PoleLen - Top, 0)));
                axis = V.From(_t.up);
                if (_first)
                {
                    _lastTop = top;
                    _lastAxis = axis;
                }
            }

            // Must run before the first-frame copy so _pinLast starts at this frame's targets.
            UpdateClothPins();

            if (_first)
            {
                Array.Copy(_pin, _pinLast, N);
                _first = false;
            }

            // Ground probe every 0.2 s, from 0.4 m above the centre particle down 6 m, ignoring
            // triggers and this flag's own colliders. A miss restores -1000.
            if (time >= _nextGround)
            {
                _nextGround = time + 0.2f;
                V c = _p[NY / 2 * NX + NX / 2];
                RaycastHit hit;
                _groundY = Physics.Raycast(c.U + Vector3.up * 0.4f, Vector3.down, out hit, 6f, ~0, QueryTriggerInteraction.Ignore)
                    && !IsMine(hit.collider)
                    ? hit.point.y
                    : -1000f;
            }
            // Scales wind by roughly 0.55 to 1.45 over time.
            float gust = 0.55f + 0.9f * Mathf.PerlinNoise(time * 0.7f, _seed);
            V w = wind * gust;

            int steps = Math.Max(1, (int)Mathf.Ceil(dt * 90f));
            float h = dt / steps;
            for (int s = 1; s <= steps; s++)
            {
                float f = s / (float)steps;
                Step(h, f, V.Lerp(_lastTop, top, f), V.Lerp(_lastAxis, axis, f), w);
            }
            _lastTop = top;
            _lastAxis = axis;
            // This frame's targets become the next frame's starting point.
            Array.Copy(_pin, _pinLast, N);

            WriteVerts();
            _mesh.vertices = _verts;
            RefreshMesh();
        }

        /// <summary>
        /// True when the collider is one of this flag's own.
        /// </summary>
        bool IsMine(Collider c)
        {
            foreach (Collider x in Colliders)
                if (x == c) return true;
            return false;
        }

        /// <summary>
        /// One substep: gravity plus aerodynamic forces, Verlet integration with floor contact,
        /// then Iters constraint passes. Pinned particles are reapplied after each pass so they
        /// stay put.
        /// </summary>
        void Step(float h, float f, V top, V axis, V wind)
        {
            for (int i = 0; i < N; i++)
                _acc[i] = new V(0, -9.81f, 0);

            float invH = 1f / h;
            for (int j = 0; j < NY - 1; j++)
                for (int i = 0; i < NX - 1; i++)
                {
                    int a = j * NX + i;
                    int b = a + 1;
                    int c = a + NX;
                    int d = c + 1;
                    Aero(a, b, c, wind, invH);
                    Aero(b, d, c, wind, invH);
                }

            float h2 = h * h;
            // The floor sits 1.2 cm above the ground hit. With no hit it lies far below.
            float floor = _groundY + 0.012f;

            for (int i = 0; i < N; i++)
            {
                if (_pinned[i]) continue;
                V tmp = _p[i];
                // Keeps 99.5% of the implied velocity, a light damping, and adds acceleration
                // times h².
                _p[i] = tmp + (tmp - _o[i]) * 0.995f + _acc[i] * h2;
                _o[i] = tmp;
                if (_p[i].y < floor)
                {
                    _p[i].y = floor;
                    // Moving _o 60% toward _p and onto the floor removes vertical velocity and
                    // keeps 40% of horizontal velocity, acting as friction.
                    _o[i] = V.Lerp(_o[i], _p[i], 0.6f);
                    _o[i].y = floor;
                }
            }

            Pin(f, top, axis);

            for (int it = 0; it < Iters; it++)
            {
                for (int i = 0; i < _ca.Length; i++)
                {
                    int a = _ca[i];
                    int b = _cb[i];
                    V d = _p[b] - _p[a];
                    float len = d.Len;
                    if (len < 1e-6f) continue;
                    // Fraction of the current length that is excess. For example, len 0.05 and
                    // rest 0.04 give k = 0.2. Two free ends each move 0.005, closing the 0.01 gap.
                    float k = (len - _cl[i]) / len;
                    bool pa = _pinned[a];
                    bool pb = _pinned[b];
                    // A pinned end never moves. If one end is pinned, the other takes the whole
                    // correction.
                    if (pa && pb) continue;
                    if (pa) _p[b] = _p[b] - d * k;
                    else if (pb) _p[a] = _p[a] + d * k;
                    else
                    {
                        V c = d * (0.5f * k);
                        _p[a] = _p[a] + c;
                        _p[b] = _p[b] - c;
                    }
                }
                Pin(f, top, axis);
            }
        }

        /// <summary>
        /// Forces pinned particles to their targets and sets _o equal to _p, so pinning never feeds
        /// velocity into the integration. On a pole, the left column is spaced dz down the axis
        /// from the top point.
        /// </summary>
        void Pin(float f, V top, V axis)
        {
            if (HasPole)
            {
                float dz = ClothH / (NY - 1);
                for (int j = 0; j < NY; j++)
                {
                    int k = j * NX;
                    _p[k] = top - axis * (j * dz);
                    _o[k] = _p[k];
                }
            }
            else
            {
                for (int i = 0; i < N; i++)
                    if (_pinned[i])
                    {
                        _p[i] = V.Lerp(_pinLast[i], _pin[i], f);
                        _o[i] = _p[i];
                    }
            }
        }

        /// <summary>
        /// Wind force on one triangle. Velocity is the mean displacement of its three corners
        /// divided by h. Because vn·|vn| changes sign along with the normal, the force does not
        /// depend on the triangle's winding.
        /// </summary>
        void Aero(int a, int b, int c, V wind, float invH)
        {
            V p0 = _p[a];
            V cross = V.Cross(_p[b] - p0, _p[c] - p0);
            float a2 = cross.Len;
            // Degenerate triangles are skipped so the normalization cannot divide by zero.
            if (a2 < 1e-9f) return;
            float area = a2 * 0.5f;
            cross = cross * (1f / a2);

            V v = (p0 - _o[a] + (_p[b] - _o[b]) + (_p[c] - _o[c])) * (invH / 3f);
            V rel = wind - v;
            float vn = V.Dot(cross, rel);
            V vt = rel - cross * vn;
            // Quadratic drag along the normal plus a weaker drag along the surface; the force is
            // capped at 200 and added whole to each corner.
            V f = (cross * (vn * Math.Abs(vn)) + vt * (0.08f * vt.Len)) * (_aero * area);
            float m = f.Len;
            if (m > 200f) f = f * (200f / m);
            _acc[a] = _acc[a] + f;
            _acc[b] = _acc[b] + f;
            _acc[c] = _acc[c] + f;
        }

        // Simulation positions are world-space; the mesh gets them in the
        // flag's local space, once for each side of the cloth.
        void WriteVerts()
        {
            // The matrix is applied by hand as an affine point transform, so translation is
            // included.
            Matrix4x4 m = _t.worldToLocalMatrix;
            for (int i = 0; i < N; i++)
            {
                V w = _p[i];
                Vector3 v;
                v.x = m.m00 * w.x + m.m01 * w.y + m.m02 * w.z + m.m03;
                v.y = m.m10 * w.x + m.m11 * w.y + m.m12 * w.z + m.m13;
                v.z = m.m20 * w.x + m.m21 * w.y + m.m22 * w.z + m.m23;
                _verts[i] = v;
                _verts[N + i] = v;
            }
        }

        /// <summary>
        /// The back copy's reversed winding gives it opposite normals, so each side is lit as
        /// facing out. Tangents are computed after normals because they use them. Bounds follow the
        /// moving cloth for culling.
        /// </summary>
        void RefreshMesh()
        {
            _mesh.RecalculateNormals();
            _mesh.RecalculateTangents();
            _mesh.RecalculateBounds();
        }

        /// <summary>
        /// Mesh and material assets are not destroyed with the GameObject, so they are destroyed
        /// separately. Clearing Root makes Alive false.
        /// </summary>
        public void Destroy()
        {
            Holds.Clear();
            if (Root != null) UnityEngine.Object.Destroy(Root);
            Root = null;
            if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
            foreach (Material m in _mats)
                if (m != null) UnityEngine.Object.Destroy(m);
            _mats.Clear();
        }
    }
}
