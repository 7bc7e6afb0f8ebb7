/*
 * Shows a wind turbine's energy output and monthly cost. The values set by SetData are recomputed
 * every frame in Update, so they follow the building while the panel is open.
 */
using UnityEngine;
using UnityEngine.UI;


public class WindTurbineBuildingModal : BuildingModal
{
    [Header("HUD Objects")]
    public Transform ResourcesList;
    public Text PriceMonthly;
    public Text EnergyGainedText;
    public Text EnergyGainedNumberText;
    
    private WindTurbineBuilding _windTurbineBuilding;    

    public void SetData(WindTurbineBuilding building)
    {
        Building = building;
        _windTurbineBuilding = building;

        EnergyGainedText.text = I2.Loc.LocalizationManager.GetTermTranslation("EnergyGained");
        // The stored kWh is scaled and truncated: 100 shows as 53.
        int kWhconverted = (int)(_windTurbineBuilding.kWh * 0.53f);
        EnergyGainedNumberText.text = kWhconverted + "";
        
        //update price
        string convertedPrice = _windTurbineBuilding.GetMonthly.ToString("#,0", GameManager.NumberFormatter);
        PriceMonthly.text = convertedPrice + " / " + I2.Loc.LocalizationManager.GetTermTranslation("Monthly");
    }

    public void Update()
    {
        EnergyGainedText.text = I2.Loc.LocalizationManager.GetTermTranslation("EnergyGained");
        int kWhconverted = (int)(_windTurbineBuilding.kWh * 0.53f);
        EnergyGainedNumberText.text = kWhconverted + "";

        //update price
        string convertedPrice = _windTurbineBuilding.GetMonthly.ToString("#,0", GameManager.NumberFormatter);
        PriceMonthly.text = convertedPrice + " / " + I2.Loc.LocalizationManager.GetTermTranslation("Monthly");
        base.Update();
    }

    public void Show(WindTurbineBuilding building)
    {
        SetData(building);
        base.Show(building);
    }
}
