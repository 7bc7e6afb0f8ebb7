// Stand-in for the UnityEngine.UI controls (Selectable, Button, Toggle, Slider, Scrollbar, Dropdown, InputField):
// they keep their values and fire their events when the code or the host (clicks, typing) changes them.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public struct SpriteState
    {
        [SerializeField] private Sprite m_HighlightedSprite;
        [SerializeField] private Sprite m_PressedSprite;

        public Sprite highlightedSprite { get { return m_HighlightedSprite; } set { m_HighlightedSprite = value; } }
        public Sprite pressedSprite { get { return m_PressedSprite; } set { m_PressedSprite = value; } }
    }

    [RequireComponent(typeof(RectTransform))]
    public class Selectable : UIBehaviour
    {
        [SerializeField] private bool m_Interactable = true;
        [SerializeField] private Graphic m_TargetGraphic;
        [SerializeField] private SpriteState m_SpriteState;

        public bool interactable { get { return m_Interactable; } set { m_Interactable = value; } }
        public Image image { get { return m_TargetGraphic as Image; } set { m_TargetGraphic = value; } }
        public SpriteState spriteState { get { return m_SpriteState; } set { m_SpriteState = value; } }

        // As in Unity: a CanvasGroup above with interactable off disables the control.
        public bool IsInteractable()
        {
            if (!m_Interactable)
            {
                return false;
            }
            // Unity stops climbing at a CanvasGroup with ignoreParentGroups set; this stub checks
            // every CanvasGroup above, so a higher non-interactable group still disables the
            // control.
            foreach (var group in GetComponentsInParent<CanvasGroup>())
            {
                if (!group.interactable)
                {
                    return false;
                }
            }
            return true;
        }

        protected bool CanClick(PointerEventData eventData)
        {
            return IsActive() && IsInteractable() && (eventData == null || eventData.button == PointerEventData.InputButton.Left);
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        [SerializeField] private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick { get { return m_OnClick; } set { m_OnClick = value; } }

        // The host's click on the button.
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (CanClick(eventData))
            {
                m_OnClick.Invoke();
            }
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        [SerializeField] private bool m_IsOn;
        [SerializeField] private ToggleGroup m_Group;
        public ToggleEvent onValueChanged = new ToggleEvent();

        // As in Unity: the toggle joins the group set in the inspector.
        protected virtual void Awake()
        {
            m_Group?.toggles.Add(this);
        }

        public bool isOn
        {
            get { return m_IsOn; }
            set
            {
                // In Unity, with the group's default allowSwitchOff off, turning off the group's
                // only toggle that is on leaves it on; this stub always turns it off.
                if (m_IsOn != value)
                {
                    m_IsOn = value;
                    if (value && m_Group != null)
                    {
                        m_Group.NotifyToggleOn(this);
                    }
                    onValueChanged.Invoke(value);
                }
            }
        }

        public ToggleGroup group
        {
            get { return m_Group; }
            set
            {
                // Unity first removes the toggle from its old group; this stub leaves it listed
                // there too, so the old group can still turn it off.
                m_Group = value;
                value?.toggles.Add(this);
            }
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (CanClick(eventData))
            {
                isOn = !isOn;
            }
        }
    }

    // As in Unity: of the toggles of a group, the one turned on turns the others off.
    public class ToggleGroup : UIBehaviour
    {
        internal readonly List<Toggle> toggles = new List<Toggle>();

        internal void NotifyToggleOn(Toggle toggle)
        {
            foreach (Toggle other in toggles)
            {
                if (other != toggle)
                {
                    other.isOn = false;
                }
            }
        }
    }

    public class Slider : Selectable
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float>
        {
        }

        [SerializeField] private float m_MinValue;
        [SerializeField] private float m_MaxValue = 1f;
        [SerializeField] private bool m_WholeNumbers;
        [SerializeField] private float m_Value;
        [SerializeField] private RectTransform m_FillRect;
        [SerializeField] private RectTransform m_HandleRect;
        [SerializeField] private SliderEvent m_OnValueChanged = new SliderEvent();

        public RectTransform fillRect { get { return m_FillRect; } set { m_FillRect = value; } }
        public RectTransform handleRect { get { return m_HandleRect; } set { m_HandleRect = value; } }
        public SliderEvent onValueChanged { get { return m_OnValueChanged; } set { m_OnValueChanged = value; } }

        public float value
        {
            get { return m_WholeNumbers ? Mathf.Round(m_Value) : m_Value; }
            set
            {
                var v = Mathf.Clamp(value, m_MinValue, m_MaxValue);
                if (m_WholeNumbers)
                {
                    v = Mathf.Round(v);
                }
                if (m_Value != v)
                {
                    // Unity also moves the fill and handle rects to match the new value; this stub
                    // leaves fillRect and handleRect untouched.
                    m_Value = v;
                    m_OnValueChanged.Invoke(v);
                }
            }
        }
    }

    public class Scrollbar : Selectable
    {
        [SerializeField] private float m_Value;

        /// <summary>
        /// Unity's Scrollbar fires onValueChanged and moves its handle on a change; this stub only
        /// stores the clamped value.
        /// </summary>
        public float value { get { return m_Value; } set { m_Value = Mathf.Clamp01(value); } }
    }

    public class Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField] private string m_Text;

            public OptionData()
            {
            }

            public OptionData(string text)
            {
                m_Text = text;
            }

            public string text { get { return m_Text; } set { m_Text = value; } }
        }

        [Serializable]
        public class DropdownEvent : UnityEvent<int>
        {
        }

        [SerializeField] private RectTransform m_Template;
        [SerializeField] private Text m_CaptionText;
        [SerializeField] private int m_Value;
        [SerializeField] private List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] private DropdownEvent m_OnValueChanged = new DropdownEvent();

        public RectTransform template { get { return m_Template; } set { m_Template = value; } }
        public List<OptionData> options { get { return m_Options; } set { m_Options = value; RefreshShownValue(); } }
        public DropdownEvent onValueChanged { get { return m_OnValueChanged; } set { m_OnValueChanged = value; } }

        public int value
        {
            get { return m_Value; }
            set
            {
                // Unity ignores the set while there are no options; this stub does not check for
                // that.
                var v = Mathf.Clamp(value, 0, m_Options.Count - 1);
                if (m_Value != v)
                {
                    m_Value = v;
                    RefreshShownValue();
                    m_OnValueChanged.Invoke(v);
                }
            }
        }

        public void RefreshShownValue()
        {
            if (m_CaptionText != null)
            {
                m_CaptionText.text = m_Value >= 0 && m_Value < m_Options.Count ? m_Options[m_Value].text : "";
            }
        }

        public void AddOptions(List<string> optionList)
        {
            foreach (var text in optionList)
            {
                m_Options.Add(new OptionData(text));
            }
            RefreshShownValue();
        }

        public void ClearOptions()
        {
            m_Options.Clear();
            m_Value = 0;
            RefreshShownValue();
        }
    }

    public class InputField : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        [SerializeField] private string m_Text = "";
        [SerializeField] private Text m_TextComponent;
        [SerializeField] private Graphic m_Placeholder;
        [SerializeField] private SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] private OnChangeEvent m_OnValueChanged = new OnChangeEvent();

        public Text textComponent { get { return m_TextComponent; } set { m_TextComponent = value; } }
        public Graphic placeholder { get { return m_Placeholder; } set { m_Placeholder = value; } }
        public SubmitEvent onEndEdit { get { return m_OnEndEdit; } set { m_OnEndEdit = value; } }
        public OnChangeEvent onValueChanged { get { return m_OnValueChanged; } set { m_OnValueChanged = value; } }
        public bool isFocused { get; private set; }

        public string text
        {
            get { return m_Text; }
            set
            {
                value ??= "";
                if (m_Text != value)
                {
                    // Unity also applies the character limit and validation, and hides the
                    // placeholder while there is text; this stub does neither.
                    m_Text = value;
                    if (m_TextComponent != null)
                    {
                        m_TextComponent.text = value;
                    }
                    m_OnValueChanged.Invoke(value);
                }
            }
        }

        public void ActivateInputField()
        {
            if (IsActive() && IsInteractable())
            {
                // Unity focuses the field on a later update, so isFocused is not true at once;
                // this stub sets it immediately.
                isFocused = true;
            }
        }

        // As in Unity 2018: leaving the field ends the edit and sends onEndEdit with the text.
        public void DeactivateInputField()
        {
            if (!isFocused)
            {
                return;
            }
            isFocused = false;
            m_OnEndEdit.Invoke(m_Text);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (CanClick(eventData))
            {
                ActivateInputField();
            }
        }

        // The host's typing: the field is focused, the line replaces the text, and Enter ends the edit.
        // The host presses Return (Input) in the same frame, as the game's listeners check for it.
        public void TypeLine(string line)
        {
            ActivateInputField();
            text = line;
            DeactivateInputField();
        }
    }
}
