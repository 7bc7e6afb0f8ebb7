/*
 * Chooses a destination for moving animals out of one AnimalsBuilding. Choose creates the modal
 * under Modals, shows it and shifts it right. Show sets the icon from the source's animal, builds
 * the list and hides other modals, and OnDestroy shows them again. The list holds other finished
 * buildings with the same animal name that can take tradeAmount. Each item receives target, source
 * and amount. The amount changes through ChangeValue steps or typed input in ChangeValueInput.
 */
using System.Linq;
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;

public class RelocateAnimalsChooserModal : BuildingModal {
    private static RelocateAnimalsChooserModal _prefab;

    private AnimalsBuildingListItem _animalsBuildingListItemPrefab;

    [Header("HUD Objects")]
    public GameObject StaffHouseListContainer;

    public InputField TradeAmount;

    private int tradeAmount;

    private AnimalsBuilding m_AnimalsBuilding;

    public void Show (AnimalsBuilding animalsBuilding) {
        m_AnimalsBuilding = animalsBuilding;

        _animalsBuildingListItemPrefab = Resources.Load<AnimalsBuildingListItem>("HUD/AnimalsBuildingListItem");

        BuildingIcon.sprite = m_AnimalsBuilding.CurrentAnimalPrefab.Sprite;

        RefreshControls();

        base.Show();

        GameManager.UIModelView.HideModals();
    }

    void RefreshControls () {
        // Candidates are every other building whose current animal has the same Name as the
        // source's.
        var buildings = LogisticManager.Instance.GetAllBuildings<AnimalsBuilding>()
            .Where(item => item != m_AnimalsBuilding && item.CurrentAnimalPrefab.Name == m_AnimalsBuilding.CurrentAnimalPrefab.Name)
            .ToList();

        foreach (Transform child in StaffHouseListContainer.transform) {
            Destroy (child.gameObject);
        }

        foreach (var animalsBuilding in buildings) {
            if (animalsBuilding.IsBeingBuilt)
                continue;

            if (animalsBuilding.CanAddAnimals(this.tradeAmount) == false)
                continue;

            AnimalsBuildingListItem animalsBuildingListItem = Instantiate(this._animalsBuildingListItemPrefab);

            animalsBuildingListItem.transform.SetParent(StaffHouseListContainer.transform);
            animalsBuildingListItem.SetData(animalsBuilding, m_AnimalsBuilding, this.tradeAmount);
        }
    }

    public void ChangeValue (int number) {
        // A step that would go below zero is ignored: 3 plus -5 leaves the amount at 3.
        int amount = this.tradeAmount + number;

        if (amount < 0)
            return;

        this.tradeAmount = amount;
        this.TradeAmount.text = this.tradeAmount +"";
    }

    public void ChangeValueInput () {
        int amount;
        bool parsed = int.TryParse(this.TradeAmount.text, out amount);

        // Unparsable or negative input shows 0.
        if (parsed == false || amount < 0) {
            this.TradeAmount.text = 0 + "";

            RefreshControls();
            return;
        }

        // Capped at the source's animal count. Typing 50 with 12 animals gives 12.
        amount = Mathf.Min(amount, this.m_AnimalsBuilding.AnimalsInBuildingCount);

        this.tradeAmount = amount;
        this.TradeAmount.text = this.tradeAmount + "";

        RefreshControls();
    }


    public static RelocateAnimalsChooserModal Choose (AnimalsBuilding animalBuilding) {
        if (_prefab == null) {
            _prefab = Resources.Load<RelocateAnimalsChooserModal>("HUD/RelocateAnimalsChooserModal");
        }

        var modal = Instantiate<RelocateAnimalsChooserModal>(_prefab);
        modal.transform.SetParent(GameManager.UIModelView.Modals, false);        
        modal.Show(animalBuilding);
        // Shifted after Show, because Show resets the anchored position to the centre.
        modal.transform.localPosition += new Vector3(500, 0, 0);
        return modal;
    }

    void OnDestroy () {
        if (_prefab != null) {
            Close();
        }

        // Brings back the modals that Show hid.
        GameManager.UIModelView.ShowModals();
        base.OnDestroy();
    }
}
