/*
 * Shows a staff member's head icon from a prefab cached on the first Instantiate, and opens
 * StaffModal for that staff when clicked.
 */
using UnityEngine;

public class StaffThumbnail : MonoBehaviour
{
    public UnityEngine.UI.Image image;

    public Staff Staff { get; private set; }

    public void SetData(Staff staff)
    {
        Staff = staff;

        // Unlike StaffListItem, this does not check Head for null.
        image.sprite = staff.Head.Icon;
    }

    public void OnClick()
    {
        StaffModal.Instantiate(Staff, null);
    }

    private static StaffThumbnail _prefab;

    public static StaffThumbnail Instantiate(Transform parent, Staff staff)
    {
        if (_prefab == null)
        {
            _prefab = Resources.Load<StaffThumbnail>("HUD/StaffThumbnail");
        }

        StaffThumbnail S = GameObject.Instantiate(_prefab);
        S.transform.SetParent(parent, false);
        S.SetData(staff);

        return S;
    }
}
