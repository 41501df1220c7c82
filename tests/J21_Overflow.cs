// J21: with every path maxed, a pending evolution point becomes overclock mastery on the pylon and on later pylons.
using RoR2;
using Xunit;

namespace BiomassConstructor.Tests
{
    public class J21_Overflow
    {
        [Fact]
        public void Overflow()
        {
            CharacterMaster player = Game.NewRun();
            // All three paths are set to rank 5 before the pylon is placed, so a pending point has
            // nowhere to go but overflow.
            ConstructorPylonController.PathA_ApexRank = 5;
            ConstructorPylonController.PathB_FortressRank = 5;
            ConstructorPylonController.PathC_NexusRank = 5;
            ConstructorPylonController pylon = Game.PlacePylon(player);
            UnityEngine.Host.Step();
            CharacterBody pylonBody = pylon.GetComponent<CharacterBody>();
            // Armor is read after the first Step as the baseline, before any mastery stack exists.
            float armor = pylonBody.baseArmor;
            Assert.Equal(0, BiomassExpansionManager.OverclockMasteryStacks);

            ConstructorPylonController.PendingUpgradePoints = 1;
            // A single Step converts the point: the pending count drops to 0 and one mastery stack
            // gives +25 armor plus two each of BoostDamage and BoostHp.
            UnityEngine.Host.Step();
            Assert.Equal(0, ConstructorPylonController.PendingUpgradePoints);
            Assert.Equal(1, BiomassExpansionManager.OverclockMasteryStacks);
            Assert.Equal(armor + 25f, pylonBody.baseArmor);
            Assert.Equal(2, pylonBody.inventory.GetItemCount(RoR2Content.Items.BoostDamage));
            Assert.Equal(2, pylonBody.inventory.GetItemCount(RoR2Content.Items.BoostHp));
            Assert.Contains(Chat.HostMessages, m => m.Contains("Converted 1 excess Evolution Point(s)"));

            // The next pylon starts with the mastery bonus.
            UnityEngine.Host.Run(16.5f);
            CharacterBody next = Game.PlacePylon(player).GetComponent<CharacterBody>();
            Assert.NotSame(pylonBody, next);
            UnityEngine.Host.Step();
            Assert.Equal(armor + 25f, next.baseArmor);
            Assert.Equal(2, next.inventory.GetItemCount(RoR2Content.Items.BoostDamage));
            Assert.Equal(2, next.inventory.GetItemCount(RoR2Content.Items.BoostHp));
            Assert.Empty(UnityEngine.Host.Exceptions);
        }
    }
}
