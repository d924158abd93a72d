/*
 * Builds a new enemy prefab by cloning an existing enemy prefab from the game's resources,
 * stripping its behaviour, animation and visuals, and retuning its parent, health, rigidbody,
 * collider and particle settings. Build is the entry point: it fills the Sounds holders first,
 * then BuildModel decodes an embedded binary mesh pack through LoadMeshes, creates materials from
 * an embedded atlas through MakeMaterials, and assembles a part hierarchy from ModelLayout via
 * MakePart. The static Materials array, the rail and chute meshes and their material ids are
 * filled as a side effect, so MatsFor and MakePart only work after Build has run. Last, a light, a
 * silent looping audio source and a PinceAI component are attached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Pince
{
    internal static class PrefabBuilder
    {
        /// <summary>
        /// Slot indices into the Materials array as filled by MakeMaterials; material ids stored in
        /// the mesh pack are read against these slots.
        /// </summary>
        internal const int M_LACQ = 0, M_METAL = 1, M_NEON = 2, M_BULB = 3,
                           M_COIL = 4, M_DARK = 5, M_GOLD = 6, M_CHROME = 7;

        // The head is its own part, scaled up by this factor.
        internal const float HeadScale = 1.6f;

        /// <summary>
        /// Assigned by BuildModel from the loaded pack and left null until Build has run.
        /// </summary>
        internal static Mesh RailMesh, ChuteMesh;
        internal static int[] RailMats, ChuteMats;
        /// <summary>
        /// Shared by MatsFor, so every renderer built through MakePart uses the same eight material
        /// instances.
        /// </summary>
        internal static Material[] Materials;

        public static GameObject Build()
        {
            var src = Resource.Load<GameObject>("Enemies/Enemy - Valuable Thrower");
            if (src == null) throw new Exception("Vanilla prefab 'Enemies/Enemy - Valuable Thrower' not found");

            // The edits below are made on this copy under Plugin.Holder, so the loaded original
            // keeps its own components.
            var prefab = UnityEngine.Object.Instantiate(src, Plugin.Holder.transform);
            prefab.name = "Enemy - Pince";

            var enable = prefab.transform.Find("Enable");
            var ctrlT = enable.Find("Controller");
            var rbT = enable.Find("Rigidbody");
            var visT = enable.Find("Visuals");
            if (ctrlT == null || rbT == null || visT == null)
                throw new Exception("Unexpected Rugrat hierarchy (game update?)");

            // Sounds are gathered before anything is stripped; CollectSounds handles its own
            // exceptions, so a sound problem does not stop the build.
            CollectSounds();

            // DestroyImmediate removes these at once rather than at frame end, so the returned
            // prefab no longer carries the old behaviour or animation.
            Kill(ctrlT.GetComponent<EnemyValuableThrower>());
            Kill(visT.GetComponent<EnemyValuableThrowerAnim>());
            Kill(visT.GetComponent<Animator>());

            var vision = visT.Find("Vision Transform");
            var strip = new List<GameObject>();
            // Children are listed first and destroyed afterwards, because destroying while
            // enumerating the transform would change the list being walked; only the vision
            // transform survives and is repositioned later.
            foreach (Transform t in visT) if (t != vision) strip.Add(t.gameObject);
            var plane = prefab.transform.Find("Plane");
            if (plane) strip.Add(plane.gameObject);
            foreach (var g in strip) UnityEngine.Object.DestroyImmediate(g);

            var parent = prefab.GetComponent<EnemyParent>();
            parent.enemyName = "Pince";
            parent.enemyNameLocalized = null;
            // The config value is shifted down by one and clamped to the three difficulty values:
            // 1 gives 0, 3 gives 2, and 0 or 7 clamp to 0 and 2.
            parent.difficulty = (EnemyParent.Difficulty)Mathf.Clamp(Plugin.CfgDifficulty.Value - 1, 0, 2);
            parent.SpawnedTimeMin = 240f; parent.SpawnedTimeMax = 360f;
            parent.DespawnedTimeMin = 90f; parent.DespawnedTimeMax = 150f;

            var ctrl = ctrlT.GetComponent<Enemy>();
            ctrl.Type = EnemyType.Medium;
            var health = ctrlT.GetComponent<EnemyHealth>();
            health.health = Plugin.CfgHealth.Value;
            health.objectHurtStun = false;
            health.spawnValuable = true;

            var rb = rbT.GetComponent<EnemyRigidbody>();
            rb.gravity = false;
            // Idle and chase use the same speeds, warp distances and rotation speeds, so movement
            // does not change between the two states.
            rb.positionSpeedIdle = 6f; rb.positionSpeedChase = 6f;
            rb.distanceWarpIdle = 2.5f; rb.distanceWarpChase = 2.5f;
            rb.rotationSpeedIdle = 0.5f; rb.rotationSpeedChase = 0.5f;

            var col = rbT.Find("Collider");
            if (col)
            {
                // The collider's transform is reset so the capsule sizes below apply unscaled
                // around the rigidbody origin.
                col.localScale = Vector3.one;
                col.localPosition = Vector3.zero;
                col.localRotation = Quaternion.identity;
                var cc = col.GetComponent<CapsuleCollider>();
                // Direction 0 is the X axis, giving a capsule 0.5 long with radius 0.15 lying
                // sideways.
                if (cc) { cc.direction = 0; cc.radius = 0.15f; cc.height = 0.5f; cc.center = Vector3.zero; }
                else Plugin.Log.LogError("Pince: Rugrat collider is not a capsule.");
            }
            var com = new GameObject("Center of Mass").transform;
            com.SetParent(rbT, false);
            com.localPosition = Vector3.zero;

            var particles = prefab.transform.Find("Particles");
            if (particles)
            {
                var pink = new Color(1f, 0.3f, 0.8f);
                var violet = new Color(0.35f, 0.15f, 0.55f);
                foreach (var ps in particles.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = ps.main;
                    // The two-colour MinMaxGradient makes each particle start at a random colour
                    // between pink and violet; the main module writes through to its system.
                    main.startColor = new ParticleSystem.MinMaxGradient(pink, violet);
                }
            }

            var visuals = BuildModel(visT);
            // Points EnemyHealth at the new model instead of the visuals stripped above.
            health.meshParent = visuals;

            // Lowers the vision point by 0.2, moves it 0.2 forward and pitches it 30 degrees so
            // its forward axis tilts downward.
            if (vision) { vision.localPosition = new Vector3(0f, -0.2f, 0.2f); vision.localRotation = Quaternion.Euler(30, 0, 0); }

            // A shadowless pink lamp just below the model's origin.
            var spot = new GameObject("Pince Spot");
            spot.transform.SetParent(visuals, false);
            spot.transform.localPosition = new Vector3(0f, -0.35f, 0f);
            var glow = spot.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(1f, 0.35f, 0.85f);
            glow.range = 7f;
            glow.intensity = 1.6f;
            glow.shadows = LightShadows.None;

            var music = new GameObject("Pince Music");
            music.transform.SetParent(visuals, false);
            // No clip is set and volume is 0, so this source stays silent until other code assigns
            // a clip and raises the volume; linear rolloff keeps it full inside 2 units and fades
            // it to nothing at 26.
            var mus = music.AddComponent<AudioSource>();
            mus.playOnAwake = false;
            mus.loop = true;
            mus.spatialBlend = 1f;
            mus.rolloffMode = AudioRolloffMode.Linear;
            mus.minDistance = 2f; mus.maxDistance = 26f;
            mus.dopplerLevel = 0f;
            mus.volume = 0f;

            ctrlT.gameObject.AddComponent<PinceAI>();
            return prefab;
        }

        static void Kill(Component c) { if (c != null) UnityEngine.Object.DestroyImmediate(c); }

        /// <summary>
        /// Returns null when the prefab is not found or holds no such component; inactive children
        /// are searched too.
        /// </summary>
        static T AnimOf<T>(string path) where T : Component
        {
            var prefab = Resource.Load<GameObject>(path);
            if (!prefab) return null;
            return prefab.GetComponentInChildren<T>(true);
        }

        // Loads the machine's own sounds, then borrows a few from other
        // enemies' prefabs.
        static void CollectSounds()
        {
            try
            {
                var gameplay = AudioManager.AudioType.Gameplay;
                // Each assignment runs in order, so an exception in one leaves every later sound
                // in this block unset.
                Sounds.Music = Sounds.Make("Music", gameplay, 0.45f, 1.0f, 0f, "music.wav");
                Sounds.Beep = Sounds.Make("Beep", gameplay, 0.7f, 1.0f, 0f, "beep.wav");
                Sounds.Drop = Sounds.Make("Drop", gameplay, 0.8f, 1.0f, 0.04f, "drop.wav");
                Sounds.Lift = Sounds.Make("Lift", gameplay, 0.8f, 1.0f, 0.04f, "lift.wav");
                Sounds.Grab = Sounds.Make("Grab", gameplay, 0.9f, 1.0f, 0.06f, "grab.wav");
                Sounds.Miss = Sounds.Make("Miss", gameplay, 0.75f, 1.0f, 0f, "miss.wav");
                Sounds.Win = Sounds.Make("Win", gameplay, 0.75f, 1.0f, 0f, "win.wav");
                Sounds.PowerDown = Sounds.Make("PowerDown", gameplay, 0.85f, 1.0f, 0f, "powerdown.wav");
                Sounds.PowerUp = Sounds.Make("PowerUp", gameplay, 0.75f, 1.0f, 0f, "powerup.wav");
                Sounds.Zap = Sounds.Make("Zap", gameplay, 0.85f, 1.0f, 0.08f, "zap.wav");

                // Each borrowed sound is assigned only when its source prefab and component are
                // found; otherwise that sound keeps its previous value.
                var bang = AnimOf<EnemyBangAnim>("Enemies/Enemy - Bang");
                if (bang) Sounds.Death = bang.soundDeathSFX;
                var bowtie = AnimOf<EnemyBowtieAnim>("Enemies/Enemy - Bowtie");
                if (bowtie) Sounds.DeathSpark = bowtie.despawnSparkSound;
                var beamer = AnimOf<EnemyBeamerAnim>("Enemies/Enemy - Beamer");
                if (beamer) { Sounds.Stun = beamer.soundStunIntro; Sounds.StunOutro = beamer.soundStunOutro; }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not prepare sounds: " + e.Message);
            }
        }

        static Transform BuildModel(Transform vis)
        {
            var parts = LoadMeshes(Resource.Embedded("Pince.pince.mesh"));
            Materials = MakeMaterials();

            var model = new GameObject("PinceModel").transform;
            model.SetParent(vis, false);
            model.localPosition = Vector3.zero;

            var made = new Dictionary<string, Transform>();
            // ModelLayout.Parts must list each parent before its children and no parent may be
            // detached, or made[parentName] throws. Each local offset is its pivot minus the
            // parent's pivot: a pivot of (0,1,0) under a parent at (0,0.5,0) lands at (0,0.5,0).
            for (int i = 0; i < ModelLayout.Parts.Length; i++)
            {
                var name = ModelLayout.Parts[i];
                if (Array.IndexOf(ModelLayout.Detached, name) >= 0) continue;
                var parentName = ModelLayout.Parents[i];
                var parent = string.IsNullOrEmpty(parentName) ? model : made[parentName];
                var origin = string.IsNullOrEmpty(parentName) ? Vector3.zero
                    : ModelLayout.Pivots[Array.IndexOf(ModelLayout.Parts, parentName)];
                made[name] = MakePart(name, parts[name], Materials, parent, ModelLayout.Pivots[i] - origin);
            }

            // Scaling after the children are attached also scales their offsets and sizes by 1.6;
            // the pack and layout must contain a non-detached head part or this throws.
            made["head"].localScale = Vector3.one * HeadScale;

            // Both rail and chute must exist in the pack, or these lookups throw.
            RailMesh = parts["rail"].Mesh; RailMats = parts["rail"].MatIds;
            ChuteMesh = parts["chute"].Mesh; ChuteMats = parts["chute"].MatIds;
            return model;
        }

        /// <summary>
        /// MatIds[i] is the material slot for submesh i of Mesh.
        /// </summary>
        internal struct Part { public Mesh Mesh; public int[] MatIds; }

        internal static Transform MakePart(string name, Part p, Material[] mats, Transform parent,
                                           Vector3 localPos)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.AddComponent<MeshFilter>().sharedMesh = p.Mesh;
            // Shared mesh and materials are assigned, so parts reuse the loaded assets rather than
            // each getting its own instance.
            go.AddComponent<MeshRenderer>().sharedMaterials = MatsFor(p.MatIds);
            return go.transform;
        }

        internal static Material[] MatsFor(int[] ids)
        {
            var m = new Material[ids.Length];
            // Out-of-range ids clamp to the nearest slot: 9 becomes 7 and -1 becomes 0; Materials
            // must already be set.
            for (int i = 0; i < m.Length; i++) m[i] = Materials[Mathf.Clamp(ids[i], 0, Materials.Length - 1)];
            return m;
        }

        // The atlas texture is decoded once, and the surface recipe is
        // copied off an ordinary valuable's own material so the machine is
        // lit the way a prop is; each material then sets its own gloss,
        // metalness and emission.
        static Material[] MakeMaterials()
        {
            // The 2x2 size is a placeholder that LoadImage replaces with the image's own size.
            // Apply(true, true) rebuilds mipmaps and drops the CPU-side copy, so the texture can't
            // be read or edited afterwards.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            tex.LoadImage(Resource.Embedded("Pince.atlas.png"));
            tex.name = "Pince Atlas";
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;
            tex.Apply(true, true);
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;

            Material baseMat = null;
            var donor = Resource.Load<GameObject>("Valuables/03 Medium/Valuable Manor Vase");
            if (donor)
            {
                var mr = donor.GetComponentInChildren<MeshRenderer>(true);
                if (mr) baseMat = mr.sharedMaterial;
            }
            // Without the donor vase, materials fall back to the Standard shader with its default
            // settings.
            var shader = baseMat ? baseMat.shader : Shader.Find("Standard");

            Material Make(string n, float gloss, float metal, float emission)
            {
                // Copying the donor material carries over all of its properties and keywords; only
                // the values set below are overridden.
                var m = baseMat ? new Material(baseMat) : new Material(shader);
                m.name = n;
                m.mainTexture = tex;
                m.color = Color.white;
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", gloss);
                if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metal);
                // HasProperty guards let a shader without these properties pass through unchanged.
                // With emission 2.2 the emission colour is white times 2.2, and using the atlas as
                // emission map makes the texture's own colours glow.
                if (emission > 0f && m.HasProperty("_EmissionColor"))
                {
                    m.EnableKeyword("_EMISSION");
                    m.SetColor("_EmissionColor", Color.white * emission);
                    if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", tex);
                    m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                }
                else
                {
                    m.DisableKeyword("_EMISSION");
                    if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
                }
                m.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return m;
            }

            // Eight entries, one for each M_ constant.
            var mats = new Material[8];
            mats[M_LACQ] = Make("Pince Lacquer", 0.85f, 0.25f, 0f);
            mats[M_METAL] = Make("Pince Metal", 0.6f, 0.85f, 0f);
            // Neon, bulb and coil are emissive so they read clearly in the shade.
            mats[M_NEON] = Make("Pince Neon", 0.5f, 0f, 2.2f);
            mats[M_BULB] = Make("Pince Bulb", 0.5f, 0f, 1.6f);
            mats[M_COIL] = Make("Pince Coil", 0.5f, 0.3f, 2.5f);
            mats[M_DARK] = Make("Pince Dark", 0.3f, 0f, 0f);
            mats[M_GOLD] = Make("Pince Gold", 0.75f, 0.9f, 0f);
            mats[M_CHROME] = Make("Pince Chrome", 0.92f, 1.0f, 0f);
            return mats;
        }

        // Reads the packed model: each part has vertices, normals and uvs,
        // then one submesh per material slot.
        static Dictionary<string, Part> LoadMeshes(byte[] data)
        {
            var result = new Dictionary<string, Part>();
            using (var r = new BinaryReader(new MemoryStream(data)))
            {
                // Layout: "FMSH", mesh count, then per mesh a length-prefixed UTF-8 name, vertex
                // count, positions, normals, uvs, slot count, and per slot a material id plus a
                // length-prefixed index list; BinaryReader reads all numbers little-endian.
                if (new string(r.ReadChars(4)) != "FMSH") throw new Exception("Bad mesh data");
                int meshes = r.ReadInt32();
                for (int mi = 0; mi < meshes; mi++)
                {
                    string name = Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
                    int count = r.ReadInt32();
                    var verts = new Vector3[count];
                    var norms = new Vector3[count];
                    var uvs = new Vector2[count];
                    for (int i = 0; i < count; i++) verts[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    for (int i = 0; i < count; i++) norms[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    for (int i = 0; i < count; i++) uvs[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    int slots = r.ReadInt32();

                    var mesh = new Mesh();
                    mesh.name = "Pince " + name;
                    // Vertices are set before any triangles, since SetTriangles rejects indices
                    // beyond the vertex count; with the default 16-bit index format a part can
                    // hold at most 65535 vertices.
                    mesh.vertices = verts;
                    mesh.normals = norms;
                    mesh.uv = uvs;
                    mesh.subMeshCount = slots;
                    var ids = new int[slots];
                    for (int sub = 0; sub < slots; sub++)
                    {
                        ids[sub] = r.ReadInt32();
                        int n = r.ReadInt32();
                        var tris = new int[n];
                        for (int i = 0; i < n; i++) tris[i] = r.ReadInt32();
                        mesh.SetTriangles(tris, sub);
                    }
                    mesh.RecalculateBounds();
                    // Tangents are computed from the normals and uvs already set, so this must
                    // follow them.
                    mesh.RecalculateTangents();
                    mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    // A repeated part name overwrites the earlier entry.
                    result[name] = new Part { Mesh = mesh, MatIds = ids };
                }
            }
            return result;
        }
    }
}
