// Jobs D (construction and land): started as the player starts them, checked on their result.
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Models;
using UnityEngine;
using Xunit;

namespace FarmManager.Tests
{
    public class ConstructionTests
    {
        [Fact]
        public void BuildingsAndFieldsArePaidAndPlacedByTheirRules()
        {
            Game.Start();
            float cash = Wallet.Instance.Cash;
            Building house = Farm.Build("OwnersHouse", new Vector3(740, 0, 800));
            Assert.NotNull(house);
            Assert.False(house.IsBeingBuilt);
            Assert.Equal(cash - 50000f, Wallet.Instance.Cash);
            Assert.Null(Farm.Build("OwnersHouse", new Vector3(800, 0, 830)));

            Assert.NotNull(Farm.Build("Warehouse", new Vector3(800, 0, 800)));
            Assert.Equal(cash - 90000f, Wallet.Instance.Cash);

            // A field pays 5 per square metre; a click without a drag is refused, a short drag widened to 10 m.
            Field field = Farm.NewField(new Vector3(740, 0, 720), 20, 20);
            Bounds area = field.GetComponent<BoxCollider>().bounds;
            Assert.Equal(cash - 90000f - 5f * Mathf.Round(area.size.x) * Mathf.Round(area.size.z), Wallet.Instance.Cash);
            Assert.Null(Farm.NewField(new Vector3(780, 0, 720), 1, 1));
            Field widened = Farm.NewField(new Vector3(800, 0, 720), 5, 5);
            Assert.Equal(10f, Mathf.Round(widened.GetComponent<BoxCollider>().bounds.size.x));

            // Not enough money: the wind turbine (90000) is not placed.
            Game.Console("money " + (int)(89000f - Wallet.Instance.Cash));
            Assert.Equal(89000f, Wallet.Instance.Cash);
            Assert.Null(Farm.Build("WindTurbine", new Vector3(820, 0, 820)));
            Assert.Equal(89000f, Wallet.Instance.Cash);
        }
    }
}
