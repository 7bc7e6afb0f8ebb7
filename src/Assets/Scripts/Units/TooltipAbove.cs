/*
 * Icon strip that hovers above a world object on the HUD. Create spawns it with a hidden template
 * child. Add clones that template for each named icon, Remove and RemoveAll drop icons, and
 * AddProgress swaps the icons for one progress icon until RemoveProgress. Each LateUpdate places
 * the strip over the object in screen space, shrinks it with camera distance, hides it in free
 * camera or buying mode, and destroys it once the object is gone.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class TooltipAbove : MonoBehaviour
{
    /// <summary>
    /// Names in insertion order; index i matches the i-th smallest key of
    /// _tooltipsGameObjectsDictionary, which Remove and RefreshTooltipAbove rely on.
    /// </summary>
    List<string> _tooltipsNames = new List<string>();

    /// <summary>
    /// First child of the instance, kept inactive and cloned for each icon: child 0 is the fill
    /// image, child 1 the icon, and the root image the background.
    /// </summary>
    GameObject _tooltipPrefab;
    
    /// <summary>
    /// Keys come from the increasing static TooltipsPanel.toolTipsId, so sorting them gives
    /// insertion order.
    /// </summary>
    Dictionary<int, GameObject> _tooltipsGameObjectsDictionary = new Dictionary<int, GameObject>();

    public Sprite Normal;
    public Sprite Warning;
    public CanvasGroup CanvasGroup;
    public Canvas Canvas;
    
    protected GameObject _attachedGameObject;
    protected float _heightAbove;
    private GameObject _displayProgress;
    private float _displayProgressValue;

    private RectTransform rect;
    /// <summary>
    /// Set by an exclamation icon; keeps the strip visible beyond the hide distance even when
    /// CanBeHidden is set.
    /// </summary>
    protected bool HasExclamation = false;

    public bool CanBeHidden { get; protected set; }

    public bool IsVisible => CanvasGroup.alpha > 0;

    private void Start()
    {
        // LateUpdate positions the strip through this cached rect.
        rect = GetComponent<RectTransform>();
        GameManager.UIModelView.RegisterTooltip(this);
        Canvas.overrideSorting = true;
    }

    protected Vector3 position;
    
    protected void LateUpdate()
    {
        if (_attachedGameObject == null)
        {
            DestroyImmediate(gameObject);
            return;
        }

        position = _attachedGameObject.transform.position;
        
        if (GameManager.CameraController.FreeCamera || TerrainGrid.Instance.UserField.BuingMode)
        {
            CanvasGroup.alpha = 0;
            return;
        }

        Distance = Vector3.Distance(position, GameManager.CameraController.transform.position);
        // A distance of 220 world units hides strips created with canBeHidden.
        if (CanBeHidden && !HasExclamation && Distance > 220)
        {
            CanvasGroup.alpha = 0;
            return;
        }
        CanvasGroup.alpha = 1;

        // Scale tooltips by distance
        float distScaleFactor = Mathf.Sqrt(Mathf.Clamp(Distance * 0.02f, 1f, 5f));
        // Example: at distance 50 the clamp gives 1, so the scale is 1; at 200 it gives 4, a
        // factor of 2 and a scale of 0.5; from 250 on the factor stays at about 2.24, a scale of
        // about 0.45.
        float sc = 1f / distScaleFactor;
        transform.localScale = new Vector3(sc, sc, sc);

        // The same factor stretches the height offset, so the lift in world units grows with
        // distance up to the clamp.
        Vector3 pos = position + Vector3.up * _heightAbove * distScaleFactor;
        Vector3 camToWorldVec = position - Camera.main.transform.position;
        
        // X comes from the object's own screen point and Y from the lifted point; objects at or
        // behind the camera plane are moved off-screen to -1000.
        if (Vector3.Dot(Camera.main.transform.forward, camToWorldVec) > 0)
        {
            Vector3 scrPositionConstX = Camera.main.WorldToScreenPoint(position);
            Vector3 dynamicHeightPos  = Camera.main.WorldToScreenPoint(pos);
            Vector3 tmpVec = new Vector3(scrPositionConstX.x, dynamicHeightPos.y, 0);
            
            rect.position = tmpVec;
        }
        else rect.position = Vector3.one * -1000;

        // The fill is applied here each frame from the value set by AddProgress or UpdateProgress.
        if (_displayProgress != null)
        {
            _displayProgressFill.fillAmount = _displayProgressValue;
        }
    }

    private static TooltipAbove _prefab;
    /// <summary>
    /// Returns null when the UI or its tooltip container is missing; the instance is parented
    /// without keeping its world position.
    /// </summary>
    public static TooltipAbove Create(GameObject attachedGameObject, bool canBeHidden = false, float heightAbove = 10f)
    {
        if (GameManager.UIModelView == null || GameManager.UIModelView.TooltipsContainer == null)
            return null;

        if (_prefab == null)
            _prefab = Resources.Load<TooltipAbove>("HUD/Tooltips/TooltipAbove");
            
        TooltipAbove to;
        to = Instantiate(_prefab, GameManager.UIModelView.TooltipsContainer.transform, false);

            to.transform.localScale = Vector3.one;
            to._attachedGameObject = attachedGameObject;
            to._tooltipPrefab = to.transform.GetChild(0).gameObject;
            to._heightAbove = heightAbove;
            to._tooltipPrefab.SetActive(false);
            to.CanBeHidden = canBeHidden;
        
        return to;
    }

    public void Add(string name, bool warning = false, GameObject gameObject = null, bool isGood= false, string sInfo = null)
    {
        // Names are unique: a second Add with the same name does nothing.
        if (_tooltipsNames.Contains(name)) return;
        _tooltipsNames.Add(name);
        if (name == "exclamation")
        {
            HasExclamation = true;
        }

        GameObject tooltip = Instantiate(_tooltipPrefab);
        tooltip.transform.SetParent(transform);
        tooltip.transform.localScale = Vector3.one;
        tooltip.transform.position = new Vector3(tooltip.transform.position.x, tooltip.transform.position.z, 0);
        tooltip.transform.GetChild(0).GetComponent<Image>().fillAmount = 0f;
        Image im = tooltip.transform.GetChild(1).GetComponent<Image>();
        im.sprite = GameManager.GetTooltipTexture(name);
        tooltip.SetActive(true);
        Image bg = tooltip.GetComponent<Image>();
        bg.sprite = warning ? Warning : Normal;
        // The id is used up even when no panel entry is made, which keeps keys unique across all
        // strips.
        _tooltipsGameObjectsDictionary.Add(TooltipsPanel.toolTipsId, tooltip);
        if (gameObject != null)
        {
            TooltipsPanel.Instance.AddTooltips(im.sprite, isGood, gameObject, TooltipsPanel.toolTipsId, sInfo);
        }
        TooltipsPanel.toolTipsId++;
        // This reapplies sprites and backgrounds to every icon, and picks the warning background
        // from the name list.
        RefreshTooltipAbove();
    }

    public bool HasTooltipAbove(string name)
    {
        if (_tooltipsNames.Contains(name))
               return true;
        return false;
    }

    public void AddProgress(string name, float value, bool warning = false)
    {
        _displayProgressValue = value;
        // The value is always stored, but the progress icon is built only on the first call, so
        // later names and warning flags have no effect until RemoveProgress.
        if (_displayProgress != null) return;

        GameObject tooltip = Instantiate(_tooltipPrefab);
        tooltip.transform.SetParent(transform);
        tooltip.transform.localScale = Vector3.one;
        Image im = tooltip.transform.GetChild(1).GetComponent<Image>();
        im.sprite = GameManager.GetTooltipTexture(name);
        tooltip.SetActive(true);
        _displayProgress = tooltip;
        _displayProgressFill = _displayProgress.transform.GetChild(0).GetComponent<Image>();
        Image bg = tooltip.GetComponent<Image>();
        bg.sprite = warning ? Warning : Normal;
        // Regular icons stay hidden while progress is shown; RemoveProgress shows them again.
        foreach (var tooltipGameObject in _tooltipsGameObjectsDictionary.Values)
        {
            tooltipGameObject.SetActive(false);
        }
    }

    public void UpdateProgress(float value)
    {
        _displayProgressValue = value;
    }

    private Image _displayProgressFill;

    public void RemoveProgress()
    {
        if (_displayProgress == null) return;
        if (name == "exclamation")
        {
            HasExclamation = false;
        }

        Destroy(_displayProgress);
        _displayProgress = null;
        _displayProgressValue = 0;
        foreach (var tooltipGameObject in _tooltipsGameObjectsDictionary.Values)
        {
            tooltipGameObject.SetActive(true);
        }
    }

    public void Remove(params string[] names)
    {
        foreach (var n in names)
        {
            if (n == "exclamation")
            {
                HasExclamation = false;
            }

            int i = _tooltipsNames.IndexOf(n);
            if (i < 0) continue;
            _tooltipsNames.RemoveAt(i);
            // Example: names [a, b, c] with keys {7, 9, 12}; Remove("b") finds index 1 and so
            // removes key 9.
            int key = _tooltipsGameObjectsDictionary.Keys.OrderBy(k => k).ElementAt(i);
            if (_tooltipsGameObjectsDictionary[key] != null)
               Destroy(_tooltipsGameObjectsDictionary[key]);
            _tooltipsGameObjectsDictionary.Remove(key);
            TooltipsPanel.Instance.RemoveTooltip(key);
        }
    }
    
    public void RemoveAll()
    {
        // Destroy is deferred, so the icon objects last until the end of the frame, although both
        // collections are cleared at once.
        HasExclamation = false;
        foreach (var tooltipGameObject in _tooltipsGameObjectsDictionary)
        {
            Destroy(tooltipGameObject.Value);
            TooltipsPanel.Instance.RemoveTooltip(tooltipGameObject.Key);
        }
        _tooltipsGameObjectsDictionary.Clear();
        _tooltipsNames.Clear();
    }
    
    public void OnDestroy()
    {
        if(GameManager.UIModelView != null)
        GameManager.UIModelView.UnregisterTooltip(this);
    }

   

    /// <summary>
    /// Stops RefreshTooltipAbove from running again while it is already iterating.
    /// </summary>
    bool refreshTooltips = false;

    public void RefreshTooltipAbove()
    {
        var x = 0;
        if (refreshTooltips) return;

        refreshTooltips = true;
        // Entries are paired with names by position in key order, and x advances only for entries
        // that get refreshed.
        foreach (var tooltipGameObject in _tooltipsGameObjectsDictionary.OrderBy(t => t.Key))
        {
            if (_tooltipsNames[x] != null && _tooltipsNames.Count > x)
            {
                var name = _tooltipsNames[x];
                tooltipGameObject.Value.transform.GetChild(0).GetComponent<Image>().fillAmount = 0f;
                Image im = tooltipGameObject.Value.transform.GetChild(1).GetComponent<Image>();
                im.sprite = GameManager.GetTooltipTexture(name);
                tooltipGameObject.Value.gameObject.SetActive(true);
                Image bg2 = tooltipGameObject.Value.GetComponent<Image>();
                var warning2 =(name == "skull"
                          || name == "hunger"
                          || name == "dry"
                          || name == "field_insects" || name == "field_weeds" || name == "field_fungi" || name == "field_fungi" || name == "machinebroken");
                bg2.sprite = warning2 ? Warning : Normal;
                x++;
            }
        }
        refreshTooltips = false;
    }

    public void Click()
    {
        // Opens the first matching modal, checking Staff, Building, Field and Machine in that
        // order.
        if (_attachedGameObject != null)
        {
            var staff = _attachedGameObject.GetComponent<Staff>();
            if (staff != null)
            {
                StaffModal.Instantiate(staff);
            }
            else
            {
                var building = _attachedGameObject.GetComponent<Building>();
                if (building != null)
                {
                    building.ShowModal();
                }
                else
                {
                    var field = _attachedGameObject.GetComponent<Assets.Scripts.Field>();
                    if (field != null)
                    {
                        field.ShowModal();
                    }
                    else
                    {
                        var machine = _attachedGameObject.GetComponent<Machine>();
                        if(machine != null)
                        {
                            MachineModal.Instantiate(machine);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Updated in LateUpdate only when the strip is not hidden by free camera or buying mode.
    /// </summary>
    public float Distance;
}
