/*
 * Represents one land plot: a box collider on the UserField layer plus edge projectors that
 * outline it. In buy mode an extra overlay projector shows whether the plot is owned, buyable or
 * hovered. Create builds and registers a plot. SetProjectors redraws the outline from this plot's
 * ownership, its neighbours' ownership and the manager's buy mode. Own marks the plot owned; for a
 * purchase it also charges Price and refreshes buy mode on all plots. Neighbours are found with
 * short raycasts against the UserField layer.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System;

public class UserFieldItem : MonoBehaviour
{
    /// <summary>
    /// Edge projectors currently drawn for this plot. They are rebuilt by SetProjectors and tinted
    /// every frame in Update.
    /// </summary>
    private List<Projector> List = new List<Projector>();
    public BoxCollider Collider;
    public Bounds ColliderBounds;
    public bool CanBuy { get; private set; }
    public bool Owned;
    public Vector3 Position;

    private Projector _additionalProjector;

    public Projector Prefab, StraightLinePrefab;
    /// <summary>
    /// Overlay prefab, loaded once from Resources and shared by all plots.
    /// </summary>
    private static Projector _projectorPrefab;
    /// <summary>
    /// Records whether the pointer was over this plot last frame, so the hover sound plays once per
    /// entry.
    /// </summary>
    private bool _hover;

    public void SetActive(bool value)
    {
        foreach (Projector item in List)
        {
            // Outlines are shown only for owned plots, whatever value is passed.
            item.gameObject.SetActive(value && Owned);
        }
    }

    public static void Create(Bounds b, Transform parent, Projector prefab, Projector straightLinePrefab)
    {
        var go = new GameObject();
        // The layer must match the mask that IsOwned and Update raycast against.
        go.layer = LayerMask.NameToLayer("UserField");
        go.transform.SetParent(parent);
        var ufi = go.AddComponent<UserFieldItem>();
        ufi.Collider = go.AddComponent<BoxCollider>();
        ufi.Collider.size = b.size;
        ufi.Collider.center = b.center;
        // Stored one unit smaller than the box on each axis.
        ufi.ColliderBounds = new Bounds(b.center, b.size - Vector3.one);
        ufi.Prefab = prefab;
        ufi.StraightLinePrefab = straightLinePrefab;
        ufi.SetProjectors();
        TerrainGrid.Instance.UserField.UserFields.Add(ufi);
        // A new plot starts hidden; Own shows its outline later.
        ufi.SetActive(false);
        ufi.Position = new Vector3(b.center.x, 0, b.center.z);
    }

    public void SetProjectors()
    {
        // Buy mode swaps in the straight-line prefab.
        Projector prefab = TerrainGrid.Instance.UserField.BuingMode ? StraightLinePrefab : Prefab;
        foreach (var p in List)
        {
            // Previous projectors are removed first so that repeated calls do not stack outlines.
            Destroy(p);
        }
        List.Clear();
        if (Owned || (TerrainGrid.Instance.UserField.BuingMode && CanBuy))
        {
            var b = Collider.bounds;

            // An edge is drawn only where the neighbour on that side is not owned, so owned plots
            // merge into one outline. In buy mode a buyable plot draws all four edges.
            if (!IsOwned(Vector3.left) || ( TerrainGrid.Instance.UserField.BuingMode && CanBuy))
            {
                var left = Instantiate(prefab, transform);
                // orthographicSize is half the edge length, and aspectRatio makes the projected
                // width 2 * size * (1 / size / 2) = 1 unit. For example, extents.z 100 gives size
                // 100 and aspect 0.005: a strip 200 long and 1 wide, placed 100 above the left
                // edge.
                left.orthographicSize = b.extents.z;
                left.aspectRatio = 1 / left.orthographicSize / 2;
                // Each strip gets its own material copy, so setting its parameters does not change
                // the prefab's shared material.
                left.material = new Material(prefab.material);
                left.material.SetFloat("_SizeY", left.orthographicSize / 2f);
                left.material.SetFloat("_SizeX", 1);
                left.transform.position = b.center + new Vector3(-b.extents.x, 100, 0);
                List.Add(left);
                left.gameObject.SetActive(true);
            }

            if (!IsOwned(Vector3.right) || (TerrainGrid.Instance.UserField.BuingMode && CanBuy))
            {
                var right = Instantiate(prefab, transform);
                right.orthographicSize = b.extents.z;
                right.aspectRatio = 1 / right.orthographicSize / 2;
                right.material = new Material(prefab.material);
                right.material.SetFloat("_SizeY", right.orthographicSize / 2f);
                right.material.SetFloat("_SizeX", 1);
                right.transform.position = b.center + new Vector3(b.extents.x, 100, 0);
                List.Add(right);
                right.gameObject.SetActive(true);
            }

            if (!IsOwned(Vector3.forward) || (TerrainGrid.Instance.UserField.BuingMode && CanBuy))
            {
                var up = Instantiate(prefab, transform);
                up.orthographicSize = b.extents.x;
                up.aspectRatio = 1 / up.orthographicSize / 2;
                up.material = new Material(prefab.material);
                up.material.SetFloat("_SizeY", up.orthographicSize / 2f);
                up.material.SetFloat("_SizeX", 1);
                up.transform.position = b.center + new Vector3(0, 100, b.extents.z);
                // Front and back strips span the x extent, so they are turned a quarter turn (in
                // radians) around the vertical axis.
                up.transform.RotateAroundLocal(Vector3.up, (float)Math.PI * 0.5f);
                List.Add(up);
                up.gameObject.SetActive(true);
            }

            if (!IsOwned(Vector3.back) || (TerrainGrid.Instance.UserField.BuingMode && CanBuy))
            {
                var down = Instantiate(prefab, transform);
                down.orthographicSize = b.extents.x;
                down.aspectRatio = 1 / down.orthographicSize / 2;
                down.material = new Material(prefab.material);
                down.material.SetFloat("_SizeY", down.orthographicSize / 2f);
                down.material.SetFloat("_SizeX", 1);
                down.transform.position = b.center + new Vector3(0, 100, -b.extents.z);
                down.transform.RotateAroundLocal(Vector3.up, (float)Math.PI * 0.5f);
                List.Add(down);
                down.gameObject.SetActive(true);
            }
        }
    }

    public void EnableBuyMode()
    {
        // Only the four axis neighbours count here, unlike OwnNeigbour, which also checks
        // diagonals.
        CanBuy = !Owned && (IsOwned(Vector3.forward) || IsOwned(Vector3.back) || IsOwned(Vector3.left) || IsOwned(Vector3.right));

        // Plots that are neither owned nor buyable get no overlay.
        if (!CanBuy && !Owned) return;

        if (_projectorPrefab == null)
        {
            _projectorPrefab = Resources.Load<Projector>("UserfieldSelectorProjector");
        }
        _additionalProjector = Instantiate(_projectorPrefab);
        _additionalProjector.transform.SetParent(Collider.transform);
        _additionalProjector.transform.position = new Vector3(Collider.center.x, 30, Collider.center.z);
        _additionalProjector.material = new Material(_projectorPrefab.material);
        // The overlay covers the plot square, using half the box width as its size.
        _additionalProjector.orthographicSize = Collider.size.x / 2;
        _additionalProjector.aspectRatio = 1f;
        _additionalProjector.material.SetFloat("_SizeX", _additionalProjector.orthographicSize);
        _additionalProjector.material.SetFloat("_SizeY", _additionalProjector.orthographicSize);

        if (Owned)
        {
            // Owned plots are tinted blue and buyable ones white, both at alpha 25.
            _additionalProjector.material.SetColor("_Color", new Color32(0, 0, 255, 25));
        }
        else
        {
            _additionalProjector.material.SetColor("_Color", new Color32(255, 255, 255, 25)); 
        }
    }

    private bool IsOwned(Vector3 direction)
    {
        RaycastHit hit = new RaycastHit();
        // The ray runs one plot width from the centre. Unity does not report a collider the ray
        // starts inside, so any hit is the adjacent plot.
        if (Physics.Raycast(Collider.center, direction, out hit, Collider.size.x, LayerMask.GetMask("UserField")))
        {
            UserFieldItem uf = hit.transform.gameObject.GetComponent<UserFieldItem>();
            if (uf != null && uf.Owned)
            {
                return true;
            }
        }
        return false;
    }

    public void DisableBuyMode()
    {
        CanBuy = false;
        if (_additionalProjector != null)
        {
            Destroy(_additionalProjector);
            _additionalProjector = null;
        }
    }

    public void Own(bool bought = false)
    {
        // Price is read before Owned is set, so this plot is not counted in its own price.
        float price = Price;
        Owned = true;
        SetActive(true);
        UnitySingleton<MiniMap>.Instance.SetCamera();
        SetProjectors();
        if (bought)
        {
            GameManager.Wallet.Pay("NewLand", price, 1);
            // Rerunning buy mode after payment recomputes which plots are buyable now that this
            // one is owned.
            TerrainGrid.Instance.UserField.BuyMoreLand(true);
            SteamHelper.AchievementSet("achievement17");
            UnitySingleton<MiniMap>.Instance.Init();
        }
    }

    public float Price
    {
        get
        {
            // Price is area times the training factor. Once two or more plots are owned, it adds
            // half that amount again times 1.25^(owned - 1). For example, a 200 by 200 plot with
            // factor 1 and 3 plots owned costs 40000 + 40000 * 1.5625 * 0.5 = 71250.
            float areaPrice = Collider.bounds.size.x * Collider.bounds.size.z * TrainingFactor.LandManagmentFactory;

            int ownAmount = TerrainGrid.Instance.UserField.UserFields.Where(item => item.Owned).Count();

            float multiplier = Mathf.Pow(1.25f, Mathf.Max(0, ownAmount - 1));

            // With fewer than two owned plots there is no surcharge, so the price is just the area
            // price.
            if(ownAmount < 2)
            {
                multiplier = 0f;
            }

            return Mathf.RoundToInt(areaPrice + areaPrice * multiplier * 0.5f);
        }
    }

    public void Update()
    {
        if (TerrainGrid.Instance.UserField.BuingMode && !Owned && CanBuy)
        {
            Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
            // Moving the origin 100 units back along the ray lets it start above the plot boxes,
            // which reach y 200, so the boxes are hit from outside.
            ray.origin = ray.GetPoint(-100);
            RaycastHit t = new RaycastHit();
            bool hit = Physics.Raycast(ray, out t, float.MaxValue, LayerMask.GetMask("UserField"));
            // Hover is ignored while a purchase modal is open, and only a hit on this plot's own
            // collider counts.
            if (!TerrainGrid.Instance.UserField.BuyNewLandModal && hit && t.transform == transform)
            {
                _additionalProjector.material.SetColor("_Color", new Color32(0, 255, 0, 25));
                if (!_hover)
                {
                    AudioManager.Instance.Play("ButtonHover");
                    _hover = true;
                }
                if (Input.GetMouseButtonDown(0))
                {
                    AudioManager.Instance.Play("ButtonClick");
                    BuyNewLandModal.Create(this);
                }
            }
            else
            {
                _additionalProjector.material.SetColor("_Color", new Color32(255, 255, 255, 25));
                _hover = false;
            }
        }

        // Outlines fade from white toward grey as snow increases.
        var color = Color.Lerp(Color.white, new Color(0.5f, 0.5f, 0.5f), SeasonsManager.Instance.Snow);

        for (int i = 0; i < List.Count; i++)
        {
            List[i].material.color = color;
        }
    }
}
