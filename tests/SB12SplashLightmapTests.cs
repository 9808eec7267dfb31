/*
 * Three further checks on the SB12Anomaly mode. A landing splash spawned for the player is
 * recoloured, a lightmap outside the gastric objects shifts towards blue, and an active setting
 * saved for the current gamemode switches the mode on without Toggle being called. Each test
 * builds its own game manager and objects; Dispose switches the mode off, unloads the scene and
 * puts back the gamemode, save data and lightmaps.
 */
using System;
using TrinketAndBindingFramework;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("plugin")]
    public class SB12SplashLightmapTests : IDisposable
    {
        static readonly Color Green = new Color(0.2f, 0.9f, 0.3f);
        readonly M_Gamemode gamemode = CL_GameManager.currentGamemode;
        /// <summary>
        /// Saved so the test that replaces the save data cannot leak it into other tests.
        /// </summary>
        readonly StatManager.SaveData save = StatManager.saveData;

        /// <summary>
        /// Only a game manager is created here; the mode starts off and each test decides how to
        /// switch it on.
        /// </summary>
        public SB12SplashLightmapTests(PluginHost host) => new GameObject("GM").AddComponent<CL_GameManager>();

        public void Dispose()
        {
            Toggle(false);
            HostLoop.UnloadScene();
            CL_GameManager.currentGamemode = gamemode;
            StatManager.saveData = save;
            LightmapSettings.lightmaps = null;
        }

        static void Toggle(bool on) => CustomModeRegistry.All[SB12Anomaly.ModeId].OnToggle(on);

        static float Hue(Color c)
        {
            Color.RGBToHSV(c, out float h, out _, out _);
            return MathF.Round(h * 360f);
        }

        [Fact]
        public void LandingSplashTakesTheWorldLook()
        {
            Toggle(true);
            var splash = new GameObject("Splash").AddComponent<ParticleSystem>();
            var main = splash.main;
            main.startColor = Green;
            var player = new GameObject("Player").AddComponent<ENT_Player>();
            player.effectsRoot = new GameObject("Effects").transform;
            player.footsteps.Add(new ENT_Player.Footsteps { landingEffect = splash });
            // Landing spawns the splash as the player's last landing effect, and that copy is the
            // one checked.
            player.LandingAudio();

            var start = player.lastLandingEffect.main.startColor;
            // Both ends of the start colour range must move from green to 210.
            Assert.Equal(new[] { 210f, 210 }, new[] { Hue(start.colorMin), Hue(start.colorMax) });
        }

        [Fact]
        public void LightmapOutsideTheOrganismTurnsBlue()
        {
            Toggle(true);
            var store = new GameObject("Lightmaps").AddComponent<ftLightmapsStorage>();
            var map = new Texture2D(1, 1, TextureFormat.RGBAHalf, false) { name = "Lm" };
            map.SetPixels(new[] { new Color(1f, 2f, 1f) });
            store.maps.Add(map);
            ftLightmaps.RefreshScene(store);

            Texture2D copy = LightmapSettings.lightmaps[store.idremap[0]].lightmapColor;
            // The copy is left unreadable, so it is read back through a render target.
            var rt = new RenderTexture(1, 1, 0, RenderTextureFormat.ARGBFloat);
            Graphics.Blit(copy, rt);
            var back = new Texture2D(1, 1, TextureFormat.RGBAFloat, false);
            back.ReadPixels(new Rect(0, 0, 1, 1), 0, 0);
            RenderTexture.active = null;
            Color px = back.GetPixel(0, 0);
            Assert.Equal("Lm_SB12", copy.name);
            Assert.Equal(210, Hue(px));
            // The value of 2 from the source's green channel now sits in blue, where the outside
            // look puts it.
            Assert.Equal(2f, px.b, 3);
        }

        [Fact]
        public void ASavedActiveSettingTurnsTheModeOn()
        {
            var mode = ScriptableObject.CreateInstance<M_Gamemode>();
            mode.gamemodeName = "SB12 Saved";
            StatManager.saveData = new StatManager.SaveData();
            // The mode's id is stored as an active setting under this gamemode's name, the only
            // route that turns it on in this test.
            StatManager.saveData.GetOrAddGameMode(mode.gamemodeName).activeSettings.Add(SB12Anomaly.ModeId);
            CL_GameManager.currentGamemode = mode;
            var level = new GameObject("Level");
            level.SetActive(false);
            var wall = new GameObject("Wall").AddComponent<MeshRenderer>();
            wall.transform.SetParent(level.transform, false);
            var mat = new Material(Shader.Find("Standard")) { name = "Moss" };
            mat.SetColor("_Color", Green);
            wall.sharedMaterial = mat;
            level.AddComponent<M_Level>().OnSpawn();
            // Destroying the gamemode before the check shows the tint was applied during OnSpawn
            // and is not worked out later.
            UnityEngine.Object.DestroyImmediate(mode);

            var block = new MaterialPropertyBlock();
            wall.GetPropertyBlock(block, 0);
            Assert.Equal(210, Hue(block.GetColor("_Color")));
        }
    }
}
