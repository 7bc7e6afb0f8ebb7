/*
 * Runs the owner's building: upgrades from size S to M to L, hiring and releasing staff into staff
 * buildings, opening the owner's modal, and a daily loop that books an automatic trader. Start
 * seeds the trade resources if none exist and begins the daily loop. OnDestroy removes every
 * TraderCall that LogisticManager holds. Static helpers refresh all open staff-building modals
 * after staff changes.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Contracts;
using UnityEngine;

namespace Assets.Scripts.Buildings
{
	[AddComponentMenu("Farm Manager/Owners Building")]
    public class OwnersBuilding : Building
    {
        public int DaysToAutoTrade = 7;
        /// <summary>
        /// Cached by UpgradedBuildingPrefab. A null result is not cached, so the lookup runs again
        /// on each read until a match exists.
        /// </summary>
        private OwnersBuilding _upgradedBuildingPrefab;
        /// <summary>
        /// Counts elapsed game days since the last auto-trade check.
        /// </summary>
        private int days;
        /// <summary>
        /// Static, so the loaded modal prefab is shared by all owners buildings.
        /// </summary>
        private static OwnersBuildingModal _prefab;

        public OwnersBuilding UpgradedBuildingPrefab
        {
            get
            {
                if (_upgradedBuildingPrefab == null)
                {
                    // Looks up the first registered owners building one size class larger: S goes
                    // to M, and M goes to L. Any other size has no upgrade.
                    var ownersBuildings = GameManager.Buildings.Where(b => b is OwnersBuilding).Select(b => b as OwnersBuilding);
                    if (BuildingSize == BuildingSize.S)
                    {
                        _upgradedBuildingPrefab = ownersBuildings.FirstOrDefault(b => b.BuildingSize == BuildingSize.M);
                    }
                    else if (BuildingSize == BuildingSize.M)
                    {
                        _upgradedBuildingPrefab = ownersBuildings.FirstOrDefault(b => b.BuildingSize == BuildingSize.L);
                    }
                    else
                    {
                        _upgradedBuildingPrefab = null;
                    }
                }
                return _upgradedBuildingPrefab;
            }
        }

        public bool IsUpgradeable
        {
            get
            {
                return UpgradedBuildingPrefab != null;
            }
        }

        public bool HasEnoughMoneyToUpgrade
        {
            get
            {
                // Compares current cash with the price of the next-size prefab. It is false when
                // no upgrade exists.
                return IsUpgradeable && GameManager.Wallet.Cash >= UpgradedBuildingPrefab.GetPrice;
            }
        }

        public void Hire(StaffBuilding staffBuilding, Staff staffPrefab, StaffHeader header)
        {
            if (staffBuilding == null) return;
            var newStaff = staffBuilding.SpawnStaff(staffPrefab, header, null, staffBuilding);
            ContractsManager.Instance.OnHireAStaff();
            RefreshStaffBuildingModal(); 


        }

        /// <summary>
        /// Uses the given building if there is one. Otherwise it takes the first building with free
        /// beds whose seasonal flag matches the header. If none is found, nothing is hired.
        /// </summary>
        public void Hire(StaffHeader header, StaffBuilding staffBuildingPernament = null)
        {
            StaffBuilding staffBuilding;

            if (staffBuildingPernament != null)
                staffBuilding = staffBuildingPernament;
            else
                staffBuilding = FindAvailableStaffBuilding(header);


            if (staffBuilding == null) return;
            // Hires using the GameManager.Staff prefab. Modals are refreshed inside that call and
            // again here.
            Hire(staffBuilding, GameManager.Staff, header);
            RefreshStaffBuildingModal();
        }

        public static bool ReleaseStaff(Staff staff, bool findHome = false)
        {
            // With findHome set, the staff member is moved into the first free staff building of
            // the same seasonal kind. The method returns false, meaning the staff member was not
            // dismissed.
            if (findHome)
            {
                var freeStaffBuilding = LogisticManager.Instance.Buildings.FirstOrDefault(item => item is StaffBuilding && ((StaffBuilding)item).IsFree && ((StaffBuilding)item).IsForSeasons == staff.IsSeason);
                if (freeStaffBuilding != null)
                {
                    staff.Home = freeStaffBuilding as StaffBuilding;
                    staff.Home.AssignStaff(staff);
                    return false;
                }
            }
            // Returns true when the staff member is dismissed.
            staff.Dismiss();
            RefreshStaffBuildingModal();
            return true;
        }

        public static void RefreshStaffBuildingModal()
        {
            var staffBuildingModals = GameManager.UIModelView.Modals.GetComponentsInChildren<StaffBuildingModal>();
            foreach (var staffBuildingModal in staffBuildingModals)
            {
                staffBuildingModal.RefreshModal();
            }
        }

        private StaffBuilding FindAvailableStaffBuilding(StaffHeader header)
        {
            var staffBuildings = LogisticManager.Instance.GetAllBuildings<StaffBuilding>();
            // Keeps buildings that have free beds and whose IsForSeasons flag equals the header's
            // IsSeasons.
            staffBuildings = staffBuildings.Where(staffBuilding => staffBuilding.HasAvailableBeds && (header.IsSeasons && staffBuilding.IsForSeasons || !header.IsSeasons && !staffBuilding.IsForSeasons)).ToList();
            if (staffBuildings == null || staffBuildings.Count == 0)
            {
                return null;
            }
            return staffBuildings[0];
        }

        public override void ShowModal()
        {
            if (ModalActive) return;
            if (_prefab == null)
            {
                _prefab = Resources.Load<OwnersBuildingModal>("HUD/OwnerBuildingModal");
            }
            // Parenting with worldPositionStays set to false keeps the modal's local layout under
            // the Modals container.
            var modal = (OwnersBuildingModal)Instantiate(_prefab);
            modal.transform.SetParent(GameManager.UIModelView.Modals, false);
            modal.Show(this);
        }

        public void ShowModalWithView(int view, Assets.Scripts.Contracts.Contract contract = null)
        {
            // If a modal is already open, the view on the existing OwnersBuildingModal is switched
            // instead of opening a second one.
            if (ModalActive)
            {
                var modal = GameManager.UIModelView.Modals.GetComponentInChildren<OwnersBuildingModal>();
                if (modal != null)
                {
                    modal.ShowView(view, contract);
                }
                return;
            }
            if (_prefab == null)
            {
                _prefab = Resources.Load<OwnersBuildingModal>("HUD/OwnerBuildingModal");
            }
            var modalNew = (OwnersBuildingModal)Instantiate(_prefab);
            modalNew.transform.SetParent(GameManager.UIModelView.Modals, false);
            modalNew.Show(this, view, contract);
        }

        protected override void BuildCompleted()
        {
			if (Name == "OwnersBuilding3")
			{
				SteamHelper.AchievementSet("achievement5");
			}

            // The build-an-owners-building contract hook runs only when _saveModel is null.
            if (ContractsManager.Instance != null && _saveModel == null)
            {
                ContractsManager.Instance.GetContractByGameplay(ContractGamePlay.BuildAnOwnersBuilding);
            }
            base.BuildCompleted();
        }

		public bool IsMaxUpgrade(){
			// Only the building named OwnersBuilding3 counts as fully upgraded. This is the same
			// name that grants the achievement in BuildCompleted.
			if (Name == "OwnersBuilding3") return(true);
			return(false);
		}

        void Start()
        {
            base.Start();
            // Trade resources are set up once, by the first owners building to start while the
            // list is empty.
            if (LogisticManager.Instance.TradeResourcesS.Count == 0) LogisticManager.Instance.SetTradeResource();
            StartCoroutine(DailyCoroutine());
        }

        void OnDestroy()
        {
            // LogisticManager may already be gone here, so traders are removed only while it
            // exists.
            if (LogisticManager.Instance != null)
            {
                var traders = LogisticManager.Instance.Calls.Where(item => item is TraderCall).ToList();
                foreach (var trader in traders)
                {
                    (trader as TraderCall).DestroyThis();
                }
            }
        }

        private IEnumerator DailyCoroutine()
        {
            while (true)
            {
                // The first pass runs right away, so the first check comes after six waits when
                // DaysToAutoTrade is 7.
                days++;
                if (days >= DaysToAutoTrade)
                {
                    var isOnTradeResources = LogisticManager.Instance.TradeResourcesS.Where(r => r.isOnRes).ToList();
                    if (isOnTradeResources.Count > 0) {
                        var traders = LogisticManager.Instance.Calls.Where(item=> item is TraderCall).Any();
                        // A trader is registered only if a trade resource has isOnRes set and no
                        // TraderCall is already queued. The counter resets either way.
                        if (!traders) LogisticManager.Instance.Register(new TraderCall(this));
                    }

                    days = 0;
                }
                yield return new WaitForSeconds(TimeManager.WaitTimeDay);
            }
        }

		/// <summary>
		/// The empty override keeps the base implementation from running for this building.
		/// </summary>
		public override void CheckPath ()
		{
		}

    }
}
