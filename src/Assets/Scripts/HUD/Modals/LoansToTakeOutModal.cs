/*
 * Shows each loan in GameManager.Wallet.AllAvailableLoans as a list row and passes the row's take
 * action to the callback the opener gave. SetData stores that callback and then builds the rows.
 */
using Assets.Scripts.Loans;
using System;
using UnityEngine;
using UnityEngine.UI;

public class LoansToTakeOutModal : Modal
{
    private Action<Loan> _onTake;
    [Header("HUD Objects")]
    public GameObject LoansListContainer;

    [Header("Prefabs")]
    public GameObject LoansToTakeOutListItemPrefab;

    public void SetData(Action<Loan> onTake)
    {
        _onTake = onTake;

        Refresh();
    }

    private void Refresh()
    {
        // Old rows are cleared first, so calling SetData again does not stack duplicate items.
        LoansListContainer.transform.RemoveAllChilds();

        foreach (var loan in GameManager.Wallet.AllAvailableLoans)
        {
            var loansToTakeOutItem = Instantiate(LoansToTakeOutListItemPrefab);
            loansToTakeOutItem.transform.SetParent(LoansListContainer.transform);
            var loansToTakeOutScript = loansToTakeOutItem.GetComponent<LoansToTakeOutListItem>();
            loansToTakeOutScript.SetData(loan, OnTake);
        }
    }

    public void OnTake(Loan loan)
    {
        // Rows always call OnTake, so with a null callback a take click does nothing.
        if (_onTake != null)
        {
            _onTake.Invoke(loan);
        }
    }
}
