/*
 * Holds the training list, advances the current trainings each frame with game time, marks them
 * done, and answers lookups from other code. Ids are 1-based, so id n is Trainings[n-1], and id 0
 * means no training. State is saved and restored by matching each entry's Id field instead of its
 * array position.
 */
using UnityEngine;
using System.Linq;

public class TrainingsManager : MonoBehaviour
{
    public TrainingInfo[] Trainings;

    public static TrainingsManager Instance { get; private set; }

    void Awake()
    {
        Instance = this;

        EnableAll();

        TrainingFactor.DefaultValue();
    }

    public bool HasTraining(int id)
    {
        // An id of 0, or one past the end of the array, counts as already trained, so it never
        // blocks anything.
        if (Trainings.Length <= id - 1 || id == 0)
        {
            return true;
        }

        return Trainings[id - 1].Trained;
    }

    public string TrainingNeeded(int id)
    {
        // The same out-of-range rule as HasTraining applies, so those ids produce no requirement
        // text.
        if (Trainings.Length <= id - 1 || id == 0)
        {
            return string.Empty;
        }

        return string.Format(I2.Loc.LocalizationManager.GetTermTranslation("TrainingNeeded"), Trainings[id - 1].LocalizedName);
    }

    public TrainingInfo GetTraining(int id)
    {
        if (id == 0)
        {
            return null;
        }

        return Trainings[id - 1];
    }

    public void Update()
    {
        foreach (var item in Trainings)
        {
            // Finished trainings are skipped, so the finish message is posted only once per
            // training. More than one entry can be current at a time.
            if (!item.IsCurrent || item.Trained)
                continue;
            
            // Time grows in game days. The Progress check below decides when a training is
            // complete.
            item.Time += TimeManager.DeltaTimeInDays;

            if(item.Progress >= 1)
            {
                item.Trained = true;
                MessagesManager.Instance.AddMessage(false,  I2.Loc.LocalizationManager.GetTermTranslation("TrainingFinished") + ": " + item.LocalizedName);
            }
        }
    }

    public string Name(int id)
    {
        if (id == 0)
        {
            return null;
        }

        return Trainings[id - 1].LocalizedName;
    }

    public TrainingInfo Current
    {
        get
        {
            // Returns the first entry that is flagged current and not yet trained, or null when
            // there is none.
            return Trainings.FirstOrDefault(item => !item.Trained && item.IsCurrent);
        }
    }

    public void DoAll()
    {
        foreach (var item in Trainings)
        {
            item.Trained = true;
        }
    }

    public void DoCurrent()
    {
        if(Current != null)
        {
            Current.Trained = true;
        }
    }

    public void DoTraining(int trainingNumber)
    {
        // Unlike the index-based lookups above, this one matches on the Id field.
        var curr = Trainings.Where(t => t.Id == trainingNumber).FirstOrDefault();
        if(curr != null)
        {
            curr.Trained = true;
        }
    }

    public TrainingSaveData[] GetModel()
    {
        return Trainings.Select(item =>  new TrainingSaveData {  Id = item.Id, Time = item.Time, Trained = item.Trained }).ToArray();
    }

    public void LoadData(TrainingSaveData[] data)
    {
        // A null array leaves the trainings as they are. Saved ids with no matching training are
        // ignored.
        if(data != null)
        foreach (var training in data)
        {
                var trainingReverence = Trainings.FirstOrDefault(item => item.Id == training.Id);
                if (trainingReverence != null)
                {
                    trainingReverence.Trained = training.Trained;
                    trainingReverence.Time = training.Time;
                }
        }
    }

    public void EnableAll()
    {
        for (int i = 0; i < Trainings.Length; i++)
        {
            Trainings[i].IsAvailable = true;
        }
    }

    public void ClearTrainings()
    {
        for (int i = 0; i < Trainings.Length; i++)
        {
            Trainings[i].Trained = false;
        }
    }

    void OnDestroy()
    {
        Instance = null;
    }
}
