/*
 * Checks the Massless and Liminal custom modes, which act on level objects once their ids are in
 * the gamemode's saved active settings. The constructor gives each test its own save data, a game
 * manager and a freshly started gamemode, and keeps the settings list so a test turns a mode on by
 * adding its id. Tests create floors, creatures, hazards and sounds, advance the host loop, then
 * check what was destroyed, disabled, moved or silenced, and what was left alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TrinketAndBindingFramework;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    [Collection("plugin")]
    public class MasslessLiminalTests : IDisposable
    {
        /// <summary>
        /// DEN_DeathFloor keeps its active state in a private field, so the tests read it by
        /// reflection.
        /// </summary>
        static readonly FieldInfo FloorActive = typeof(DEN_DeathFloor).GetField("active", BindingFlags.Instance | BindingFlags.NonPublic);
        readonly StatManager.SaveData savedData = StatManager.saveData;
        readonly M_Gamemode savedMode = CL_GameManager.currentGamemode;
        readonly M_Gamemode mode = ScriptableObject.CreateInstance<M_Gamemode>();
        readonly AudioClip clip = AudioClip.Create("hum", 100, 1, 100, false);
        readonly List<string> settings;

        public MasslessLiminalTests(PluginHost host)
        {
            // A save data of the tests' own, so the player's settings are never touched.
            StatManager.saveData = new StatManager.SaveData();
            mode.gamemodeName = "ml_tests_mode";
            // The same list object the save data holds, so adding an id here turns that mode on
            // for later frames and spawns.
            settings = StatManager.saveData.GetOrAddGameMode(mode.gamemodeName).activeSettings;
            // Modes are expected to stay off without a game manager, so one is made for each test;
            // BothOffTouchesNothing destroys it.
            new GameObject("GameManager").AddComponent<CL_GameManager>();
            mode.StartFreshGamemode();
        }

        public void Dispose()
        {
            settings.Clear();
            HostLoop.UnloadScene();
            Object.DestroyImmediate(mode);
            Object.DestroyImmediate(clip);
            StatManager.saveData = savedData;
            CL_GameManager.currentGamemode = savedMode;
        }

        /// <summary>
        /// The object is deactivated before the component is added, so an inactive one gets a
        /// component whose Awake has not run; a null parent leaves it at the scene root.
        /// </summary>
        static T Add<T>(string name, Transform parent = null, bool active = true) where T : Component
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.SetActive(active);
            return go.AddComponent<T>();
        }

        AudioSource Hum(GameObject go)
        {
            var a = go.AddComponent<AudioSource>();
            a.clip = clip;
            a.loop = true;
            a.Play();
            return a;
        }

        /// <summary>
        /// Unity's equality treats destroyed objects as null, so this is true once every object has
        /// been destroyed.
        /// </summary>
        static bool Gone(params Object[] all) => all.All(o => o == null);

        [Fact]
        public void MasslessParksTheFloorAndRemovesStalkersOnly()
        {
            new GameObject("Screen").AddComponent<UI_GamemodeScreen>().Initialize(mode);
            Assert.Subset(mode.gamemodeSettings.Select(s => s.id).ToHashSet(), new HashSet<string> { MasslessMode.ModeId, LiminalMode.ModeId });
            settings.Add(MasslessMode.ModeId);
            int mark = PluginHost.Log.Lines.Count;
            var floor = Add<DEN_DeathFloor>("Floor");
            // Teeth, vent thing, face, hunter and chase killer must all be destroyed; the plain
            // AIGameEntity, phage and turret serve as controls.
            var stalkers = new GameEntity[] { Add<DEN_Teeth>("Teeth"), Add<DEN_VentThing>("Vent"), Add<DEN_Face>("Face"), Add<DEN_Hunter>("Hunter"), Add<DEN_SimpleChaseKiller>("Jack") };
            var other = Add<AIGameEntity>("Other");
            var phage = Add<DEN_Phage>("Phage");
            var turret = Add<DEN_Turret>("Turret");
            var announcer = Add<AnnouncementSource>("Announcer");
            HostLoop.Frames(2);

            Assert.False((bool)FloorActive.GetValue(floor));
            // The floor is parked far below at y = -100000 and deactivated, not destroyed.
            Assert.Equal(-100000f, floor.transform.position.y);
            Assert.False(floor.gameObject.activeSelf);
            Assert.True(Gone(stalkers));
            Assert.Contains(PluginHost.Log.Since(mark), l => l.EndsWith("[Massless] teeth removed"));
            // Massless only deactivates the phage and leaves other creatures and the turret alone.
            Assert.True(phage && !phage.gameObject.activeSelf);
            Assert.True(other && other.gameObject.activeSelf && turret);
            // Announcements still play under Massless alone, unlike under Liminal.
            announcer.ForceAnnouncement();
            Assert.Equal(1, announcer.played);
        }

        [Fact]
        public void LiminalityEmptiesAndStillsASpawnedLevel()
        {
            settings.Add(LiminalMode.ModeId);
            int mark = PluginHost.Log.Lines.Count;
            var level = Add<M_Level>("Level", null, false);
            var root = level.transform;
            var awake = Add<AIGameEntity>("Creature", root);
            var dormant = Add<AIGameEntity>("Dormant", root, false);
            var teeth = Add<DEN_Teeth>("Teeth", root);
            var mother = Add<DEN_Mother>("Mother", root);
            var door = Add<DEN_EngravedDoor>("Door", root);
            var crusher = Add<UT_PathMover>("Crusher", root);
            crusher.aud = Hum(Add<Transform>("Motor", root).gameObject);
            var blade = Add<UT_DamageTrigger>("Blade", crusher.transform);
            var trigger = blade.gameObject.AddComponent<Collider>();
            trigger.isTrigger = true;
            var solid = blade.gameObject.AddComponent<Collider>();
            var shake = blade.gameObject.AddComponent<UT_ScreenShake>();
            var bladeHum = Hum(blade.gameObject);
            var spin = Add<UT_Spin>("Spinner", Add<Transform>("Trap", root));
            var move = Add<UT_Move>("Grinder", root);
            var looseHum = Hum(Add<Transform>("Hazard_Hum", root).gameObject);
            var ambience = Hum(Add<Transform>("Ambience", root).gameObject);
            var lift = Hum(Add<Transform>("Elevator_Trap", root).gameObject);
            level.OnSpawn();

            var floor = Add<DEN_DeathFloor>("Floor");
            var phage = Add<DEN_Phage>("Phage");
            var turret = Add<DEN_Turret>("Turret");
            var announcer = Add<AnnouncementSource>("Announcer");
            announcer.PlayAnnouncement();
            announcer.ForceAnnouncement();
            HostLoop.Frames(2);

            // Every creature goes, dormant ones included, along with teeth and the turret, while
            // the mother and the engraved door stay.
            Assert.True(Gone(awake, dormant, teeth, turret));
            Assert.True(mother && door);
            string[] log = PluginHost.Log.Since(mark);
            // With only Liminal on, teeth are still removed by Massless, and Liminal logs nothing
            // of its own for them.
            Assert.Contains(log, l => l.EndsWith("[Massless] teeth removed"));
            Assert.DoesNotContain(log, l => l.Contains("[Liminal] DEN_Teeth"));
            Assert.False(crusher.enabled || spin.enabled || spin.spinning || move.enabled);
            // On the blade only the trigger collider is turned off with the damage trigger and
            // shake; the solid collider keeps colliding.
            Assert.False(blade.enabled || trigger.enabled || shake.enabled);
            Assert.True(solid.enabled);
            // Hums on the crusher's motor, the blade and Hazard_Hum are stopped and can't restart
            // on awake, while the Ambience and Elevator_Trap sources keep playing.
            foreach (var a in new[] { crusher.aud, bladeHum, looseHum })
                Assert.False(a.isPlaying || a.enabled || a.playOnAwake);
            Assert.True(ambience.isPlaying && lift.isPlaying);
            Assert.False(floor.gameObject.activeSelf || phage.gameObject.activeSelf);
            Assert.Equal(0, announcer.played);
        }

        // The level's own hazard name never counts; a safe name anywhere in the chain beats both a hazard name and a damage trigger.
        [Theory]
        [InlineData("Platform", "Trap", false, false)]
        [InlineData("Fan", "Blade", true, false)]
        [InlineData("Group", "Blade", true, true)]
        [InlineData("Group", "Blade", false, false)]
        public void HazardMoversAreKnownByNameThenDamageTrigger(string parent, string name, bool trigger, bool stopped)
        {
            settings.Add(LiminalMode.ModeId);
            var level = Add<M_Level>("Hazard_Level", null, false);
            var move = Add<UT_Move>(name, Add<Transform>(parent, level.transform));
            // The damage trigger is added on an inactive child and still counts; the two Group
            // rows differ only in it, so the trigger alone decides whether that Blade stops.
            if (trigger)
                Add<UT_DamageTrigger>("Edge", move.transform, false);
            level.OnSpawn();
            Assert.Equal(stopped, !move.enabled);
        }

        [Fact]
        public void MasslessKillsAtMostOneFloorASecond()
        {
            var a = Add<DEN_DeathFloor>("FloorA");
            var b = Add<DEN_DeathFloor>("FloorB");
            HostLoop.Frame();
            settings.Add(MasslessMode.ModeId);
            // After 1.1 seconds with Massless on, exactly one floor has been killed and the other
            // is still live.
            HostLoop.Frame(1.1f);
            var live = new[] { a, b }.Single(f => f.gameObject.activeSelf);
            float y = live.transform.position.y;
            // Over the next half second, five 0.1 s frames, the live floor keeps rising, so the
            // one-second wait applies per floor; a further second kills it too.
            HostLoop.Frames(5, 0.1f);
            Assert.True(live.gameObject.activeSelf && live.transform.position.y > y);
            HostLoop.Frame(1f);
            Assert.False(live.gameObject.activeSelf || (bool)FloorActive.GetValue(live));
        }

        // Off when the setting is off, and when no game manager exists whatever the save data says.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void BothOffTouchesNothing(bool manager)
        {
            // Without a manager both ids are added and the manager destroyed, so the save data
            // alone must not turn the modes on; with one, no id is added.
            if (!manager)
            {
                settings.AddRange(new[] { MasslessMode.ModeId, LiminalMode.ModeId });
                Object.DestroyImmediate(CL_GameManager.gMan.gameObject);
            }
            var level = Add<M_Level>("Level", null, false);
            var dormant = Add<AIGameEntity>("Dormant", level.transform, false);
            var spin = Add<UT_Spin>("Trap", level.transform);
            var hum = Hum(Add<Transform>("Hazard_Hum", level.transform).gameObject);
            level.OnSpawn();
            var floor = Add<DEN_DeathFloor>("Floor");
            var teeth = Add<DEN_Teeth>("Teeth");
            var creature = Add<AIGameEntity>("Creature");
            var phage = Add<DEN_Phage>("Phage");
            var turret = Add<DEN_Turret>("Turret");
            var announcer = Add<AnnouncementSource>("Announcer");
            HostLoop.Frames(2, 1f);
            announcer.ForceAnnouncement();

            Assert.True((bool)FloorActive.GetValue(floor) && floor.transform.position.y > 1f);
            Assert.True(dormant && teeth && creature && turret && phage.gameObject.activeSelf);
            Assert.True(spin.enabled && spin.spinning && hum.isPlaying);
            Assert.Equal(1, announcer.played);
        }
    }
}
