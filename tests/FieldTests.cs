// Jobs E (fields and crops): started as the player starts them, checked on their result.
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Buildings;
using Assets.Scripts.Models;
using UnityEngine;
using Xunit;

namespace FarmManager.Tests
{
    public class FieldTests
    {
        static FieldActionModal OpenAction(Field field, System.Action<FieldModal> action)
        {
            field.ShowModal();
            Game.Frames(5);
            action(GameManager.UIModelView.OpenedModals.OfType<FieldModal>().First(m => m.Field == field));
            Game.Frames(5);
            return Game.Find<FieldActionModal>();
        }

        static void Pick(FieldActionModal modal, string resource)
        {
            modal.GetComponentInChildren<ResourcePicker>().ChooseResource();
            Game.RunUntil(() => Object.FindObjectsOfType<ResourceListItem>().Any(r => r.Resource.Resource.DisplayName == resource), 5);
            Object.FindObjectsOfType<ResourceListItem>().First(r => r.Resource.Resource.DisplayName == resource).Click();
            Game.Frames(5);
        }

        [Fact]
        public void PloughStartsWithStaffAndSowingWaitsForSeed()
        {
            Game.Start();
            Game.Console("money 1000000");
            var owner = (OwnersBuilding)Farm.Build("OwnersHouse", new Vector3(700, 0, 790));
            var house = (StaffBuilding)Farm.Build("StaffHouse", new Vector3(730, 0, 790));
            var warehouse = Farm.Build("Warehouse", new Vector3(800, 0, 800));
            Assert.NotNull(warehouse);
            owner.Hire(StaffHeader.Randomize(), house);
            owner.Hire(StaffHeader.Randomize(), house);
            Game.Frames(20);
            var field = Farm.NewField(new Vector3(760, 0, 830), 12, 12);
            var other = Farm.NewField(new Vector3(720, 0, 830), 12, 12);
            Assert.NotNull(field);
            Assert.Equal(FieldState.None, field.State);

            // Plough by hand: the staff pickers filled, the job given to the logistic manager.
            var modal = OpenAction(field, m => m.Plowing());
            modal.AutoFillManual();
            Game.Frames(5);
            Assert.True(modal.DoJobBtn.interactable);
            modal.DoJob();
            Assert.Equal(FieldState.Plowing, field.State);
            var call = LogisticManager.Instance.Calls.OfType<CultivatingCall>().Single();
            Assert.True(call.Plow);

            // Sowing with no seed in stock is refused; BuyMore orders the missing seed.
            modal = OpenAction(other, m => m.Sowing());
            Pick(modal, "WheatSeeds");
            modal.AutoFillManual();
            Game.Frames(5);
            Assert.False(modal.DoJobBtn.interactable);
            Assert.True(modal.BuyMoreContent.gameObject.activeSelf);
            float cash = Wallet.Instance.Cash;
            modal.BuyMore();
            Game.Frames(5);
            Assert.True(Wallet.Instance.Cash < cash);
            var seeds = GameManager.AllResources.First(r => r.DisplayName == "WheatSeeds");
            Assert.Equal(3f, LogisticManager.Instance.GetResourceAmount(seeds, true));
        }
    }
}
