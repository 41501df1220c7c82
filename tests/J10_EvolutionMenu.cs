// J10: the evolution menu opens near the pylon while points wait; keys, card clicks, Esc and cancel act on it; path effects.
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;
using Host = UnityEngine.Host;
using P = BiomassConstructor.ConstructorPylonController;

namespace BiomassConstructor.Tests
{
    public class J10EvolutionMenu
    {
        /// <summary>
        /// Each key gets its own step, so the menu handles each press in a separate frame.
        /// </summary>
        static void Keys(params KeyCode[] keys) { foreach (KeyCode k in keys) { Host.KeyDown(k); Host.Step(); } }
        /// <summary>
        /// The menu is detected from its title text among everything drawn this frame.
        /// </summary>
        static bool MenuOpen => Host.ScreenText().Contains("Evolution Matrix");
        /// <summary>
        /// Clicks the center of the first drawn element whose text contains the label. First throws
        /// if no such element is drawn.
        /// </summary>
        static void Click(string label) { Host.MouseDown(Host.Drawn.First(d => d.Text != null && d.Text.Contains(label)).Rect.center); Host.Step(); }

        [Fact]
        public void MenuSpendsPoints()
        {
            CharacterMaster player = Game.NewRun();
            P pylon = Game.PlacePylon(player);
            CharacterBody owner = player.GetBody(), pb = pylon.GetComponent<CharacterBody>();
            pylon.AddBiomass(34); // level 5: one point
            Host.Step();
            Assert.Contains("E Evolve Pylon (1 Point)", Host.ScreenText());

            // While the menu is open, both the owner and the pylon body carry HiddenInvincibility.
            owner.inputBank.HostPressInteract();
            Host.Run(0.1f);
            Assert.True(MenuOpen);
            Assert.True(owner.HasBuff(RoR2Content.Buffs.HiddenInvincibility) && pb.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
            // Armor is read before the point is spent. The 60-point Fortress bonus is only checked
            // after a second has passed.
            float armor = pb.armor;
            Keys(KeyCode.Alpha2);
            // With no points left, spending the only point closes the menu.
            Assert.Equal((1, 0, false), (P.PathB_FortressRank, P.PendingUpgradePoints, MenuOpen));
            Host.Run(1f);
            Assert.Equal(armor + 60f, pb.armor);

            // The running total is 34 + 57 = 91, the same amount that J12 uses to reach level 10.
            pylon.AddBiomass(57); // level 10: the next point
            Keys(KeyCode.E);
            Click("APEX GENETICS");
            Assert.Equal((1, 0), (P.PathA_ApexRank, P.PendingUpgradePoints));

            pylon.AddBiomass(83); // level 15
            Host.Run(0.3f);
            // Escape closes the menu without spending, so the level-15 point stays pending.
            Keys(KeyCode.E, KeyCode.Escape);
            Assert.Equal((1, false), (P.PendingUpgradePoints, MenuOpen));
            P.PathC_NexusRank = 5;
            Host.Run(0.3f);
            // With Nexus already at rank 5, pressing keypad 3 spends nothing: the point stays and
            // the menu remains open.
            Keys(KeyCode.E, KeyCode.Keypad3);
            Assert.Equal((5, 1, true), (P.PathC_NexusRank, P.PendingUpgradePoints, MenuOpen));
            Click("Cancel [ESC / E]");
            Assert.False(MenuOpen);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void PathEffects()
        {
            CharacterMaster player = Game.NewRun();
            P pylon = Game.PlacePylon(player);
            HealthComponent hc = player.GetBody().healthComponent;
            hc.TakeDamage(new DamageInfo { damage = 60f });
            float hurt = hc.health;
            // The twelve points cover every press below: Fortress 2, 1, 2 (rank 5), then Nexus 2
            // and Apex 5, which leaves 0.
            P.PendingUpgradePoints = 12;
            // With points left, the menu stays open after a pick, so further digit keys keep
            // spending without another E.
            Keys(KeyCode.E, KeyCode.Alpha2, KeyCode.Alpha2);
            // Fortress rank 2 gives two living guard turrets of the Turret1Master kind.
            Assert.Equal(2, P.ActiveGuardTurrets.Count(t => t.GetBody().healthComponent.alive && t.name.StartsWith("Turret1Master")));
            Keys(KeyCode.Alpha2);
            // At Fortress 3 a shield projectile appears under the pylon, owned by the pylon, with
            // no timer to destroy it.
            var shield = pylon.GetComponentInChildren<RoR2.Projectile.ProjectileController>();
            Assert.Same(pylon.gameObject, shield.owner);
            Assert.Null(shield.GetComponent<DestroyOnTimer>());
            Keys(KeyCode.Alpha2, KeyCode.Alpha2);
            Assert.Equal(4, P.ActiveGuardTurrets.Count);
            // Fortress 5 brings the guards to four and gives the pylon one CaptainDefenseMatrix.
            Assert.Equal(1, pylon.GetComponent<CharacterBody>().inventory.GetItemCount(ItemCatalog.FindItemIndex("CaptainDefenseMatrix")));
            Keys(KeyCode.Alpha3, KeyCode.Alpha3, KeyCode.Alpha1, KeyCode.Alpha1, KeyCode.Alpha1, KeyCode.Alpha1, KeyCode.Alpha1);
            Assert.Equal((5, 5, 2, 0), (P.PathA_ApexRank, P.PathB_FortressRank, P.PathC_NexusRank, P.PendingUpgradePoints));
            Host.Run(2.1f);
            // After 2.1 s the owner, hurt for 60 earlier, must have regained health, and the ally
            // must stand within 4 m of the pylon.
            Assert.True(hc.health > hurt);
            CharacterBody ally = P.ActiveSurvivorAllyMaster.GetBody();
            Assert.True(ally.healthComponent.alive && Vector3.Distance(ally.transform.position, pylon.transform.position) < 4f);
            Host.Run(16f);
            // The shield must still be present after a further 16 s.
            Assert.NotNull(pylon.GetComponentInChildren<RoR2.Projectile.ProjectileController>());
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void FocusDebounceAndPause()
        {
            CharacterMaster player = Game.NewRun();
            Game.PlacePylon(player);
            P.PendingUpgradePoints = 1;
            CharacterBody owner = player.GetBody();
            owner.transform.position = new Vector3(0f, 0f, -6f); // about 10 m off, aiming at it
            Host.Step();
            Assert.Contains("Evolve Pylon", Host.ScreenText());
            // Aiming away from the pylon hides the prompt, although the distance has not changed.
            owner.inputBank.aimDirection = Vector3.back;
            Host.Step();
            Assert.DoesNotContain("Evolve Pylon", Host.ScreenText());
            // Once a main camera exists, its view decides the focus in place of the aim direction,
            // so the prompt returns.
            new GameObject("MainCamera", typeof(Camera)).transform.position = owner.transform.position; // looks along +z
            Host.Step();
            Assert.Contains("Evolve Pylon", Host.ScreenText());

            owner.inputBank.HostPressInteract(); // interact and E on one press: one toggle
            Keys(KeyCode.E);
            Assert.True(MenuOpen);
            Time.timeScale = 0f;
            // While time is stopped, nothing is drawn at all.
            Host.Step();
            Assert.Empty(Host.Drawn);
            Time.timeScale = 1f;
            // The menu opened before the pause is closed once time resumes.
            Host.Step();
            Assert.False(MenuOpen);
            // At 12 m the pylon is out of range, so the prompt does not show even with the camera
            // facing it.
            owner.transform.position = new Vector3(0f, 0f, -12f);
            Host.Step();
            Assert.DoesNotContain("Evolve Pylon", Host.ScreenText());
            Assert.Empty(Host.Exceptions);
        }
    }
}
