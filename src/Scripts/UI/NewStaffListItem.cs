/*
 * A row for a hire candidate, showing portrait, shirt colour, name, wage and abilities. For
 * seasonal staff it also shows the date their contract would end. The factory caches the prefab,
 * clones it under the parent and calls SetData. Click passes the candidate to the callback with a
 * null building.
 */
using System;
using System.Linq;

using Assets.Scripts.Loans;

using UnityEngine;
using UnityEngine.UI;

using cakeslice;
using I2.Loc;

public class NewStaffListItem : MonoBehaviour
{
  #region Fields


  private Action<StaffHeader, StaffBuilding> _onClick;

  private static NewStaffListItem _prefab;

  public Color SelectionColor;

  #endregion

  #region Properties

  public StaffHeader Staff { get; private set; }

  #endregion

  #region HUD Objects

  [Header("HUD Objects")]
  public Image Icon;
  public Image Shirt;
  public Text NameSurname;
  public GameObject AbilitiesContainer;

  public Button ButtonHire;
  public Text Wage;

  public Text HireTo;

  #endregion

  #region Initialization


  public void SetData(StaffHeader staff, Action<StaffHeader, StaffBuilding> onClick, bool canHire)
  {
    Staff = staff;
    _onClick = onClick;

    Icon.sprite = staff.Head.Icon;
    NameSurname.text = Staff.FullName;
    Shirt.color = staff.Colors[0];

    // The ability rows already in the prefab are reused in order, and extra rows are cloned from
    // the first one. If there are more rows than abilities, the spares keep their prefab content.
    var abilitiesListItems = AbilitiesContainer.GetComponentsInChildren<AbilitiesListItem2>();

    // Sorted by ability name in descending order, so abilities named B, A and C display as C, B,
    // A.
    var abilities = Staff.Abilities.OrderByDescending(item => item.Key.Name).ToList();
    
    for (int i = 0; i < abilities.Count; i++)
    {
      AbilitiesListItem2 abilitieslistItm = null;
      if (i >= abilitiesListItems.Length)
      {
        abilitieslistItm = Instantiate(abilitiesListItems[0]);
        abilitieslistItm.transform.SetParent(AbilitiesContainer.transform, false);
      }
      else
      {
        abilitieslistItm = abilitiesListItems[i];
      }

      abilitieslistItm.SetData(staff, abilities[i].Key);
    }

    ButtonHire.interactable = canHire;

    // "#,0" groups thousands and still shows 0 for a zero wage.
    Wage.text = staff.Wage.ToString("#,0", GameManager.NumberFormatter);

    if (staff.IsSeasons)
    {
      HireTo.gameObject.SetActive(true);
      // 90 is divided by GameTimeDaysMultiplier to get a game-time offset. That offset is added to
      // the current game time and shown as a real date.
      var jsTimeEndTemp = TimeManager.Instance.GameTime + (90f / TimeManager.GameTimeDaysMultiplier);
      HireTo.text = LocalizationManager.GetTermTranslation("SeasonsHireTo") + TimeManager.GameToRealTime(jsTimeEndTemp).ToString("dd.MM.yyyy");

    }
    else
    {
      HireTo.gameObject.SetActive(false);
    }
  }

  public void Click()
  {
    if (_onClick != null)
      _onClick(Staff, null);
  }
  #endregion
  #region Factory methods

  public static NewStaffListItem Instantiate(Transform parent, StaffHeader staff, Action<StaffHeader, StaffBuilding> onClick, bool canHire)
  {
    if (_prefab == null)
      _prefab = Resources.Load<NewStaffListItem>("HUD/NewStaffListItem");

    NewStaffListItem item = Instantiate(_prefab);
    item.transform.SetParent(parent, false);
    item.SetData(staff, onClick, canHire);
    return item;
  }

  #endregion

}
