// Small working replacement for the REPOLib modding library (REPOLib.dll), written from the plug-in's
// calls: the valuable presets by name, and registering a valuable into named presets.
using System.Collections.Generic;

namespace REPOLib.Modules
{
    public static class ValuablePresets
    {
        /// <summary>Preset name to its valuables; the game's part fills it.</summary>
        public static readonly Dictionary<string, LevelValuables> AllValuablePresets = new Dictionary<string, LevelValuables>();
    }

    public static class Valuables
    {
        /// <summary>
        /// Adds the valuable's game object to the tiny list of each named preset; unknown names are
        /// skipped.
        /// </summary>
        public static void RegisterValuable(ValuableObject valuableObject, List<string> presetNames)
        {
            foreach (var presetName in presetNames)
                if (ValuablePresets.AllValuablePresets.TryGetValue(presetName, out var preset))
                    preset.tiny.Add(new PrefabRef { Prefab = valuableObject.gameObject });
        }
    }
}
