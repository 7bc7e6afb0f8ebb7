/*
 * Field variant of the hover strip. Instead of named icons it shows one activity or crop icon, a
 * progress bar, a quality percentage and markers for the three spray kinds. Create builds it
 * inactive; Change, driven by the global FieldTooltipsVisible switch and the field's state,
 * decides whether it shows and with which icon. Once active, LateUpdate places and scales it like
 * the base strip and refreshes progress and quality every frame.
 */
using Assets.Scripts;
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;

public class TooltipAboveField : TooltipAbove
{
    private static TooltipAboveField _prefab;

    public Image Progressbar;
    public Image InfoIcon;
    public Sprite CultivateIcon;
    public Sprite PlowIcon;
    public Sprite WateringIcon;
    public Sprite FertelizingIcon;
    public Sprite SowingIcon;
    public Sprite HarvestingIcon;
    public Sprite BalingIcon;
    public Sprite SprayingIcon;
    public Sprite CollectingBalesIcon;
    public Sprite RakingIcon;
    public Image IsSprayedFungi;
    public Image IsSprayedInsects;
    public Image IsSprayedHerbs;
    public Text Quality;
    public Assets.Scripts.Field Field;

    /// <summary>
    /// Runs when Change first activates the object, and sets CanBeHidden to false whatever value
    /// Create was given.
    /// </summary>
    private void Start()
    {
        GameManager.UIModelView.RegisterTooltip(this);
        CanBeHidden = false;
        Canvas.overrideSorting = true;
    }

    protected void LateUpdate()
    {
        if (_attachedGameObject == null)
        {
            DestroyImmediate(gameObject);
            return;
        }

        position = _attachedGameObject.transform.position;

        // The hiding rules match the base strip; with CanBeHidden cleared by Start, the 220
        // distance limit does not hide it.
        if (GameManager.CameraController.FreeCamera || TerrainGrid.Instance.UserField.BuingMode)
        {
            CanvasGroup.alpha = 0;
            return;
        }

        Distance = Vector3.Distance(position, GameManager.CameraController.transform.position);
        if (CanBeHidden && !HasExclamation && Distance > 220)
        {
            CanvasGroup.alpha = 0;
            return;
        }
        CanvasGroup.alpha = 1;

        // Scale tooltips by distance
        float distScaleFactor = Mathf.Sqrt(Mathf.Clamp(Distance * 0.02f, 1f, 5f));
        // Same distance scaling as the base strip, with a factor from 1 up to about 2.24.
        float sc = 1f / distScaleFactor;
        transform.localScale = new Vector3(sc, sc, sc);

        Vector3 pos = position + Vector3.up * _heightAbove * distScaleFactor;
        Vector3 camToWorldVec = position - Camera.main.transform.position;

        if (Vector3.Dot(Camera.main.transform.forward, camToWorldVec) > 0)
        {
            Vector3 scrPositionConstX = Camera.main.WorldToScreenPoint(position);
            Vector3 dynamicHeightPos = Camera.main.WorldToScreenPoint(pos);
            Vector3 tmpVec = new Vector3(scrPositionConstX.x, dynamicHeightPos.y, 0);

            // This moves transform rather than the cached rect, which this Start never sets.
            transform.position = tmpVec;
        }
        else transform.position = Vector3.one * -1000;

        Progressbar.fillAmount = Field.ProgressForTab;
        // Example: a Quality of 0.857 rounds to 86 and is shown as "86%".
        Quality.text =  string.Format("{0}%", Mathf.RoundToInt(Field.Quality * 100));
    }

    /// <summary>
    /// The default height is 3 instead of the base 10, and the instance starts inactive, so nothing
    /// is drawn until Change decides it should be.
    /// </summary>
    public static TooltipAboveField Create(Assets.Scripts.Field attachedGameObject, bool canBeHidden = false, float heightAbove = 3f)
    {
        if (GameManager.UIModelView == null || GameManager.UIModelView.TooltipsContainer == null)
            return null;

        if (_prefab == null)
            _prefab = Resources.Load<TooltipAboveField>("HUD/Tooltips/TooltipAboveField");

        TooltipAboveField to;
        to = Instantiate(_prefab, GameManager.UIModelView.TooltipsContainer.transform, false);

        to.transform.localScale = Vector3.one;
        to._attachedGameObject = attachedGameObject.gameObject;
        to.Field = attachedGameObject;
        to._heightAbove = heightAbove;
        to.CanBeHidden = canBeHidden;
        to.gameObject.SetActive(false);
        return to;
    }

    public void Change()
    {
        // The global switch takes precedence over the field state.
        if (!GameManager.UIModelView.FieldTooltipsVisible)
        {
            gameObject.SetActive(false);
            return;
        }

        gameObject.SetActive(true);
        switch (Field.State)
        {
            // Empty or merely prepared fields show no strip.
            case Assets.Scripts.FieldState.None:
            case Assets.Scripts.FieldState.Plowed:
            case Assets.Scripts.FieldState.Cultivated:
            case Assets.Scripts.FieldState.Fertilized:
                gameObject.SetActive (false);
                break;
            case Assets.Scripts.FieldState.Seedling:
            case Assets.Scripts.FieldState.Growth:
            case Assets.Scripts.FieldState.Fruiting:
            case Assets.Scripts.FieldState.Cut:
            case Assets.Scripts.FieldState.Bales:
            case Assets.Scripts.FieldState.CollectedBales:
            case Assets.Scripts.FieldState.Dead:
                // Crop states show the product sprite; without a product the previous icon stays.
                if (Field.Resource != null && Field.Resource.Plant.Product != null)
                    InfoIcon.sprite = Field.Resource.Plant.Product.Sprite;
                break;
            case Assets.Scripts.FieldState.Plowing:
                InfoIcon.sprite = PlowIcon;
                break;
            // Cultivating reuses PlowIcon.
            case Assets.Scripts.FieldState.Cultivating:
                InfoIcon.sprite = PlowIcon;
                break;
            case Assets.Scripts.FieldState.Fertilizing:
                InfoIcon.sprite = FertelizingIcon;
                break;
            case Assets.Scripts.FieldState.Seeding:
                InfoIcon.sprite = SowingIcon;
                break;
            case Assets.Scripts.FieldState.Watering:
                InfoIcon.sprite = WateringIcon;
                break;
            case Assets.Scripts.FieldState.Spraying:
                InfoIcon.sprite = SprayingIcon;
                break;
            case Assets.Scripts.FieldState.Harvesting:
                InfoIcon.sprite = HarvestingIcon;
                break;
            case Assets.Scripts.FieldState.Raking:
                InfoIcon.sprite = RakingIcon;
                break;
            case Assets.Scripts.FieldState.Baling:
                InfoIcon.sprite = BalingIcon;
                break;
            case Assets.Scripts.FieldState.CollectingBales:
                InfoIcon.sprite = CollectingBalesIcon;
                break;
        }

        // Each spray marker shows only when its flag equals exactly 1.
        IsSprayedHerbs.gameObject.SetActive(Field.IsSprayedHerbs == 1);
        IsSprayedInsects.gameObject.SetActive(Field.IsSprayedInsects == 1);
        IsSprayedFungi.gameObject.SetActive(Field.IsSprayedFungs == 1);
        
    }

   /// <summary>
   /// Hides the base OnDestroy but only forwards to it, so the strip is still unregistered from the
   /// UI.
   /// </summary>
   public new void OnDestroy()
    {
        base.OnDestroy();
    }

    /// <summary>
    /// Hides the base Click so the modal always comes from the stored Field rather than from a
    /// component lookup.
    /// </summary>
    public new void Click()
    {
        if(Field != null)
        {
            Field.ShowModal();
        }
    }
}
