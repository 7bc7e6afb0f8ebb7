using Assets.Scripts;
using I2.Loc;
using UnityEngine;

/// <summary>
/// This condition makes sure all trainings for the given machine type has been done
/// </summary>
[CreateAssetMenu(menuName = "Scenerio/Conditions/Training")]
public class ScenerioTrainingCondition : ScenerioCondition
{
    /// <summary>
    /// Identifier passed unchanged to TrainingsManager for both the completion check and the
    /// displayed name.
    /// </summary>
    public int TrainingId;
    public override bool IsFullfiled
    {
        get
        {
            // The result comes entirely from the training manager's record for this id.
            return TrainingsManager.Instance.HasTraining(TrainingId);
        }
    }

    public override string Target
    {
        get
        {
            return string.Format(LocalizationManager.GetTermTranslation("ScenerioTrainingConditionTarget"), TrainingsManager.Instance.Name(TrainingId));
        }
    }

    public override string State
    {
        get
        {
            // Text appears only after the training is done, and before that the state is an empty
            // string.
            if (TrainingsManager.Instance.HasTraining(TrainingId))
            {
                return string.Format(LocalizationManager.GetTermTranslation("ScenerioTrainingConditionState"), TrainingsManager.Instance.Name(TrainingId));
            }
            return string.Empty;
        }
    }

    public override string ToString()
    {
        // Returns the training name whether or not it has been completed.
        return TrainingsManager.Instance.Name(TrainingId);
    }

    public override Sprite Image
    {
        get
        {
            return GameManager.TrainingIcon;
        }
    }
}
