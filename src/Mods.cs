/*
 * Turns each subfolder next to the plugin assembly that holds an instrument.json into a grabbable
 * valuable that plays a looping sound and animates while held. Update waits until the game's
 * valuable presets are filled in, then FindTemplate picks a plain tiny valuable prefab to clone.
 * Register validates the JSON, hides the clone's meshes and builds new part meshes, a palette
 * material, a value range and an audio clip, then registers the clone through REPOLib. Register
 * fills the parallel per-part arrays of an InstrumentPlayer on each clone, and the player reads
 * them every frame to start and stop the sound and move the parts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using Newtonsoft.Json;
using REPOLib.Modules;
using UnityEngine;

namespace VelriRel
{
    /// <summary>
    /// One movable piece of an instrument as read from JSON; the float arrays hold xyz triples
    /// (vertices, normals, pivot, slide, rotate) or uv pairs, and parent is an earlier part's index
    /// or -1 for a part under the mesh root.
    /// </summary>
    public class InstrumentPart
    {
        public string name;
        public float[] vertices;
        public int[] triangles;
        public float[] normals;
        public float[] uv;
        /// <summary>
        /// Local position under the parent part, and also the rest position the player snaps back
        /// to.
        /// </summary>
        public float[] pivot;
        public int parent;
        /// <summary>
        /// Peak offset from pivot, scaled each frame by a sine wave of slidePeriod seconds; a
        /// period of zero or less keeps the part at pivot.
        /// </summary>
        public float[] slide;
        public float slidePeriod;
        /// <summary>
        /// Peak Euler angles in degrees, driven the same way by rotatePeriod.
        /// </summary>
        public float[] rotate;
        public float rotatePeriod;
        /// <summary>
        /// Fraction of a cycle added to the wave argument and shared by slide and rotate; 0.25
        /// starts the wave at its peak.
        /// </summary>
        public float phase;
        /// <summary>
        /// Clamps the wave to zero or above, so the part moves only one way from rest and sits at
        /// rest for half of each cycle.
        /// </summary>
        public bool press;
        /// <summary>
        /// The part is shown only while the instrument is held.
        /// </summary>
        public bool hideIdle;
    }

    /// <summary>
    /// Root of instrument.json; Register requires a name, 1 to 64 parts, a non-empty palette, a
    /// sound path, valueMin above zero and valueMax not below valueMin.
    /// </summary>
    public class InstrumentData
    {
        public string name;
        public float valueMin;
        public float valueMax;
        public string sound;
        /// <summary>
        /// Each entry is an RGB triple that becomes one texel of the palette texture; every entry
        /// needs at least three numbers or indexing throws.
        /// </summary>
        public int[][] palette;
        public InstrumentPart[] parts;
    }

    /// <summary>
    /// Drives one spawned instrument; all arrays are indexed by part and filled by Register to the
    /// same length.
    /// </summary>
    public sealed class InstrumentPlayer : MonoBehaviour
    {
        public Transform[] parts;
        public Vector3[] home;
        public Vector3[] slide;
        public Vector3[] rotate;
        public float[] slidePeriod;
        public float[] rotatePeriod;
        public float[] phase;
        public bool[] press;
        public bool[] hideIdle;

        /// <summary>
        /// Both lookups use the same GameObject, so an AudioSource must be present or Awake throws.
        /// </summary>
        private PhysGrabObject grab;
        private AudioSource source;
        /// <summary>
        /// Seconds since the last grab or release, reset on each change so every wave restarts at
        /// its phase.
        /// </summary>
        private float time;
        private bool wasHeld;

        private void Awake()
        {
            grab = GetComponent<PhysGrabObject>();
            source = GetComponent<AudioSource>();
            // A mixer group set in Register is kept; this only covers a source that still has
            // none.
            if (source.outputAudioMixerGroup == null && AudioManager.instance != null)
                source.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
        }

        /// <summary>
        /// Returns sin(2π(time/period + phase)); with period 2 and phase 0, time 0.5 gives 1 and
        /// time 1.5 gives -1, or 0 when press is set.
        /// </summary>
        private float Wave(int i, float period)
        {
            if (period <= 0f)
                return 0f;
            var raw = Mathf.Sin(Mathf.PI * 2f * (time / period + phase[i]));
            return press[i] ? Mathf.Max(0f, raw) : raw;
        }

        private void Update()
        {
            // Held means at least one player is in playerGrabbing.
            var held = grab != null && grab.playerGrabbing != null && grab.playerGrabbing.Count > 0;
            if (held && !source.isPlaying)
                source.Play();
            else if (!held && source.isPlaying)
                source.Stop();

            // On every grab or release edge, hidden parts are toggled and every part snaps back to
            // pivot with no rotation, so a released instrument rests in its home pose.
            if (held != wasHeld)
            {
                time = 0f;
                wasHeld = held;
                for (var i = 0; i < parts.Length; i++)
                {
                    if (hideIdle[i])
                        parts[i].gameObject.SetActive(held);
                    parts[i].localPosition = home[i];
                    parts[i].localRotation = Quaternion.identity;
                }
            }
            // While released nothing moves, so the rest pose set above stays.
            if (!held)
            {
                return;
            }
            time += Time.deltaTime;
            for (var i = 0; i < parts.Length; i++)
            {
                parts[i].localPosition = home[i] + slide[i] * Wave(i, slidePeriod[i]);
                // The rotation replaces rather than adds to the rest rotation, which is always
                // identity.
                parts[i].localRotation = Quaternion.Euler(rotate[i] * Wave(i, rotatePeriod[i]));
            }
        }
    }

    [BepInPlugin("local.velrirel.zendavo", "Sylarex Instruments", "2.0.0")]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInProcess("REPO.exe")]
    public sealed class ZendaVoPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Component type names allowed on a template even though they contain "Valuable"; any
        /// other such name marks a prefab as having special behaviour.
        /// </summary>
        private static readonly HashSet<string> Generic = new HashSet<string>
        {
            "ValuableObject",
            "ValuableDiscover",
            "ValuableDiscoverGraphic",
            "MapValuable",
            "ValuablePropSwitch",
        };

        /// <summary>
        /// Directory of the plugin DLL; its subfolders are scanned for instruments.
        /// </summary>
        private string root;
        /// <summary>
        /// Set before any work, so registration runs at most once even when the template search
        /// fails.
        /// </summary>
        private bool done;

        private void Awake()
        {
            root = Path.GetDirectoryName(typeof(ZendaVoPlugin).Assembly.Location);
        }

        private void Update()
        {
            if (done || ValuablePresets.AllValuablePresets.Count == 0)
                return;
            done = true;

            GameObject template;
            try
            {
                template = FindTemplate();
            }
            catch (Exception error)
            {
                Logger.LogError("Instruments not registered: " + error);
                return;
            }

            // Clones are parented to this inactive object, so they stay inactive as prefabs;
            // DontDestroyOnLoad keeps them across scene loads.
            var holder = new GameObject("Sylarex Instrument Prefabs");
            holder.SetActive(false);
            DontDestroyOnLoad(holder);

            // Each folder is registered on its own; a failure is logged and the rest still load.
            foreach (var folder in Directory.GetDirectories(root))
            {
                if (!File.Exists(Path.Combine(folder, "instrument.json")))
                    continue;
                try
                {
                    Register(template, holder.transform, folder);
                }
                catch (Exception error)
                {
                    Logger.LogError("Instrument in " + Path.GetFileName(folder) + " not registered: " + error);
                }
            }
        }

        /// <summary>
        /// Walks the tiny lists of all presets and returns the first prefab with a ValuableObject
        /// whose components have no Valuable-named type outside Generic; throws when none
        /// qualifies.
        /// </summary>
        private GameObject FindTemplate()
        {
            foreach (var preset in ValuablePresets.AllValuablePresets.Values)
                foreach (var candidate in preset.tiny)
                {
                    var prefab = candidate == null ? null : candidate.Prefab;
                    if (prefab == null || prefab.GetComponent<ValuableObject>() == null)
                        continue;
                    var plain = true;
                    foreach (var component in prefab.GetComponentsInChildren<MonoBehaviour>(true))
                    {
                        // Missing scripts come back as null components and count as an empty name,
                        // which passes.
                        var typeName = component == null ? "" : component.GetType().Name;
                        if (typeName.Contains("Valuable") && !Generic.Contains(typeName))
                        {
                            plain = false;
                            break;
                        }
                    }
                    if (plain)
                        return prefab;
                }
            throw new Exception("No plain tiny valuable found to use as a physics template.");
        }

        /// <summary>
        /// Throws unless exactly three numbers are given, so pivot, slide and rotate are required
        /// for every part.
        /// </summary>
        private static Vector3 ToVector3(float[] a)
        {
            if (a == null || a.Length != 3)
                throw new Exception("Expected a 3-number vector.");
            return new Vector3(a[0], a[1], a[2]);
        }

        /// <summary>
        /// Clones the template, measures its visible size, builds the parts, fits them to that
        /// size, then sets value and sound and registers.
        /// </summary>
        private void Register(GameObject template, Transform holder, string folder)
        {
            var data = JsonConvert.DeserializeObject<InstrumentData>(File.ReadAllText(Path.Combine(folder, "instrument.json")));
            if (data == null || string.IsNullOrWhiteSpace(data.name) || data.parts == null ||
                data.parts.Length == 0 || data.parts.Length > 64 || data.palette == null || data.palette.Length == 0 ||
                data.sound == null || data.valueMin <= 0f || data.valueMax < data.valueMin)
                throw new Exception("instrument.json is incomplete.");

            var prefab = UnityEngine.Object.Instantiate(template, holder);
            prefab.name = data.name;
            Material material = null;
            Bounds bounds = new Bounds();
            var haveBounds = false;
            // Bounds are gathered in the prefab root's local space so they stay valid wherever the
            // clone is placed.
            var toLocal = prefab.transform.worldToLocalMatrix;
            // Every template renderer is disabled, but only enabled ones with a mesh add to the
            // bounds, and the first of those supplies the material.
            foreach (var renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                var filter = renderer.GetComponent<MeshFilter>();
                if (filter != null && filter.sharedMesh != null && renderer.enabled)
                {
                    var localMesh = filter.sharedMesh.bounds;
                    // Maps the renderer's local space through world space into the prefab root's
                    // space.
                    var matrix = toLocal * renderer.transform.localToWorldMatrix;
                    // Bits 0, 1 and 2 of corner pick the sign on x, y and z; corner 5 (binary 101)
                    // is (+x, -y, +z).
                    for (var corner = 0; corner < 8; corner++)
                    {
                        var world = matrix.MultiplyPoint3x4(localMesh.center + Vector3.Scale(localMesh.extents,
                            new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1)));
                        if (haveBounds)
                            bounds.Encapsulate(world);
                        else
                        {
                            // The first corner seeds a zero-size box, since a default Bounds would
                            // also enclose the origin.
                            bounds = new Bounds(world, Vector3.zero);
                            haveBounds = true;
                        }
                    }
                    if (material == null)
                        material = renderer.sharedMaterial;
                }
                renderer.enabled = false;
            }
            if (!haveBounds || material == null)
                throw new Exception("Template " + template.name + " has no visible mesh.");

            // One texel per palette entry with point filtering and clamping, so a UV picks a flat
            // colour; with 4 entries, u = 0.6 selects texel 2.
            var palette = new Texture2D(data.palette.Length, 1, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
            };
            for (var i = 0; i < data.palette.Length; i++)
                palette.SetPixel(i, 0, new Color32((byte)data.palette[i][0], (byte)data.palette[i][1], (byte)data.palette[i][2], 255));
            palette.Apply();

            var instrumentMaterial = new Material(material) { name = data.name };
            // Texture slots whose names look like a base colour map get the palette and all others
            // are cleared, so the template's other maps don't show through.
            foreach (var property in instrumentMaterial.GetTexturePropertyNames())
            {
                var lower = property.ToLowerInvariant();
                instrumentMaterial.SetTexture(property, lower.Contains("main") || lower.Contains("albedo") || lower.Contains("base") || lower.Contains("diffuse") ? palette : null);
            }
            // Tint colours go to white so palette colours show unchanged.
            foreach (var color in new[] { "_Color", "_BaseColor", "_AlbedoColor" })
                if (instrumentMaterial.HasProperty(color))
                    instrumentMaterial.SetColor(color, Color.white);
            instrumentMaterial.DisableKeyword("_EMISSION");

            // Parent of all root parts; it is moved, turned and scaled below to fill the
            // template's bounds.
            var visual = new GameObject(data.name + " Mesh");
            visual.transform.SetParent(prefab.transform, false);
            var count = data.parts.Length;
            var transforms = new Transform[count];
            var player = prefab.AddComponent<InstrumentPlayer>();
            player.parts = transforms;
            player.home = new Vector3[count];
            player.slide = new Vector3[count];
            player.rotate = new Vector3[count];
            player.slidePeriod = new float[count];
            player.rotatePeriod = new float[count];
            player.phase = new float[count];
            player.press = new bool[count];
            player.hideIdle = new bool[count];
            Mesh baseMesh = null;
            for (var i = 0; i < count; i++)
            {
                var spec = data.parts[i];
                // A parent must be an earlier part, so transforms[spec.parent] already exists when
                // it is read.
                if (spec.parent >= i || spec.parent < -1)
                    throw new Exception("Part " + i + " has an invalid parent.");
                var obj = new GameObject(data.name + " " + spec.name);
                obj.transform.SetParent(spec.parent < 0 ? visual.transform : transforms[spec.parent], false);
                var mesh = BuildMesh(spec, data.name + " " + spec.name);
                // Part 0's mesh is the size reference for scaling the whole model.
                if (i == 0)
                    baseMesh = mesh;
                obj.AddComponent<MeshFilter>().sharedMesh = mesh;
                obj.AddComponent<MeshRenderer>().sharedMaterial = instrumentMaterial;
                transforms[i] = obj.transform;
                player.home[i] = ToVector3(spec.pivot);
                player.slide[i] = ToVector3(spec.slide);
                player.rotate[i] = ToVector3(spec.rotate);
                player.slidePeriod[i] = spec.slidePeriod;
                player.rotatePeriod[i] = spec.rotatePeriod;
                player.phase[i] = spec.phase;
                player.press[i] = spec.press;
                player.hideIdle[i] = spec.hideIdle;
                obj.transform.localPosition = player.home[i];
                if (spec.hideIdle)
                    obj.SetActive(false);
            }

            // The model's y axis is turned onto the template's longest axis (ties prefer y, then
            // x) and scaled so part 0's height matches it; bounds 0.1×0.3×0.1 with a 1.5-tall base
            // mesh give no rotation and scale 0.2.
            var size = bounds.size;
            var major = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
            visual.transform.localPosition = bounds.center;
            visual.transform.localRotation = (major == size.y) ? Quaternion.identity :
                (major == size.x) ? Quaternion.Euler(0f, 0f, 90f) : Quaternion.Euler(90f, 0f, 0f);
            visual.transform.localScale = Vector3.one * (major / baseMesh.bounds.size.y);

            var valuable = prefab.GetComponent<ValuableObject>();
            // A new Value asset per instrument carries the JSON range in place of the template's
            // preset.
            var value = ScriptableObject.CreateInstance<Value>();
            value.valueMin = data.valueMin;
            value.valueMax = data.valueMax;
            value.name = "Value - " + data.name;
            valuable.valuePreset = value;

            // Looping 3D sound that does not start on its own; InstrumentPlayer starts and stops
            // it on grab and release.
            var audio = prefab.AddComponent<AudioSource>();
            audio.clip = LoadWav(SafePath(folder, data.sound), data.name);
            audio.loop = true;
            audio.playOnAwake = false;
            audio.spatialBlend = 1f;
            audio.volume = 0.8f;
            audio.rolloffMode = AudioRolloffMode.Linear;
            audio.minDistance = 1f;
            audio.maxDistance = 20f;
            audio.dopplerLevel = 0f;
            if (AudioManager.instance != null)
                audio.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;

            // The instrument is added only to the "Valuables - Generic" list.
            Valuables.RegisterValuable(valuable, new List<string> { "Valuables - Generic" });
            Logger.LogInfo(data.name + " registered (" + count + " parts, template " + template.name + ", shader " + instrumentMaterial.shader.name + ", length " + major.ToString("0.000") + " m).");
        }

        /// <summary>
        /// Resolves the sound path and throws for empty or rooted paths, or paths that resolve
        /// outside the folder such as "../x.wav"; the prefix test ignores case.
        /// </summary>
        private static string SafePath(string folder, string relative)
        {
            if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative))
                throw new Exception("Sound must be a relative path.");
            // Trailing separators are trimmed and one is added back, so a sibling folder such as
            // "drum2" doesn't pass as being inside "drum".
            var baseFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var full = Path.GetFullPath(Path.Combine(baseFull, relative));
            if (!full.StartsWith(baseFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new Exception("Sound must be inside the instrument folder.");
            return full;
        }

        /// <summary>
        /// Builds a mesh from flat arrays; the vertex count is vertices.Length / 3 with leftover
        /// floats ignored, capped at 65000, and triangle indices are range-checked and then used as
        /// given.
        /// </summary>
        private static Mesh BuildMesh(InstrumentPart data, string name)
        {
            var count = data.vertices == null ? 0 : data.vertices.Length / 3;
            if (count == 0 || count > 65000 || data.normals == null || data.normals.Length != count * 3 ||
                data.uv == null || data.uv.Length != count * 2 || data.triangles == null || data.triangles.Length % 3 != 0)
                throw new Exception("Malformed mesh: " + name);
            foreach (var index in data.triangles)
                if (index < 0 || index >= count)
                    throw new Exception("Bad triangle index in " + name);
            var vertices = new Vector3[count];
            var normals = new Vector3[count];
            var uv = new Vector2[count];
            for (var i = 0; i < count; i++)
            {
                vertices[i] = new Vector3(data.vertices[i * 3], data.vertices[i * 3 + 1], data.vertices[i * 3 + 2]);
                normals[i] = new Vector3(data.normals[i * 3], data.normals[i * 3 + 1], data.normals[i * 3 + 2]);
                uv[i] = new Vector2(data.uv[i * 2], data.uv[i * 2 + 1]);
            }
            var mesh = new Mesh { name = name, vertices = vertices, normals = normals, uv = uv, triangles = data.triangles };
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Reads a RIFF/WAVE file chunk by chunk from offset 12 and returns a mono clip from the
        /// first data chunk; only the first letters of the RIFF and WAVE tags are checked.
        /// </summary>
        private static AudioClip LoadWav(string path, string name)
        {
            var raw = File.ReadAllBytes(path);
            if (raw.Length < 44 || raw[0] != 'R' || raw[8] != 'W')
                throw new Exception(Path.GetFileName(path) + " is not a WAV file.");
            var i = 12;
            var rate = 0;
            var channels = 0;
            var bits = 0;
            while (i + 8 <= raw.Length)
            {
                var id = Encoding.ASCII.GetString(raw, i, 4);
                var size = BitConverter.ToInt32(raw, i + 4);
                if (size < 0)
                    break;
                if (id == "fmt ")
                {
                    // Offsets 10, 12 and 22 are the channel count, sample rate and bit depth
                    // fields inside the fmt chunk's payload.
                    channels = BitConverter.ToInt16(raw, i + 10);
                    rate = BitConverter.ToInt32(raw, i + 12);
                    bits = BitConverter.ToInt16(raw, i + 22);
                }
                else if (id == "data")
                {
                    // A "fmt " chunk must come before "data"; otherwise channels and bits are
                    // still 0 and the file is rejected.
                    if (channels != 1 || bits != 16 || rate <= 0 || size <= 0 || i + 8 + size > raw.Length)
                        throw new Exception("Sound must be 16-bit mono PCM.");
                    // Each pair of bytes is one signed 16-bit sample, scaled to the range -1 to
                    // just under 1.
                    var samples = new float[size / 2];
                    for (var n = 0; n < samples.Length; n++)
                        samples[n] = BitConverter.ToInt16(raw, i + 8 + n * 2) / 32768f;
                    var clip = AudioClip.Create(name, samples.Length, 1, rate, false);
                    clip.SetData(samples, 0);
                    return clip;
                }
                // Chunks are padded to an even length, so a 17-byte chunk advances 8 + 17 + 1 = 26
                // bytes.
                i += 8 + size + (size & 1);
            }
            throw new Exception(Path.GetFileName(path) + " has no audio data.");
        }
    }
}
