/*
 * Fills a UI card with a road prefab's localized title, localized description and price, loading
 * the prefab from Resources/Roads by the given name.
 */
using Assets.Scripts;
using UnityEngine;
using UnityEngine.UI;
using I2.Loc;

public class RoadDescription : MonoBehaviour
{
    public Text Name;

    public Text Description;

    public Text Price;


    public string road;

    public void SetData(string road)
    {
        this.road = road;
        var r = Resources.Load<Road>(string.Format("Roads/{0}", road));
        Name.text = LocalizationManager.GetTermTranslation($"ROAD.{r.name}.Title");
        Description.text = LocalizationManager.GetTermTranslation($"ROAD.{r.name}.Description");
        // Concatenating an empty string turns the price into text.
        Price.text = r.Price + string.Empty;
    }
}
