/*
 * A list row for one AnimalsBuilding that shows its icon, an animal count and a 'take above'
 * setting, which is either a whole-number amount or infinity. SetData binds the building and loads
 * the saved setting once through RefreshUI(true). It then starts a coroutine that lays out the row
 * and refreshes the count every two seconds. The plus/minus buttons, the input field and the
 * infinity toggle change tradeAmount and infinityAmount, and these paths write both values back to
 * the building through SaveInfo. Hovering moves the camera to the building and outlines its meshes
 * until pointer exit or destroy.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections;
using cakeslice;
using I2.Loc;
using System;

public class AnimalsBuildingsListItem : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
    private AnimalsBuilding m_AnimalsBuilding;
    public Image BuildingIcon;
    public Text AnimalsInfoText;
    public RectTransform TextHolder;
    public RectTransform RightHolder;

    [Header("Take above")]
    public InputField TradeAmount;
    public Button ButtonMore;
    public Button ButtonLess;
    public Button ButtonInfy;

    private int tradeAmount;
    private bool infinityAmount;
    /// <summary>
    /// Shared by every row: the last measured TextHolder width, used as the right panel's left
    /// offset.
    /// </summary>
    public static float fLastTimePosX = 0f;


    public void SetData(AnimalsBuilding animalsBuilding) {
        m_AnimalsBuilding = animalsBuilding;

        RefreshUI(true);
        StartCoroutine(RefreshUICouroutine());
    }

    /// <summary>
    /// Loops until the row is disabled or destroyed. It lays out the row once, then refreshes the
    /// count every 2 seconds of scaled time.
    /// </summary>
    IEnumerator RefreshUICouroutine() {

        StartCoroutine( FixUI());
        while (true) {
            yield return new WaitForSeconds(2f);
            RefreshUI();
        }

        
    }

    public void RefreshUI(bool firstTime = false) {
        if (firstTime == true) {
            BuildingIcon.sprite = m_AnimalsBuilding.GetIconSmall;
            // SetInfinity flips infinityAmount, which starts false, so on first load this turns
            // infinity on.
            if (m_AnimalsBuilding.TakeAboveIsInfinity == true) {
                SetInfinity();
            }
            else {
                // The saved amount is passed through the input handler, so tradeAmount is parsed
                // from the text and saved back.
                TradeAmount.text = m_AnimalsBuilding.TakeAboveAmount.ToString();
                ChangeValueInput();
            }
        }
        string term = LocalizationManager.GetTermTranslation("AnimalBaby");
        // Builds the translated term followed by the current and maximum animal counts, for
        // example "(3/10)".
        AnimalsInfoText.text = term + ": (" + m_AnimalsBuilding.AnimalsInBuildingCount + "/" + m_AnimalsBuilding.MaxAnimalsCount + ")";
    }

    public void ChangeValue(int number) {
        // A step that would go below zero is ignored, so at 1, ChangeValue(-2) leaves 1.
        int newInt = tradeAmount + number;
        if (newInt < 0) {
            return;
        }
        tradeAmount = newInt;
        TradeAmount.text = tradeAmount + "";
    }

    public void ChangeValueInput() {
        int newInt;
        bool result = Int32.TryParse(TradeAmount.text, out newInt);
        // Text that fails to parse, such as "abc", or a negative number resets the field to 0 and
        // then saves.
        if (result==false || newInt<0) {
            TradeAmount.text = 0 + "";
            SaveInfo();
            return;
        }
        else {
            tradeAmount = newInt;
            TradeAmount.text = tradeAmount + "";
            SaveInfo();
        }
    }

    public void SetInfinity() {
        // Flips the flag and applies the new state in one step.
        EnableButtons(infinityAmount = !infinityAmount);
    }

    public void EnableButtons(bool infinityAmount) {
        // In infinity mode the amount controls are disabled and faded to quarter opacity, and the
        // toggle turns green. Otherwise everything is restored.
        if (infinityAmount) {
            ButtonLess.interactable = false;
            ButtonLess.GetComponent<CanvasGroup>().alpha = 0.25f;
            ButtonMore.interactable = false;
            ButtonMore.GetComponent<CanvasGroup>().alpha = 0.25f;
            TradeAmount.interactable = false;
            TradeAmount.GetComponent<CanvasGroup>().alpha = 0.25f;
            ButtonInfy.image.color = Color.green;
            ButtonInfy.GetComponentInChildren<Text>().color = Color.green;
        }
        else {
            ButtonLess.interactable = true;
            ButtonLess.GetComponent<CanvasGroup>().alpha = 1f;
            ButtonMore.interactable = true;
            ButtonMore.GetComponent<CanvasGroup>().alpha = 1f;
            TradeAmount.interactable = true;
            TradeAmount.GetComponent<CanvasGroup>().alpha = 1f;
            ButtonInfy.image.color = Color.white;
            ButtonInfy.GetComponentInChildren<Text>().color = Color.white;
        }
        if (infinityAmount) {
            // The field shows a word here, but tradeAmount is kept, so switching back shows the
            // last amount again.
            TradeAmount.text = "infinity";
        }
        else {
            this.TradeAmount.text = tradeAmount + "";
        }
        SaveInfo();
    }

    public void OnEnable() {
        // Runs the layout step again whenever the row is shown.
        StartCoroutine(FixUI());
    }

    IEnumerator FixUI() {
        // First applies the width measured by any earlier row. After the frame ends and layout has
        // sized TextHolder, it measures this row's width, stores it for later rows and applies it.
        RightHolder.offsetMin = new Vector2(fLastTimePosX, RightHolder.offsetMin.y);
        yield return new WaitForEndOfFrame();
        float posX = TextHolder.sizeDelta.x;
        fLastTimePosX = posX;
        RightHolder.offsetMin = new Vector2(fLastTimePosX, RightHolder.offsetMin.y);
    }

    public void SaveInfo() {
        // The building holds the setting; this row only edits it.
        m_AnimalsBuilding.TakeAboveIsInfinity = infinityAmount;
        m_AnimalsBuilding.TakeAboveAmount = tradeAmount;
    }

    public void OnPointerEnter(PointerEventData eventData) {
        GameManager.CameraController.MoveCamera(m_AnimalsBuilding.transform, false);
        var allChildMeshRenderers = m_AnimalsBuilding.GetComponentsInChildren<MeshRenderer>();
        foreach (var childMeshRenderer in allChildMeshRenderers) {
            var outlineComponent = childMeshRenderer.gameObject.AddComponent<Outline>();
            outlineComponent.color = 2;
        }
    }

    public void OnDestroy() {
        // Removes every Outline under the building, including those added on hover.
        if (m_AnimalsBuilding != null) {
            var allChildOutlineComponents = m_AnimalsBuilding.GetComponentsInChildren<Outline>();
            foreach (var childOutlineComponent in allChildOutlineComponents) {
                Destroy(childOutlineComponent);
            }
        }
    }

    public void OnPointerExit(PointerEventData eventData) {
        OnDestroy();
    }
}
