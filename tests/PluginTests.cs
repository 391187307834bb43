/*
 * Runs the ZendaVoPlugin end to end. Each test writes instrument folders beside ZendaVo.dll, fills
 * the valuable presets with a hand-built tiny valuable, adds the plug-in to a game object, steps
 * frames with Time.Step and reads what each frame printed to the console. The plug-in waits frame
 * by frame until the presets exist, tries once at that point and never again. Registered prefabs
 * are then looked up by name in the generic preset's tiny list. The presets,
 * AudioManager.instance, the console and the static list of live behaviours all outlive a test, so
 * the constructor and Dispose reset what they can.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.Audio;
using VelriRel;
using Xunit;

// A valuable script with behaviour of its own, which a template must not carry.
public sealed class ValuableEgg : MonoBehaviour
{
}

// The tests share the presets, the console and the folder beside ZendaVo.dll: one class runs them one at a time.
public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// The plug-in looks for instrument folders in its own directory, so Write puts them here and
    /// Dispose deletes them before the next test.
    /// </summary>
    private static readonly string Root = Path.GetDirectoryName(typeof(ZendaVoPlugin).Assembly.Location);
    private readonly List<string> folders = new List<string>();
    /// <summary>
    /// Component.live is static, and Time.Step updates every live behaviour whose object is active,
    /// so a loader left active would keep running in later tests; Dispose turns each one off.
    /// </summary>
    private readonly List<GameObject> loaders = new List<GameObject>();
    /// <summary>
    /// Template stores this under the generic preset key, and Registered searches its tiny list.
    /// </summary>
    private readonly LevelValuables generic = ScriptableObject.CreateInstance<LevelValuables>();

    public PluginTests()
    {
        // xUnit builds a new PluginTests for every test, but these statics survive between tests;
        // clearing them means the plug-in sees no presets until Template runs.
        ValuablePresets.AllValuablePresets.Clear();
        AudioManager.instance = null;
    }

    public void Dispose()
    {
        foreach (var loader in loaders)
            loader.SetActive(false);
        foreach (var folder in folders)
            Directory.Delete(folder, true);
    }

    [Fact]
    public void RegistersEachInstrumentOnceThePresetsExist()
    {
        // Base is the root part, Arm sits at y 1 under Base, and Tip sits at y 0.5 under Arm.
        Write("ZvBand", Instrument("Zv Band", Part("Base", -1), Part("Arm", 0, 1f), Part("Tip", 1, 0.5f)));
        // With no presets yet, the first frame logs nothing and the plug-in keeps waiting.
        Assert.Equal("", Load());

        var template = Template("Plain");
        // The template has been added, so this frame registers the instrument, along with Hand
        // Bell, which no folder here defines.
        var log = Step();
        Assert.Contains("[Info   :Sylarex Instruments] Zv Band registered (3 parts, template Plain,", log);
        Assert.Contains("Hand Bell registered", log);
        var prefab = Registered("Zv Band");
        var value = prefab.GetComponent<ValuableObject>().valuePreset;
        Assert.Equal((100f, 300f), (value.valueMin, value.valueMax));

        // The prefab's first renderer is hidden while the template's own renderer stays enabled,
        // so the prefab holds a copy rather than the template's renderer.
        var renderers = prefab.GetComponentsInChildren<MeshRenderer>(true);
        Assert.False(renderers[0].enabled);
        Assert.True(template.GetComponentsInChildren<MeshRenderer>(true)[0].enabled);
        var material = renderers[1].sharedMaterial;
        // Each palette entry becomes one pixel along the row: [255,0,0] gives (1,0,0,1) at x 0,
        // and [0,0,255] gives (0,0,1,1) at x 1; the normal map is dropped and the red tint reset
        // to white.
        var palette = (Texture2D)material.GetTexture("_MainTex");
        Assert.Equal(new Color(1f, 0f, 0f, 1f), palette.GetPixel(0, 0));
        Assert.Equal(new Color(0f, 0f, 1f, 1f), palette.GetPixel(1, 0));
        Assert.Null(material.GetTexture("_BumpMap"));
        Assert.Equal(Color.white, material.GetColor("_Color"));

        // Parts keep the JSON order. Tip's pivot of 0.5 comes out as its local position under Arm,
        // which sits at 1, so a pivot is taken relative to its parent part.
        var parts = prefab.GetComponent<InstrumentPlayer>().parts;
        var visual = parts[0].parent;
        Assert.Equal(new[] { visual, parts[0], parts[1] }, parts.Select(part => part.parent));
        Near(new Vector3(0f, 0.5f, 0f), parts[2].localPosition);
        // The template's model is 0.6 long on z and raised by 0.1; the base part is 1.5 tall.
        Near(new Vector3(0f, 0.1f, 0f), visual.localPosition);
        // Worked: 0.6 / 1.5 = 0.4 gives the scale, and the 90° turn about x lays the parts' height
        // along z.
        Near(Quaternion.Euler(90f, 0f, 0f), visual.localRotation);
        Near(Vector3.one * 0.4f, visual.localScale);
        // Wav() holds three mono samples at 8000 Hz.
        var clip = prefab.GetComponent<AudioSource>().clip;
        Assert.Equal((3, 8000), (clip.samples, clip.frequency));

        // A later frame logs nothing, so registration does not repeat.
        Assert.Equal("", Step());
    }

    [Fact]
    public void PlaysAndMovesThePartsWhileHeld()
    {
        // The hidden part has a slide but no period, so it stays still.
        Write("ZvPlay", Instrument("Zv Play", Part("Slider", -1, 0f, 1f, new[] { 1f, 0f, 0f }, new[] { 0f, 0f, 90f }),
            Part("Phased", 0, 1f, 1f, new[] { 0f, 1f, 0f }, phase: 0.5f),
            Part("Pressed", 0, 2f, 1f, new[] { 0f, 0f, 1f }, phase: 0.5f, press: true),
            Part("Hidden", 0, 3f, 0f, new[] { 1f, 0f, 0f }, hideIdle: true)));
        // The template exists before Load, so registration happens in Load's own frame.
        Template("Plain");
        Load();

        var group = new GameObject("Audio Manager").AddComponent<AudioManager>().SoundMasterGroup = new AudioMixerGroup();
        // The copy sits under no inactive parent, so Instantiate wakes it and its behaviours
        // update on each step.
        var copy = UnityEngine.Object.Instantiate(Registered("Zv Play"));
        var parts = copy.GetComponent<InstrumentPlayer>().parts;
        var source = copy.GetComponent<AudioSource>();
        Assert.Same(group, source.outputAudioMixerGroup);

        // Checks the rest pose: part i sits at (0, i, 0) with no turn, the sound plays only when
        // held, and the hideIdle part is shown only when held.
        void AtHome(bool held)
        {
            Assert.Equal(held, source.isPlaying);
            for (var i = 0; i < parts.Length; i++)
            {
                Near(new Vector3(0f, i, 0f), parts[i].localPosition);
                Near(Quaternion.identity, parts[i].localRotation);
            }
            Assert.Equal(held, parts[3].gameObject.activeSelf);
        }

        Step(0.125f);
        AtHome(false);

        // Adding a grabber to playerGrabbing is what makes the instrument count as held.
        var grabbing = copy.GetComponent<PhysGrabObject>().playerGrabbing;
        grabbing.Add(new GameObject("Player").AddComponent<PhysGrabber>());
        Step(0.125f);
        Assert.True(source.isPlaying);
        // sin(2π · 0.125); the phase of half a cycle turns it negative, and press holds that at home.
        var wave = Mathf.Sin(Mathf.PI / 4f);
        // Slider: x = sin(π/4) ≈ 0.71, turned 90 · 0.71 ≈ 64° about z. Phased: sin(2π · (0.125 +
        // 0.5)) ≈ −0.71, so its y is 1 − 0.71. The earlier unheld 0.125 s does not count, or the
        // wave would be sin(π/2) = 1.
        Near(new Vector3(wave, 0f, 0f), parts[0].localPosition);
        Near(Quaternion.Euler(0f, 0f, 90f * wave), parts[0].localRotation);
        Near(new Vector3(0f, 1f - wave, 0f), parts[1].localPosition);
        Near(new Vector3(0f, 2f, 0f), parts[2].localPosition);
        Near(new Vector3(0f, 3f, 0f), parts[3].localPosition);
        Assert.True(parts[3].gameObject.activeSelf);

        // After release, one frame brings every part home, stops the sound and hides the hideIdle
        // part.
        grabbing.Clear();
        Step(0.125f);
        AtHome(false);
    }

    [Fact]
    public void RefusesEachBadFolderWithItsOwnErrorWhileAGoodOneRegisters()
    {
        // Only valueMax 50, below valueMin 100, sets this folder apart from a good one, and it is
        // reported as incomplete.
        Write("ZvIncomplete", Instrument("Zv Incomplete", new[] { Part("Base", -1) }, valueMax: 50));
        // Part 1 names itself as its parent.
        Write("ZvLoop", Instrument("Zv Loop", Part("Base", -1), Part("Self", 1)));
        // Index 3 is past the three vertices 0 to 2.
        Write("ZvIndex", Instrument("Zv Index", Part("Base", -1, triangles: new[] { 0, 1, 3 })));
        // The path climbs out to a sibling folder that holds only a.wav and no instrument.json.
        Write("ZvOutside", Instrument("Zv Outside", new[] { Part("Base", -1) }, sound: "../ZvOutside2/a.wav"));
        Write("ZvOutside2", null);
        Write("ZvStereo", Instrument("Zv Stereo", Part("Base", -1)), Wav(channels: 2));
        Write("ZvDataFirst", Instrument("Zv Data First", Part("Base", -1)), Wav(dataFirst: true));
        // The LIST chunk declares 3 bytes but carries 4, the pad byte that follows an odd-sized
        // RIFF chunk, so the reader must skip 4 to find fmt.
        Write("ZvGood", Instrument("Zv Good", Part("Base", -1)), Wav(oddChunk: true));
        Template("Plain");

        // Every folder is tried in Load's frame, and each bad one fails on its own without
        // stopping the good one.
        var log = Load();
        foreach (var (folder, error) in new[]
        {
            ("ZvIncomplete", "instrument.json is incomplete."),
            ("ZvLoop", "Part 1 has an invalid parent."),
            ("ZvIndex", "Bad triangle index in Zv Index Base"),
            ("ZvOutside", "Sound must be inside the instrument folder."),
            ("ZvStereo", "Sound must be 16-bit mono PCM."),
            ("ZvDataFirst", "Sound must be 16-bit mono PCM."),
        })
            Assert.Contains("[Error  :Sylarex Instruments] Instrument in " + folder + " not registered: System.Exception: " + error, log);
        var samples = new float[3];
        Registered("Zv Good").GetComponent<AudioSource>().clip.GetData(samples, 0);
        // The samples are scaled by 1/32768: 16384 gives 0.5, −32768 gives −1, and 0 stays 0.
        Assert.Equal(new[] { 0.5f, -1f, 0f }, samples);
    }

    [Fact]
    public void TakesOnlyAPlainTemplateAndNeverRetries()
    {
        // ValuableEgg adds a behaviour of its own, so this template is not plain.
        Template("Egg").AddComponent<ValuableEgg>();
        var log = Load();
        // A single error line covers the whole run, not one per instrument.
        Assert.Single(log.Split('\n'), line => line.StartsWith("[Error"));
        Assert.Contains("Instruments not registered: System.Exception: No plain tiny valuable found", log);
        // The failed plug-in ignores a plain template that appears later, so the next frame logs
        // nothing.
        Template("Plain");
        Assert.Equal("", Step());

        // A fresh loader finds the plain template on its first frame.
        Assert.Contains("Hand Bell registered (2 parts, template Plain,", Load());
    }

    /// <summary>
    /// Compares ToString forms, which round to two decimals, so 0.7071 and 0.71 count as equal.
    /// </summary>
    private static void Near(object expected, object actual) => Assert.Equal(expected.ToString(), actual.ToString());

    private static string Step(float deltaTime = 0.02f)
    {
        var log = new StringWriter();
        // Output goes to a fresh writer for this frame only and is never restored, so the call
        // returns just what this frame logged.
        Console.SetOut(log);
        Time.Step(deltaTime);
        return log.ToString();
    }

    // Adds the plug-in to a game object as the loader does and steps one frame.
    private string Load()
    {
        var loader = new GameObject("Loader");
        loaders.Add(loader);
        // AddComponent runs the plug-in's Awake at once; the step then runs its first Update.
        loader.AddComponent<ZendaVoPlugin>();
        return Step();
    }

    // Fills the presets with a tiny valuable as the game holds it, under an inactive object: its model is
    // 0.2 x 0.1 x 0.6, raised by 0.1, with a main and a normal map texture and a red tint.
    private GameObject Template(string name)
    {
        ValuablePresets.AllValuablePresets["Valuables - Generic"] = generic;
        var holder = new GameObject("Prefabs");
        // The holder is inactive, so the template never wakes or updates; only instantiated copies
        // do.
        holder.SetActive(false);
        var template = new GameObject(name);
        template.transform.SetParent(holder.transform, false);
        template.AddComponent<ValuableObject>();
        template.AddComponent<PhysGrabObject>();
        var model = new GameObject("Model");
        model.transform.SetParent(template.transform, false);
        model.transform.localPosition = new Vector3(0f, 0.1f, 0f);
        // Corners at ±(0.1, 0.05, 0.3) give bounds of 0.2 x 0.1 x 0.6 centred on the origin.
        var mesh = new Mesh { vertices = new[] { new Vector3(-0.1f, -0.05f, -0.3f), new Vector3(0.1f, 0.05f, 0.3f) } };
        mesh.RecalculateBounds();
        model.AddComponent<MeshFilter>().sharedMesh = mesh;
        var material = new Material(Shader.Find("Standard"));
        // Both maps and the tint are set so the first test can check that a registered copy drops
        // the normal map and resets the tint.
        material.SetTexture("_MainTex", new Texture2D(1, 1, TextureFormat.RGBA32, false));
        material.SetTexture("_BumpMap", new Texture2D(1, 1, TextureFormat.RGBA32, false));
        material.SetColor("_Color", new Color(1f, 0f, 0f, 1f));
        model.AddComponent<MeshRenderer>().sharedMaterial = material;
        generic.tiny.Add(new PrefabRef { Prefab = template });
        return template;
    }

    /// <summary>
    /// Single throws when no entry has the name or when more than one does.
    /// </summary>
    private GameObject Registered(string name) => generic.tiny.Single(entry => entry.Prefab.name == name).Prefab;

    private void Write(string folder, object instrument, byte[] wav = null)
    {
        var path = Path.Combine(Root, folder);
        Directory.CreateDirectory(path);
        folders.Add(path);
        // A null instrument writes only a.wav, leaving a folder with no instrument.json.
        if (instrument != null)
            File.WriteAllText(Path.Combine(path, "instrument.json"), JsonConvert.SerializeObject(instrument));
        File.WriteAllBytes(Path.Combine(path, "a.wav"), wav ?? Wav());
    }

    private static object Instrument(string name, params object[] parts) => Instrument(name, parts, 300f);

    /// <summary>
    /// The palette has two colours, red then blue, and the sound path is relative to the instrument
    /// folder.
    /// </summary>
    private static object Instrument(string name, object[] parts, float valueMax = 300f, string sound = "a.wav") =>
        new { name, valueMin = 100f, valueMax, sound, palette = new[] { new[] { 255, 0, 0 }, new[] { 0, 0, 255 } }, parts };

    // A triangle 1.5 tall with its pivot at (0, y, 0); slide and rotate share one period.
    private static object Part(string name, int parent, float y = 0f, float period = 0f, float[] slide = null, float[] rotate = null,
        float phase = 0f, bool press = false, bool hideIdle = false, int[] triangles = null) => new
    {
        name, parent, pivot = new[] { 0f, y, 0f }, slide = slide ?? new float[3], rotate = rotate ?? new float[3],
        slidePeriod = period, rotatePeriod = period, phase, press, hideIdle,
        vertices = new[] { 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1.5f, 0f },
        normals = new[] { 0f, 0f, -1f, 0f, 0f, -1f, 0f, 0f, -1f },
        uv = new[] { 0.75f, 0.5f, 0.75f, 0.5f, 0.75f, 0.5f },
        triangles = triangles ?? new[] { 0, 2, 1 },
    };

    /// <summary>
    /// Writes a 4-byte ASCII id, a 32-bit size and then 16-bit values, in the byte order
    /// BitConverter uses. The size is written as given, not measured, so a chunk can declare fewer
    /// bytes than it carries.
    /// </summary>
    private static byte[] Chunk(string id, int size, params short[] body) =>
        Encoding.ASCII.GetBytes(id).Concat(BitConverter.GetBytes(size)).Concat(body.SelectMany(x => BitConverter.GetBytes(x))).ToArray();

    // Three samples, 16-bit PCM at 8000 Hz; an odd-sized chunk may stand before fmt, or data before it.
    private static byte[] Wav(short channels = 1, bool dataFirst = false, bool oddChunk = false)
    {
        // The fmt fields as 16-bit values: format 1 (PCM), the channel count, rate 8000 split into
        // low and high halves, byte rate 16000 per channel split the same way, block align 2 per
        // channel, and 16 bits per sample.
        var fmt = Chunk("fmt ", 16, 1, channels, 8000, 0, (short)(16000 * channels), 0, (short)(2 * channels), 16);
        var data = Chunk("data", 6, 16384, -32768, 0);
        // The RIFF size is left at 0, so the reader must walk the chunks without relying on it.
        return Chunk("RIFF", 0).Concat(Encoding.ASCII.GetBytes("WAVE")).Concat(oddChunk ? Chunk("LIST", 3, 0, 0) : new byte[0])
            .Concat(dataFirst ? data.Concat(fmt) : fmt.Concat(data)).ToArray();
    }
}
