/*
 * Runs an apiary that owns a list of hive buildings, two resource stores and the staff assignment
 * that drives beekeeping calls. Awake builds the stores and an empty hive list. Start restores
 * saved data only if LoadModel set the save model first: it appends the saved stored and reserved
 * resources and starts a coroutine that, a few frames later, links the saved hives and reassigns
 * saved staff. Buy lets the player place a new hive within MaxDistanceToHive, pays for it and
 * links it, while Update toggles each hive's particles by camera distance and temperature.
 * GetModel writes staff ids, both stores and hive ids back out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Assets.Scripts.Contracts;
using System.Linq;

namespace Assets.Scripts.Buildings
{
	[AddComponentMenu("Farm Manager/Apiary building")]
	public class ApiaryBuilding : Building
	{
		/// <summary>
		/// Filled by Buy and AttachHives, and each hive added there gets Apiary set to this
		/// building.
		/// </summary>
		public List<HiveBuidling> Hives;
		/// <summary>
		/// The cap is checked only in Buy.
		/// </summary>
		public int MaxhiveCount = 10;
		public int MaxResourcesCapacity = 500;
		public int MaxProductionResourcesCapacity = 500;

		public StoredResources StoredProductionResources { get; private set; }
		public List<HoneyResource> HoneyResources;

		private ApiaryBuildingSerializableModel _animalsSaveModel;
		public float MaxDistanceToHive = 20;

		
		public void Awake()
		{
			// Keeps only the honey entries of GameManager.AnimalResources, filtered before
			// base.Awake runs.
			HoneyResources = GameManager.AnimalResources.Where(item => item is HoneyResource)
				.Select(item => item as HoneyResource).ToList();

			base.Awake();

			StoredResources = new StoredResources(MaxResourcesCapacity);
			StoredProductionResources = new StoredResources(MaxProductionResourcesCapacity);
			Hives = new List<HiveBuidling>();

			BuildingType = global::BuildingType.Animals;
		}

		public void Start()
		{
			base.Start();

			if (_animalsSaveModel != null)
			{
				if (_animalsSaveModel.StoredResources != null)
				{
					// Saved entries are appended to the stores built in Awake, not swapped in.
					StoredResources loadedStorage = _animalsSaveModel.StoredResources.GetObject();

					foreach (StoredResource storedResources in loadedStorage.StoredResourcesList)
					{
						StoredResources.StoredResourcesList.Add(storedResources);
					}

					foreach (StoredResource storedResources in loadedStorage.ReservedStoredResourcesList)
					{
						StoredResources.ReservedStoredResourcesList.Add(storedResources);
					}
				}

				if (_animalsSaveModel.StoredProducts != null)
				{
					StoredResources loadedStorage2 = _animalsSaveModel.StoredProducts.GetObject();

					foreach (StoredResource storedResources in loadedStorage2.StoredResourcesList)
					{
						StoredProductionResources.StoredResourcesList.Add(storedResources);
					}

					foreach (StoredResource storedResources in loadedStorage2.ReservedStoredResourcesList)
					{
						StoredProductionResources.ReservedStoredResourcesList.Add(storedResources);
					}
				}


				if (_animalsSaveModel.Hives != null)
				{
					// Hives and staff are resolved by Id from LogisticManager after three frames,
					// so anything not registered there by then is not linked.
					StartCoroutine(AttachHives());
				}
			}

			if (IsSelector)
				return;

			
		}

		private void Update()
		{
			base.Update();

			for (int i = 0; i < Hives.Count; i++)
			{
				HiveBuidling hive = Hives[i];
				if (hive == null)
					continue;

				float distance = GameManager.CameraController.DistanceToPoint(hive.transform.position);

				// Hides when farther than 20 and not already hidden, or whenever the temperature
				// is below 10. It shows only when within 20, hidden and above 10, so at exactly 10
				// a near hidden hive stays hidden.
				if ((distance > 20 && !hive.Hidden) || SeasonsManager.Instance.CurrentTemperature < 10)
				{
					hive.HideParticles();
				}
				else if (distance <= 20 && hive.Hidden && SeasonsManager.Instance.CurrentTemperature > 10)
				{
					hive.ShowParticles();
				}
			}
		}

		private IEnumerator AttachHives()
		{
			yield return null;
			yield return null;
			yield return null;

			// Only buildings whose Id is in the saved list and that are hives are taken, in
			// LogisticManager order.
			List<HiveBuidling> hives = LogisticManager.Instance.Buildings.Where(s => _animalsSaveModel.Hives.Contains(s.Id)).Where(s => s is HiveBuidling).Cast<HiveBuidling>().ToList();

			foreach (HiveBuidling hive in hives)
			{
				Hives.Add(hive);
			}

			// Link all hives to this apiary
			foreach (HiveBuidling hive in Hives)
				hive.Apiary = this;


			if (_animalsSaveModel.AssignedStaff != null && _animalsSaveModel.AssignedStaff.Length > 0)
			{
				List<Staff> staffsList = LogisticManager.Instance.Staff.Where(s => _animalsSaveModel.AssignedStaff.Contains(s.Id)).ToList();

				foreach (Staff staffitem in staffsList)
				{
					AssignStaff(staffitem);
				}
			}

			yield return new WaitForEndOfFrame();
		}

		/// <summary>
		/// Shows the "employee" marker while hives exist and no staff is assigned, and removes it
		/// otherwise.
		/// </summary>
		private void RefreshTooltip()
		{
			if (TooltipAbove != null)
			{
				if (AssignedStaff.Count() <= 0 && Hives.Count > 0)
				{
					TooltipAbove.Add("employee");
				}
				else
				{
					TooltipAbove.Remove("employee");
				}
			}
		}

		/// <summary>
		/// Every 5 real-time seconds, unaffected by time scale, reports each stored amount from
		/// both stores to ContractsManager, and loops until the coroutine is stopped.
		/// </summary>
		private IEnumerator CheckProduction()
		{
			while (true)
			{
				foreach (StoredResource storedResource in StoredResources.StoredResourcesList)
				{
					ContractsManager.Instance.OnHarvestAnimalResource(
						storedResource.Resource,
						storedResource.Amount);
				}

				foreach (StoredResource storedResource in StoredProductionResources.StoredResourcesList)
				{
					ContractsManager.Instance.OnHarvestAnimalResource(
						storedResource.Resource,
						storedResource.Amount);
				}

				yield return new WaitForSecondsRealtime(5);
			}
		}

		/// <summary>
		/// Buy one hive building
		/// </summary>
		public void Buy()
		{
			// First throws if GameManager.Buildings holds no hive prefab.
			Building _hivePrefab = GameManager.Buildings.First(item => item is HiveBuidling);

			// Balance and hive cap are checked up front, but payment happens only in the placement
			// callback.
			if (!GameManager.Wallet.HaveBalance(_hivePrefab.GetPrice) || this.Hives.Count >= MaxhiveCount)
				return;

			TerrainGrid.Instance.SelectModel(_hivePrefab, (pos, angle, info) =>
			{
				GameObject building = Instantiate(_hivePrefab.gameObject);

				building.transform.parent = GameManager.UserObjectsRoot.transform;

				// Rotating at the origin before moving to pos turns the building about its own
				// pivot.
				building.transform.position = Vector3.zero;
				building.transform.RotateAround(Vector3.zero, Vector3.up, angle);

				building.transform.position = pos;

				BoxCollider buildingCollider = building.GetComponentInChildren<BoxCollider>();

				List<Vector3> points = new List<Vector3>();

				// Samples a one-unit grid over the hive's bounds so the hive sits at the average
				// terrain height there.
				for (float x = buildingCollider.bounds.min.x; x < buildingCollider.bounds.max.x; x++)
				{
					for (float z = buildingCollider.bounds.min.z; z < buildingCollider.bounds.max.z; z++)
					{
						points.Add(new Vector3(x, 0, z));
					}
				}

				float avarageHeight = TerrainGenerator.AvarageHeight(points);

				GameManager.Wallet.Pay(_hivePrefab.Name, _hivePrefab.GetPrice);

				building.transform.position = new Vector3(building.transform.position.x, avarageHeight, building.transform.position.z);

				HiveBuidling hive = building.GetComponent<HiveBuidling>();

				hive.Apiary = this;
				hive.GetHoney(null, false);

				Hives.Add(hive);

				RefreshTooltip();
			}, transform.position, MaxDistanceToHive, 1f, this);
		}


		/// <summary>
		/// Demolish this apiary
		/// </summary>
		public void Sell()
		{
			GameManager.UIModelView.Demolish(this);

			RefreshTooltip();
		}

		/// <summary>
		/// Auto assign the first Staff person available
		/// </summary>
		public void AutoAssignStaff()
		{
			// Picks the first staff member not busy, in LogisticManager order; nothing happens if
			// everyone is busy.
			List<Staff> elems = LogisticManager.Instance.Staff.Where(staff => staff.IsBusy == false).ToList();
			if (elems.Count > 0)
				AssignStaff(elems[0]);
		}

		public void AssignStaff(Staff staff)
		{
			// Unassign all other staff that are not this ones
			foreach (Staff staffAssign in AssignedStaff)
			{
				if (staffAssign != staff)
				{
					staffAssign.UnassignedApiaryBuilding();

					Call call = LogisticManager.Instance.Calls.FirstOrDefault(item => item.ListenerObject != null && item.ListenerObject.GetMonoBehaviour() == this);

					if (call != null)
						call.Interrupt();
				}
			}

			base.AssignStaff(staff);
			RefreshTooltip();
		}


		public void Beekeeping(Staff staff)
		{
			bool exists = false;

			IEnumerable<Call> qcalls = LogisticManager.Instance.Calls.Where(item => item is ApiaryBuildingCall);

			if (qcalls != null || qcalls.Count() == 0)
			{
				exists = qcalls.Cast<ApiaryBuildingCall>().Where(item => item.StaffList != null).Any(item => item.StaffList.Any() == staff);
			}
			if (exists) return;

			// Registers a new apiary call for this staff member, with priority argument 0, unless
			// the check above found one.
			LogisticManager.Instance.Register(ApiaryBuildingCall.Create(this, staff), 0);
		}

		public override void ShowModal()
		{
			if (ModalActive)
				return;

			ApiaryBuildingModal modal =
				Instantiate(Resources.Load<ApiaryBuildingModal>("HUD/ApiaryBuildingModal"));

			modal.Show(this);
		}

		public override void Destroy()
		{
			// Iterates from the last hive back, so the loop stays valid if a hive's Destroy
			// removes it from Hives.
			int count = Hives.Count - 1;

			for (int i = count; i >= 0; i--)
			{
				Hives[i].Destroy();
			}


			base.Destroy();
		}

		public override SerializableModel GetModel()
		{
			return new ApiaryBuildingSerializableModel(base.GetModel() as BuildingSerializableModel)
			{
				AssignedStaff = AssignedStaff.Select(item => item.Id).ToArray(),
				StoredResources = new StoredResources.Model(StoredResources),
				StoredProducts = new StoredResources.Model(StoredProductionResources),
				Hives = Hives.Select(item => item.Id).ToArray()
			};
		}

		public override void LoadModel(SerializableModel model)
		{
			// The cast gives null for any other model type, and Start then skips restoring.
			_animalsSaveModel = model as ApiaryBuildingSerializableModel;

			base.LoadModel(_animalsSaveModel);
		}

		public override void ModelLoaded()
		{
			base.ModelLoaded();
		}
	}
}
