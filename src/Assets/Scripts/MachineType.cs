/*
 * Machine category asset whose display name is the localization term "MACHINE.TYPE." plus Name, or
 * Name itself when the lookup returns null.
 */
using I2.Loc;
using UnityEngine;

[CreateAssetMenu(menuName = "MachineType")]
public class MachineType : ScriptableObject
{
    public string Name;
    public Sprite Image;
    public bool IsVehicle;

    public string LocalizedName
    {
        get
        {
            var localized = LocalizationManager.GetTermTranslation("MACHINE.TYPE." + Name);
            return localized ?? Name;
        }
    }
}
