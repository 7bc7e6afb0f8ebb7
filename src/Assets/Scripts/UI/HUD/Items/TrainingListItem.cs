/*
 * Row for one training in the training list. SetData clones a child row from the prefab passed in
 * for each hidden training whose Parent is this training's id. Each child builds its own children
 * the same way, so hidden trainings nest under their parents. Top-level rows show price and
 * description, and each frame Update switches between done, a progress bar while training, and a
 * train button; child rows only get a "- " prefix. Hovering toggles the first Toggle found on the
 * row.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class TrainingListItem : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public Text Price;
    public Text Title;
    public Text TrainingTime;
    public Text Description;
    public Button TrainButton;
    public Image Progress;
    public GameObject ProgressWrap;
    public GameObject TextDone;
    public Transform ChildContainer;
    public GameObject ShowContainer;
    public System.Action OnClick;
    public Toggle trainingChildToggle;
    /// <summary>
    /// False for child rows, for which Update does nothing.
    /// </summary>
    public bool updateTraining = true;

    private TrainingInfo training;

    public void SetData(TrainingInfo t, bool update = true, TrainingListItem prefab = null)
    {
        this.training = t;
        this.Title.text = t.LocalizedName;
        this.updateTraining = update;
        // Taken before child rows are added, so it comes from this row's own hierarchy.
        this.trainingChildToggle = GetComponentsInChildren<Toggle>().FirstOrDefault();

        foreach (var tinfo in TrainingsManager.Instance.Trainings)
        {
            // For t.Id 5, a training with Parent 5 that is not visible becomes a child; a Parent
            // of 0 never does. prefab must be set whenever such a child exists.
            if(tinfo.IsVisible || tinfo.Parent != t.Id || tinfo.Parent == 0)
            {
                continue;
            }

            var childTrainingListItem = GameObject.Instantiate(prefab);
            childTrainingListItem.transform.SetParent(ChildContainer, false);
            childTrainingListItem.gameObject.SetActive(true);
            childTrainingListItem.SetData(tinfo, false, prefab);
        }

        if (this.updateTraining)
        {
            // "#,#" prints a price of 0 as an empty string.
            this.Price.text = t.Price.ToString("#,#", GameManager.NumberFormatter);
            this.Description.text = t.LocalizedDescription;
            // Hides the child list's parent when no children were added.
            ChildContainer.transform.parent.gameObject.SetActive(ChildContainer.childCount > 0);

            // Runs once now so the row is correct before the first frame.
            Update();
        }
        else
        {
            UpdateAsChild();
        }
    }

    public void StartTraining()
    {
        training.Train();

        if (OnClick != null)
        {
            OnClick();
        }
    }

    public void UpdateAsChild()
    {
        var text = Title.text;
        Title.text = "- " + text;
    }

    public void Update()
    {
        if (training == null || !updateTraining)
        {
            return;
        }

        if (training.Trained)
        {
            ProgressWrap.SetActive(false);
            TrainButton.gameObject.SetActive(false);
            TrainingTime.gameObject.SetActive(false);
            TextDone.SetActive(true);
        }
        else if (training.IsCurrent)
        {
            TrainButton.gameObject.SetActive(false);
            TrainingTime.gameObject.SetActive(false);
            TextDone.SetActive(false);
            ProgressWrap.SetActive(true);
            Progress.fillAmount = training.Progress;
        }
        else
        {
            ProgressWrap.SetActive(false);
            TextDone.SetActive(false);
            TrainButton.interactable = training.CanTrained;
            // The localized term is a format string whose first placeholder receives the training
            // time in days.
            TrainingTime.text = string.Format(I2.Loc.LocalizationManager.GetTermTranslation("TimeTraining"), (training.TimeInDays));
        }
    }

    /// <summary>
    /// Hover switches the toggle on and exit switches it off; rows without one ignore both.
    /// </summary>
    public void OnPointerEnter(PointerEventData eventData)
    {
        if(trainingChildToggle == null)
        {
            return;
        }

        trainingChildToggle.isOn = true;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (trainingChildToggle == null)
        {
            return;
        }

        trainingChildToggle.isOn = false;
    }
}
