/*
 * Base ScriptableObject for scenario goals. Subclasses override the live check and the display
 * properties, and this class adds a remembered fulfilled state. Fullfiled is true if the live
 * IsFullfiled check passes or that latch is set.
 */
using UnityEngine;

[System.Serializable]
public class ScenerioCondition : ScriptableObject
{
    public bool ShowOnInfoWindow = true;
    public bool ShowSuccessPanel = true;
    public bool ShowOnlyIfLost;

    public float AmountAtStart;
    public virtual bool FulfillOnce => true;
    private bool _wasFullflled;

    public bool WasFullfiled => _wasFullflled;

    public bool Fullfiled
    {
        get
        {
            if (IsFullfiled || WasFullfiled)
            {
                return true;
            }

            return false;
        }
    }

    public virtual void Init(float value = -1)
    {
        _wasFullflled = false;
    }

    public virtual bool IsFullfiled { get; }
    public virtual bool IsLost { get; }

    public virtual string Target => string.Empty;

    public virtual string State => string.Empty;

    public virtual Sprite Image => null;

    public virtual bool IsCheck => false;

    public virtual float GetAmount => -1;
    public virtual float GetProgress => -1;

    public virtual void ForceCondition()
    {
    }

    /// <summary>
    /// Pass loaded=true when restoring a save: it suppresses the success panel, and for goals that
    /// are not one-time it turns the panel off for good. On a live first fulfilment the panel shows
    /// once and ShowSuccessPanel is cleared. Only one-time goals set the latch.
    /// </summary>
    public void SetWasFullfiled(bool loaded = false)
    {
        if (loaded && !FulfillOnce)
        {
            ShowSuccessPanel = false;
        }
        if (!_wasFullflled && !loaded && ShowSuccessPanel)
        {
            SuccessPanel.Show(this.Target, 0, this.Image);
            ShowSuccessPanel = false;
        }
        if (FulfillOnce)
        {
            _wasFullflled = true;
        }
    }
}
