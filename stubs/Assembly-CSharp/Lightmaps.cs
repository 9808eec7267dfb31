// A stand-in for the lightmapper runtime that ships with the game (ftLightmaps), not that code.
using System.Collections.Generic;
using UnityEngine;

// A scene's baked lightmaps, with the scene lightmap slot each one was given.
public class ftLightmapsStorage : MonoBehaviour
{
    public List<Texture2D> maps = new List<Texture2D>();
    public int[] idremap = new int[0];
}

public static class ftLightmaps
{
    // Puts the storage's maps into the scene's lightmaps: a map already there keeps its slot,
    // others are added at the end; idremap records each map's slot.
    public static void RefreshScene(ftLightmapsStorage storage)
    {
        if (storage == null || storage.maps == null) return;
        List<LightmapData> scene = new List<LightmapData>(LightmapSettings.lightmaps ?? new LightmapData[0]);
        storage.idremap = new int[storage.maps.Count];
        for (int i = 0; i < storage.maps.Count; i++)
        {
            Texture2D map = storage.maps[i];
            int slot = scene.FindIndex(d => d != null && d.lightmapColor == map);
            if (slot < 0)
            {
                scene.Add(new LightmapData { lightmapColor = map });
                slot = scene.Count - 1;
            }
            storage.idremap[i] = slot;
        }
        LightmapSettings.lightmaps = scene.ToArray();
    }
}
