/*
 * Lists every loan taken from the wallet, one prefab item per entry, in a container that is
 * emptied on each Show.
 */
using Assets.Scripts.Loans;
using UnityEngine;

public partial class LoansHistoryModal : Modal
{
    [Header("HUD Objects")]
	public GameObject LoansListContainer;

    [Header("Prefabs")]
    public GameObject LoansHistoryListItemPrefab;
    
	/// <summary>
	/// Old rows are destroyed before new ones are added, and only then does the base Show display
	/// the modal.
	/// </summary>
	public void Show()
	{
	    foreach (Transform child in LoansListContainer.transform)
	    {
            Destroy(child.gameObject);
	    }

		foreach (var pair in GameManager.Wallet.TakenLoans)
		{
			var item = Instantiate(LoansHistoryListItemPrefab);
			item.transform.SetParent(LoansListContainer.transform);
		    var anItem = item.GetComponent<LoansHistoryListItem>();
            anItem.SetData(pair);
        }

        base.Show();
    }
}
