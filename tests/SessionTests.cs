// Jobs A (session and main menu): started as the player starts them, checked on their result.
using Assets.Scripts.Models;
using Xunit;

namespace FarmManager.Tests
{
    public class SessionTests
    {
        [Fact]
        public void NewFreeGameStartsWithTheChosenNameSeedAndCash()
        {
            Game.Start(false, "--name", "Test Farm", "--seed", "1234", "--cash", "250000");
            Assert.Equal("Test Farm", LogisticManager.Instance.FarmName);
            Assert.Equal(1234, Game.Find<TerrainGrid>().Seed);
            Assert.Equal(250000f, Wallet.Instance.Cash);
        }

        [Fact]
        public void SavedGameComesBackWithItsMoneyAndDate()
        {
            Game.Start();
            Game.Console("money 5000");
            Game.Console("save first");
            Assert.True(Game.RunUntil(() => !SavesManager.IsProcessing));
            Assert.Contains("first.savedata", Game.Saves);
            float cash = Wallet.Instance.Cash;
            var date = TimeManager.Instance.Date.Date;

            Game.Start(true, "--load", "first");
            Assert.Equal(cash, Wallet.Instance.Cash);
            Assert.Equal(date, TimeManager.Instance.Date.Date);
        }
    }
}
