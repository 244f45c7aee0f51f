/*
 * Tests for the ship hotbar and combat effects in a scene that has reached Playing. The hotbar is
 * read slot by slot as key, name, ammo text and background colour, and is checked through key
 * presses, clicks, a new loadout and a remote ship it must ignore. Effect tests count named clones
 * of muzzle flashes, projectiles, impacts and explosions over set numbers of frames to check salvo
 * sizes, hit positions, crit scale, per-ammunition data, fallbacks and lifetimes.
 */
using System.Collections.Generic;
using System.Linq;
using BrasaVia.Core;
using BrasaVia.Network;
using BrasaVia.Player;
using BrasaVia.Weapons;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace BrasaVia.Tests
{
    public class ShipTests : EngineTest
    {
        /// <summary>
        /// Target offset 100 units along z from the shooter.
        /// </summary>
        private static readonly Vector3 Ahead = new Vector3(0f, 0f, 100f);

        private static void Play()
        {
            Game.BuildScene(Session);
            // Pumps frames until the state manager reaches Playing, failing after 10 s.
            Until(() => GameStateManager.Instance.CurrentState == GameStateManager.GameState.Playing, "Playing");
            // One more frame so objects that react to Playing, such as the hotbar, can set
            // themselves up.
            Frames(1);
        }

        // Key, name, ammo and background colour of each hotbar slot.
        private static string[] Slots() =>
            new[] { "Weapons", "Modules" }.SelectMany(c => GameObject.Find(c).transform.Cast<Transform>())
                .Where(s => s.gameObject.activeSelf)
                .Select(s => string.Join(" ", new[] { "KeyLabel", "NameLabel", "AmmoLabel" }.Select(n => s.Find(n).GetComponent<TMP_Text>().text))
                    + " " + ColorUtility.ToHtmlStringRGB(s.Find("BG").GetComponent<Image>().color)).ToArray();

        /// <summary>
        /// Finds every active transform with this exact name, so clones of the same template are
        /// counted together.
        /// </summary>
        private static Transform[] Named(string name) =>
            Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.name == name).ToArray();

        [Fact]
        public void Hotbar_shows_the_loadout_and_toggles_its_slots()
        {
            Play();
            // Ammo reads "30/100", "∞" for the laser and "Bereit" for the scanner; all slots start
            // with the same green background.
            Assert.Equal(new[] { "1 Autokanone Mk I 30/100 33CC33", "2 Pulslaser ∞ 33CC33", "3 Scanner Bereit 33CC33" }, Slots());

            Game.Execute("key 1");
            Game.Execute("key 3");
            Frames(1);
            Game.Execute("key 4");
            Frames(1);
            Game.Execute("click Slot(Clone)");
            Frames(1);
            // After these inputs both weapons stay green while the scanner slot reads "AUS" on a
            // grey background.
            Assert.Equal(new[] { "1 Autokanone Mk I 30/100 33CC33", "2 Pulslaser ∞ 33CC33", "3 Scanner AUS 404040" }, Slots());
            // Clicking the second weapon slot is expected to disable that weapon in the session;
            // the scanner component on the player ship is expected to be off as well.
            GameObject.Find("Weapons").transform.Cast<Transform>().ElementAt(1).GetComponent<Button>().Click();
            Frames(1);
            Assert.Equal(new[] { true, false }, GameSession.Instance.EquippedWeapons.Select(w => w.IsEnabled));
            Assert.False(PlayerSpawner.CurrentPlayerShip.GetComponent<AsteroidScanner>().enabled);

            // The hangar's rebake hands over another loadout.
            PlayerSpawner.CurrentPlayerShip.GetComponent<WeaponSystem>().ApplyLoadout(new List<GameSession.WeaponLoadout>
                { new GameSession.WeaponLoadout { WeaponName = "Railgun", CurrentAmmo = 5, MaxAmmo = 8, IsActive = true } });
            Frames(1);
            Assert.Equal(new[] { "1 Railgun 5/8 33CC33", "2 Scanner AUS 404040" }, Slots());
        }

        [Fact]
        public void Hotbar_never_binds_a_remote_ship()
        {
            Play();
            // Removes the local ship so the only ship with weapon and scanner components is the
            // remote one.
            Object.Destroy(PlayerSpawner.CurrentPlayerShip);
            var remote = new GameObject("RemoteShip");
            remote.AddComponent<RemotePlayerShip>();
            var hull = new GameObject("Hull");
            hull.transform.SetParent(remote.transform);
            hull.AddComponent<WeaponSystem>();
            hull.AddComponent<AsteroidScanner>();
            Frames(1);
            // Pausing and resuming gives the hotbar a chance to bind again; it must still find
            // nothing.
            Game.Execute("state Paused");
            Game.Execute("state Playing");
            Frames(1);
            Assert.Empty(Slots());
        }

        [Fact]
        public void A_shot_flies_a_salvo_to_the_target_and_its_effects_fade()
        {
            Play();
            // The shot's target is the ship's position plus the offset.
            var target = PlayerSpawner.CurrentPlayerShip.transform.position + Ahead;
            Game.Execute("shot autocannon_mk1 1");
            // On the first frame of the shot there is one muzzle flash and one projectile.
            Assert.Single(Named("Muzzle(Clone)"));
            Assert.Single(Named("Projectile(Clone)"));
            Frames(30);
            // After 30 frames the salvo is complete: four muzzle flashes, four impacts and no
            // projectiles left.
            Assert.Equal(4, Named("Muzzle(Clone)").Length);
            Assert.Empty(Named("Projectile(Clone)"));
            var impacts = Named("Impact(Clone)");
            Assert.Equal(4, impacts.Length);
            // One impact lands on the target; the others lie within 1.5 units of it.
            Assert.Contains(impacts, t => Vector3.Distance(t.position, target) < 0.01f);
            Assert.All(impacts, t => Assert.True(Vector3.Distance(t.position, target) <= 1.5f));
            Frames(90);
            // All flashes and impacts are gone 90 frames later.
            Assert.Empty(Named("Muzzle(Clone)").Concat(Named("Impact(Clone)")));
        }

        [Fact]
        public void Misses_crits_ammunition_data_and_deaths()
        {
            Play();
            var vfx = CombatVfxManager.Instance;
            // A miss fires the full salvo of four, but none of its projectiles leaves an impact.
            vfx.PlayShot(Vector3.zero, Ahead, false, CombatVfxManager.ResultMiss);
            Frames(30);
            Assert.Equal(4, Named("Muzzle(Clone)").Length);
            Assert.Empty(Named("Impact(Clone)"));

            vfx.PlayShot(Vector3.zero, Ahead, true, CombatVfxManager.ResultCrit);
            Frames(30);
            Assert.Equal(4, Named("Impact(Clone)").Length);
            // Crit impacts are scaled to 1.6.
            Assert.All(Named("Impact(Clone)"), t => Assert.Equal(1.6f, t.localScale.x, 3));
            // Lets the earlier effects expire so the counts below start from zero.
            Frames(100);

            var assets = new GameObject("Assets");
            // The inactive parent keeps the impact template itself out of the Named search, so
            // only its clones are counted.
            assets.SetActive(false);
            var ammo = ScriptableObject.CreateInstance<AmmunitionData>();
            (ammo.dbName, ammo.salvoCount, ammo.projectileSpeed, ammo.impactPrefab) = ("Railgun", 2, 50f, new GameObject("Funken"));
            ammo.impactPrefab.transform.SetParent(assets.transform);
            // Registered under the ammunition's path so PlayShot can find it by the name
            // "Railgun".
            Resources.Add("Ammo/Railgun", ammo);
            vfx.PlayShot(Vector3.zero, Ahead, false, CombatVfxManager.ResultHit, "Railgun");
            Frames(15);
            // Salvo count 2 from the data; at 50 m/s the projectiles have not yet covered the 100
            // units after 15 frames.
            Assert.Equal(2, Named("Projectile(Clone)").Length); // 50 m/s: still flying
            Frames(30);
            // Impacts use the ammunition's prefab, one per projectile.
            Assert.Equal(2, Named("Funken(Clone)").Length);
            vfx.PlayShot(Vector3.zero, Ahead, false, CombatVfxManager.ResultHit, "Unbekannt");
            Frames(30);
            // An unknown ammunition name falls back to the default salvo of four impacts.
            Assert.Equal(4, Named("Impact(Clone)").Length);

            Game.Execute("death");
            // The death command is expected to produce a single explosion at the ship's position
            // plus the offset.
            var explosion = Assert.Single(Named("Explosion(Clone)"));
            Assert.True(Vector3.Distance(explosion.position, PlayerSpawner.CurrentPlayerShip.transform.position + Ahead) < 0.01f);
            Frames(175);
            // The explosion still exists after 175 frames and is gone within the next 10.
            Assert.Single(Named("Explosion(Clone)"));
            Frames(10);
            Assert.Empty(Named("Explosion(Clone)"));
        }
    }
}
