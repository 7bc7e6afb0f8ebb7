/*
 * Fills one loan-history row from a pair of a loan and its take-out game time. The time is
 * converted to a real short date. The row also shows the amount, the rate as a rounded percentage
 * and the count of paid installments over the total.
 */
using System.Collections.Generic;

using Assets.Scripts.Loans;

using UnityEngine;
using UnityEngine.UI;

public class LoansHistoryListItem : MonoBehaviour
{

  #region HUD Objects

  [Header("HUD Objects")]
  public Text TakeOutDate;
  public Text Amount;
  public Text Rate;
  public Text Installments;

  #endregion
  private KeyValuePair<Loan, float> _takenLoan;
  public void SetData(KeyValuePair<Loan, float> takenLoan)
  {
    _takenLoan = takenLoan;

    TakeOutDate.text = TimeManager.GameToRealTime(_takenLoan.Value).ToShortDateString();
    Amount.text = string.Format("{0}", _takenLoan.Key.Amount);
    // The rate is a fraction scaled to a whole percent, so 0.123 displays as 12%.
    Rate.text = string.Format("{0}%", Mathf.RoundToInt(takenLoan.Key.GetRate * 100f));
    Installments.text = string.Format("{0}/{1}", _takenLoan.Key.InstallmentPaid, _takenLoan.Key.InstallmentsAmount);
  }
}
