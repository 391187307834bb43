// Stand-in for the game's own classes (Assembly-CSharp.dll) that the plug-in uses: plain data holders,
// none of the game's behaviour. Only what this project uses.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

public class ValuableObject : MonoBehaviour
{
    public Value valuePreset;
}

public class Value : ScriptableObject
{
    public float valueMin;
    public float valueMax;
}

public class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
}

public class PhysGrabber : MonoBehaviour
{
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public AudioMixerGroup SoundMasterGroup;

    private void Awake()
    {
        instance = this;
    }
}

public class LevelValuables : ScriptableObject
{
    public List<PrefabRef> tiny = new List<PrefabRef>();
}

public class PrefabRef
{
    public GameObject Prefab;
}
