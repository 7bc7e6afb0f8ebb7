/*
 * A row offering one loan, showing its amount, installment count and rate, plus a take button.
 * Refresh chooses between the take button and the taken marker from the wallet. It then gates the
 * button by the training level LoansLevelAcces: level 0 locks every loan, level 1 locks loans of
 * 250000 and up, and level 2 unlocks all. Click runs the take callback and refreshes, so the row
 * switches to its taken state.
 */
using System;
using I2.Loc;

using Assets.Scripts.Loans;

using UnityEngine;
using UnityEngine.UI;

public class LoansToTakeOutListItem : MonoBehaviour
{
  #region Fields

  private Loan _loan;
  private Action<Loan> _onTake;

  #endregion

  #region HUD Objects

  [Header("HUD Objects")]
  public Text Amount;
  public Text Installments;
  public Text Rate;
  public Button TakeButton;
  public GameObject TakenInfo;

  #endregion

  #region Initialization

  public void SetData(Loan loan, Action<Loan> onTake)
  {
    _loan = loan;
    _onTake = onTake;

    Refresh();
  }


  private void Refresh()
  {
    Amount.text = string.Format("{0}", _loan.Amount);
    Installments.text = string.Format("{0}", _loan.InstallmentsAmount);
    Rate.text = string.Format("{0}%", Mathf.RoundToInt(_loan.GetRate * 100f));

    bool taken = GameManager.Wallet.HasTakenALoan(_loan);
    TakeButton.gameObject.SetActive(!taken);
    TakenInfo.gameObject.SetActive(taken);

    // The tooltip names a different training for loans of 250000 and up than for smaller ones.
    if (TrainingFactor.LoansLevelAcces == 0)
    {
      AddTooltip(_loan.Amount >= 250000 ? "TRAININGS.29.Title" : "TRAININGS.28.Title");
      TakeButton.interactable = false;
    }
    else if (TrainingFactor.LoansLevelAcces == 1)
    {
      if (_loan.Amount >= 250000)
      {
        TakeButton.interactable = false;
        AddTooltip("TRAININGS.29.Title");
        return;
      }

      // On this path the button's interactable state is left unchanged.
      RemoveTooltip();
    }
    else if (TrainingFactor.LoansLevelAcces == 2)
    {
      RemoveTooltip();
      TakeButton.interactable = true;
    }
  }
  #endregion
  public void AddTooltip(string sText)
  {
    // An existing tooltip is kept as it is, so its text is not rewritten.
    TooltipInvoker tooltipinvoker = TakeButton.gameObject.GetComponent<TooltipInvoker>();

    if (tooltipinvoker != null)
      return;

    var tooltip = TakeButton.gameObject.AddComponent<TooltipInvoker>();
    // The translated "FinishTraining" term is used as a format string, and its {0} receives the
    // translated training title.
    tooltip.Text = String.Format(LocalizationManager.GetTermTranslation("FinishTraining"), LocalizationManager.GetTermTranslation(sText));
  }

  public void RemoveTooltip()
  {
    TooltipInvoker tooltipinvoker = TakeButton.gameObject.GetComponent<TooltipInvoker>();

    if (tooltipinvoker != null)
      Destroy(tooltipinvoker);
  }

  public void Click()
  {
    _onTake(_loan);
    // Refresh re-reads the wallet, so the take button hides once the loan is held.
    Refresh();
  }
}
