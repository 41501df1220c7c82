// J3: a special slot holding the pylon skill never has more than 1 stock after RecalculateStats.
using RoR2;
using Xunit;

namespace BiomassConstructor.Tests
{
    public class J03_ChargeClamp
    {
        [Fact]
        public void PylonSpecialKeepsOneCharge()
        {
            CharacterMaster player = Game.NewRun();
            CharacterBody body = player.GetBody();
            GenericSkill special = body.skillLocator.special;

            special.SetBonusStockFromBody(2);
            special.stock = 3;
            body.RecalculateStats();
            Assert.Equal(1, special.maxStock);
            Assert.Equal(1, special.stock);

            // Another special (the vanilla turret, 2 charges) keeps its bonus.
            CharacterBody engi = Game.SpawnMonster("EngiMonsterMaster", new UnityEngine.Vector3(20f, 0f, 0f)).GetBody();
            engi.skillLocator.special.SetBonusStockFromBody(2);
            engi.skillLocator.special.stock = 4;
            engi.RecalculateStats();
            Assert.Equal(4, engi.skillLocator.special.maxStock);
            Assert.Equal(4, engi.skillLocator.special.stock);
            Assert.Empty(UnityEngine.Host.Exceptions);
        }
    }
}
