/*
 * Ability asset with a name and sprite; the localized name falls back to Name, and the
 * description, looked up as "ABILITIES." plus Name, falls back to empty.
 */
using I2.Loc;
using UnityEngine;

[CreateAssetMenu(menuName = "Ability")]
public class Ability : ScriptableObject
{
    public string Name;
    public Sprite Image;
    public string LocalizedName
    {
        get
        {
            return LocalizationManager.GetTermTranslation(Name) ?? Name;
        }
    }

    public string LocalizedDescription
    {
        get
        {
            return LocalizationManager.GetTermTranslation("ABILITIES." + Name) ?? string.Empty;
        }
    }
}
