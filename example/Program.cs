// The start: does the loader's and the game's part around the plug-in, and prints what each stage shows.
using System;
using System.Linq;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.Audio;
using VelriRel;

// The loader adds the plug-in; with no presets yet it waits.
new GameObject("BepInEx_Manager").AddComponent<ZendaVoPlugin>();
Time.Step(0.02f);
Console.WriteLine("Frame with no presets: nothing registered.");

// The game fills its presets with a plain tiny valuable, held under an inactive object like a prefab.
var prefabs = new GameObject("Game Prefabs");
prefabs.SetActive(false);
var template = new GameObject("Valuable Small Cup");
template.transform.SetParent(prefabs.transform, false);
template.AddComponent<ValuableObject>();
template.AddComponent<PhysGrabObject>();
var model = new GameObject("Cup Model");
model.transform.SetParent(template.transform, false);
var mesh = new Mesh { vertices = new[] { new Vector3(-0.05f, 0f, -0.05f), new Vector3(0.05f, 0.15f, 0.05f) } };
mesh.RecalculateBounds();
model.AddComponent<MeshFilter>().sharedMesh = mesh;
var material = new Material(Shader.Find("Standard"));
material.SetTexture("_MainTex", new Texture2D(4, 4, TextureFormat.RGBA32, true));
material.SetTexture("_BumpMap", new Texture2D(4, 4, TextureFormat.RGBA32, true));
model.AddComponent<MeshRenderer>().sharedMaterial = material;
var generic = ScriptableObject.CreateInstance<LevelValuables>();
generic.tiny.Add(new PrefabRef { Prefab = template });
ValuablePresets.AllValuablePresets["Valuables - Generic"] = generic;
Time.Step(0.02f);

// The audio manager starts after registration; then each registered instrument is spawned.
new GameObject("Audio Manager").AddComponent<AudioManager>().SoundMasterGroup = new AudioMixerGroup { name = "Sound Master" };
var spawned = generic.tiny.Skip(1).Select(entry => UnityEngine.Object.Instantiate(entry.Prefab)).ToList();
var grabber = new GameObject("Player").AddComponent<PhysGrabber>();

void Show(string stage, int frames, float deltaTime)
{
    for (var frame = 0; frame < frames; frame++)
        Time.Step(deltaTime);
    foreach (var instrument in spawned)
    {
        var value = instrument.GetComponent<ValuableObject>().valuePreset;
        var source = instrument.GetComponent<AudioSource>();
        Console.WriteLine($"{stage} {instrument.name}: value {value.valueMin}-{value.valueMax}, {source.clip.samples} samples at " +
            $"{source.clip.frequency} Hz, mixer group {source.outputAudioMixerGroup?.name}, playing {source.isPlaying}");
        foreach (var part in instrument.GetComponent<InstrumentPlayer>().parts)
            Console.WriteLine($"  {part.gameObject.name}: position {part.localPosition}, turn {part.localRotation}, active {part.gameObject.activeSelf}");
    }
}

Show("Idle", 2, 0.1f);
spawned.ForEach(instrument => instrument.GetComponent<PhysGrabObject>().playerGrabbing.Add(grabber));
Show("Held", 5, 0.025f);
spawned.ForEach(instrument => instrument.GetComponent<PhysGrabObject>().playerGrabbing.Clear());
Show("Released", 1, 0.1f);
