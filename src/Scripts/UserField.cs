/*
 * Manages the grid of land plots the player can own. CreateGrid builds one UserFieldItem per cell
 * and records the total area. The queries test or clamp points against all plots, or only against
 * owned plots and their neighbours. The buy-mode methods switch every plot and the camera into a
 * top-down land-purchase view and back again.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Threading;

public class UserField : MonoBehaviour
{
    public Projector Prefab, StraightLinePrefab;
    public List<UserFieldItem> UserFields;
    public Bounds WholeArea;
    public bool BuingMode;
    public bool BuyNewLandModal;

    public void Awake() {}

    public void Update()
    {
        // Cancel input leaves buy mode through the same path as an explicit EndBuingMode call.
        if(BuingMode && InputExtension.IsCancel)
        {
            EndBuingMode();
        }
    }

    void CreateProjectors(Bounds b)
    {
        UserFieldItem.Create(b, this.transform, Prefab, StraightLinePrefab);
    }

    public void CreateGrid(Vector3 center, Vector3 size, Vector3 amount)
    {
        // The first cell centre is offset so the grid is centred on center. For example, center 0,
        // size 200 and amount 3 give start -300 + 100 = -200, with cells at -200, 0 and 200.
        Vector3 start = center - Vector3.Scale(size, amount / 2) + size / 2;
        start.y = 0;
        Bounds b = new Bounds(start, size);
        // UserFieldItem.Create appends to TerrainGrid.Instance.UserField.UserFields, so this list
        // is filled only when this component is that instance.
        UserFields = new List<UserFieldItem>();
        // The prefabs are deactivated because they serve only as templates for the cloned edge
        // projectors.
        Prefab.gameObject.SetActive(false);
        StraightLinePrefab.gameObject.SetActive(false);
        for (int i = 0; i < amount.x; i++)
        {
            for (int j = 0; j < amount.z; j++)
            {
                // Each cell box is 400 high and centred on y 0.
                CreateProjectors(new Bounds(start + new Vector3(size.x * i, 0, size.z * j), new Vector3(size.x, 400, size.z)));
            }
        }

        foreach (var userField in UserFields)
        {
            // WholeArea starts as one cell-sized box at the first cell and grows to enclose every
            // plot.
            b.Encapsulate(userField.Collider.bounds);
        }

        WholeArea = b;
    }

    public void SetActive(bool value)
    {
        foreach (var userField in UserFields)
        {
            userField.SetActive(value);
        }
    }

    public bool IsPointInsidePlayerArea(Vector3 p, bool onlyAllowed = false)
    {
        foreach (var userField in UserFields)
        {
            // With onlyAllowed false every plot counts; otherwise only owned plots do.
            if (userField.Owned || !onlyAllowed)
            {
                if (userField.Collider.bounds.Contains(p))
                    return true;
            }
        }
        return false;
    }

    public Vector3 ClosestPointInsidePlayerArea(Vector3 destPoint, bool onlyAllowed = false)
    {
        var min = float.MaxValue;
        var closestPoint = destPoint;
        foreach (var userField in UserFields)
        {
            // With onlyAllowed, owned plots and plots next to an owned plot are candidates. If
            // none qualifies, the original point is returned unchanged.
            if (!onlyAllowed || userField.Owned || this.OwnNeigbour(userField.Position))
            {
                var cp = userField.Collider.bounds.ClosestPoint(destPoint);
                // Distance is measured in XZ only, so height is ignored.
                var dist = destPoint.XZDistance(cp);
                if (dist < min)
                {
                    min = dist;
                    closestPoint = cp;
                }
            }
        }
        return closestPoint;
    }
    
    public Vector3 Center(bool owned = true)
    {
        var amount = 0;
        var center = Vector3.zero;
        foreach (var uf in UserFields)
        {
            if (!owned || uf.Owned)
            {
                amount++;
                center += uf.Collider.center;
            }
        }

        // With no matching plots this returns zero rather than dividing by zero.
        if (amount == 0)
        {
            return Vector3.zero;
        }

        return center / amount;
    }

    public Bounds OwnedBounds
    {
        get
        {
            // The box starts as a point at the owned centre and grows to take in each owned plot's
            // box.
            Bounds b = new Bounds(Center(), Vector3.zero);

            for (int i = 0; i < UserFields.Count; i++)
            {
                UserFieldItem uf = UserFields[i];
                if (uf.Owned)
                {
                    b.Encapsulate(uf.Collider.bounds);
                }
            }

            return b;
        }
    }

    public Bounds BuyableBounds
    {
        get
        {
            Bounds b = new Bounds(Center(), Vector3.zero);

            for (int i = 0; i < UserFields.Count; i++)
            {
                UserFieldItem uf = UserFields[i];
                if (uf.CanBuy || uf.Owned)
                {
                    b.Encapsulate(uf.Collider.bounds);
                }
            }

            return b;
        }
    }

    public UserFieldItem Get(Vector3 v)
    {
        foreach (var uf in UserFields)
        {
            // Matches only a plot whose centre lies exactly at v in XZ.
            if (uf.Collider.bounds.center.XZDistance(v) == 0)
                return uf;
        }
        return null;
    }

    public bool OwnNeigbour(Vector3 v)
    {
        // Checks the eight plots whose centres are 200 units away along the axes and diagonals,
        // then the plot at v itself. It returns true at the first owned one.
        UserFieldItem uf = Get(v + Vector3.left * 200);

        if (uf != null && uf.Owned)
            return true;

        uf = Get(v + Vector3.right * 200);

        if (uf != null && uf.Owned)
            return true;

        uf = Get(v + Vector3.forward * 200);

        if (uf != null && uf.Owned)
            return true;

        uf = Get(v + Vector3.back * 200);

        if (uf != null && uf.Owned)
            return true;

        uf = Get(v + (Vector3.back + Vector3.left) * 200);

        if (uf != null && uf.Owned)
            return true;

        uf = Get(v + (Vector3.back + Vector3.right) * 200);

        if (uf != null && uf.Owned)
            return true;

        uf = Get(v + (Vector3.forward + Vector3.right) * 200);

        if (uf != null && uf.Owned)
            return true;

        uf = Get(v + (Vector3.forward + Vector3.left) * 200);

        if (uf != null && uf.Owned)
            return true;

        uf = Get(v);
        if (uf != null && uf.Owned)
            return true;

        return false;
    }

    public void BuyMoreLand(bool newLandBuyed = false)
    {
        Modal.CloseAll();
        var areaSize = WholeArea.size.x;

        UiLogic ui = GameManager.UIModelView;
        if (ui != null && !newLandBuyed)
        {
            ui.SetIsBuyingLand(true);
            ui.Menu.BuyNewLand(true);
        }

        foreach (var item in UserFields)
        {
            // After a purchase, each plot's overlay is removed before it is rebuilt, so CanBuy is
            // recomputed around the newly owned plot.
            if (newLandBuyed)
                item.DisableBuyMode();
            item.EnableBuyMode();
            item.SetProjectors();
        }

        BuingMode = true;
        BuyNewLandModal = false;
        // BuyableBounds reads CanBuy, so it must come after the EnableBuyMode loop.
        var buyableBounds = BuyableBounds;
        var z = buyableBounds.size.z;
        // Width is divided by the aspect so the larger of depth and aspect-corrected width decides
        // the view size. For example, bounds 600 by 400 at aspect 1.5 give max(400, 400) * 0.5 + 6
        // = 206.
        var x = buyableBounds.size.x / Camera.main.aspect;
        GameManager.CameraController.DisableCam(new Vector3(buyableBounds.center.x, 200, buyableBounds.center.z), Quaternion.LookRotation(Vector3.down), Mathf.Max(z, x) * 0.5f + 6);
    }

    public void EndBuingMode()
    {
        BuingMode = false;
        GameManager.CameraController.EnableCam();
        UiLogic ui = GameManager.UIModelView;
        if (ui != null)
        {
            ui.SetIsBuyingLand(false);
            ui.Menu.BuyNewLand(false);
            var buyNewLandModal = GameManager.UIModelView.Modals.GetComponentInChildren<BuyNewLandModal>();
            if (buyNewLandModal != null)
            {
                buyNewLandModal.Close();
            }
        }

        foreach (var item in UserFields)
        {
            // BuingMode is already false, so SetProjectors draws the normal outlines again.
            item.DisableBuyMode();
            item.SetProjectors();
        }

    }
}
