/*
 * Fills a building description panel from a Building. It sets the title, icon, description, price
 * and monthly cost, colored by whether cash covers the price, plus one type-specific subpanel and
 * a requirements box. The requirements box is reset on each call and then filled by checks run in
 * order: missing training chain, not enough money, scenario block and an existing owners building.
 * The last two checks replace any text set before them. The shown building stays available through
 * Building.
 */
using Assets.Scripts.Buildings;
using I2.Loc;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class BuildingDescriptionPanel : MonoBehaviour
{
    public Text Title;
    public Image Image;
    public Text Description;
    public Text Price;
    public Text PriceMonthly;
    public Color NoMoneyTextColor;

    public GameObject PanelAnimalsBuilding;
    public GameObject PanelAvailableAnimalsGrid;

    public GameObject PanelProductionBuilding;
    public GameObject PanelAvailableProductionGrid;

    public GameObject PanelStaffBuilding;
    public Text TextStaffType;
    public Text TextBedsCount;

    public GameObject PanelWarehouseBuilding;
    public Text TextResourceType;
    public Text TextMaxCapacity;

    public Text Requirements;

    public Building Building { get; private set; }
    public string Name { get; private set; }

    public void SetData(Building building)
    {
        Building = building;
        Title.text = building.DisplayName;
        Image.sprite = building.Icon;
        Description.text = building.LocalizeDescription;
        // "#,0" gives group separators and no decimals, using the game's number formatter.
        Price.text = building.GetPrice.ToString("#,0", GameManager.NumberFormatter);
        var monthly = building.GetMonthly.ToString("#,0", GameManager.NumberFormatter);
        PriceMonthly.text = "+ " + monthly + " / " + I2.Loc.LocalizationManager.GetTermTranslation("Monthly");

        // Price equal to cash counts as affordable; only a higher price turns both texts to
        // NoMoneyTextColor.
        if (building.GetPrice > GameManager.Wallet.Cash)
        {
            Price.color = NoMoneyTextColor;
            PriceMonthly.color = NoMoneyTextColor;
        }
        else
        {
            Price.color = Color.white;
            PriceMonthly.color = Color.white;
        }

        // Each subpanel is shown by a type check; the else-if chain below fills only the first
        // active one, in the order animals, production, staff, warehouse.
        PanelAnimalsBuilding.SetActive(building is AnimalsBuilding);
        PanelProductionBuilding.SetActive(building is ProductionBuilding);
        PanelStaffBuilding.SetActive(building is StaffBuilding);
        PanelWarehouseBuilding.SetActive(building is WarehouseBuilding);

        if (PanelAnimalsBuilding.activeSelf)
        {
            // Old icons are cleared first, so repeated calls don't pile up entries.
            PanelAvailableAnimalsGrid.transform.RemoveAllChilds(false);
            var ab = building as AnimalsBuilding;
            // Shows at most the first six possible animals.
            for (int i = 0; i < Mathf.Min(ab.PossibleAnimals.Count, 6); i++)
            {
                GridItemRectangle.Instantiate(PanelAvailableAnimalsGrid.transform, ab.PossibleAnimals[i].Sprite);
            }
        }
        else if (PanelProductionBuilding.activeSelf)
        {
            PanelAvailableProductionGrid.transform.RemoveAllChilds(false);
            var pr = building as ProductionBuilding;
            // Only the first six productions are scanned; addItem becomes true when an earlier
            // entry has the same resource, so [Milk, Milk, Cheese] shows Milk and Cheese. Null
            // resources are skipped.
            for (int i = 0; i < Mathf.Min(pr.AvailableProductions.Length, 6); i++)
            {
                bool addItem = false;
                if (i > 0)
                {
                    for (int s = i - 1; s >= 0; s--)
                    {
                        if (pr.AvailableProductions[i].ResourceProduced == pr.AvailableProductions[s].ResourceProduced)
                        {
                            addItem = true;
                            break;
                        }
                    }
                }

                if (addItem == true) { continue; }

                if (pr.AvailableProductions[i].ResourceProduced != null)
                {
                    GridItemRectangle.Instantiate(PanelAvailableProductionGrid.transform, pr.AvailableProductions[i].ResourceProduced);
                }
            }
        }
        else if (PanelStaffBuilding.activeSelf)
        {
            var sb = building as StaffBuilding;

            TextStaffType.text = sb.IsForSeasons ? LocalizationManager.GetTermTranslation("SeasonsEmployee") : LocalizationManager.GetTermTranslation("PermamentEmployee");
            TextBedsCount.text = sb.MaxAssignedStaffCount.ToString();
        }
        else if (PanelWarehouseBuilding.activeSelf)
        {
            var ws = building as WarehouseBuilding;
            string types = string.Empty;
            foreach (var item in ws.Type)
            {
                // Each type is localized through the "RESOURCETYPE." term prefix and followed by
                // ", ".
                types += I2.Loc.LocalizationManager.GetTermTranslation("RESOURCETYPE." + item.ToString()) + ", ";
            }
            // Trims the trailing space and then the comma: "Grain, Milk, " becomes "Grain, Milk".
            types = types.TrimEnd();
            types = types.TrimEnd(',');

            TextResourceType.text = types;
            TextMaxCapacity.text = ws.GetCapacity.ToString("0");
        }

        // Hidden and cleared on every call, so a previous building's requirements don't carry
        // over.
        Requirements.transform.parent.gameObject.SetActive(false);
        Requirements.text = null;
        string text = null;
        var lines = new List<string>();
        // Walks up the training chain, adding a line for each training not yet owned. It stops at
        // an owned training or at one whose Parent is 0.
        if (building.RequiredTraining > 0 && !TrainingsManager.Instance.HasTraining(building.RequiredTraining))
        {
            Requirements.transform.parent.gameObject.SetActive(true);
            var parentId = building.RequiredTraining;
            while (!TrainingsManager.Instance.HasTraining(parentId))
            {
                lines.Add(TrainingsManager.Instance.TrainingNeeded(parentId));
                if (TrainingsManager.Instance.GetTraining(parentId).Parent == 0)
                {
                    break;
                }
                parentId = TrainingsManager.Instance.GetTraining(parentId).Parent;
            }
        }
        // Reversed so prerequisites come first: required 3 → parent 2 → owned 1 collects [3, 2]
        // and lists 2 then 3.
        lines.Reverse(); 
        foreach (var training in lines)
        {
            // The first line gets "- " with no newline; with no lines, text stays null.
            if (text == null)
            {
                text += "- ";
            }
            else
            {
                text += "\n- ";
            }
            text += training;
        }
        Requirements.text = text;

        if (building.GetPrice > GameManager.Wallet.Cash)
        {
            Requirements.transform.parent.gameObject.SetActive(true);
            // The money line is put before the existing requirements as a dash item, or stands
            // alone without a dash when there are none.
            if (Requirements.gameObject.activeSelf)
            {
                var textarbyVedi = Requirements.text;
                if (textarbyVedi != string.Empty)
                {
                    Requirements.text = "- " + I2.Loc.LocalizationManager.GetTermTranslation("NotEnoughMoney") + "\n" + textarbyVedi;
                }
                else
                {
                    Requirements.text = I2.Loc.LocalizationManager.GetTermTranslation("NotEnoughMoney");
                }
            }
        }

        // A scenario block replaces all earlier requirement text.
        if (!Scenerio.CanBuild(building.Name))
        {
            Requirements.transform.parent.gameObject.SetActive(true);
            Requirements.text = I2.Loc.LocalizationManager.GetTermTranslation("BlockedInScenerio");
        }

        if (building is OwnersBuilding)
        {
            // Only one owners building is allowed; this runs last, so its message wins over every
            // other requirement.
            if (LogisticManager.Instance.GetBuildings.FirstOrDefault(item => item is OwnersBuilding) != null)
            {
                Requirements.transform.parent.gameObject.SetActive(true);
                Requirements.text = I2.Loc.LocalizationManager.GetTermTranslation("CantBuildMoreThanOne");
            }
        }
    }
}
