/*
 * A contract row that holds its Contract and rejects it from the reject button, then refreshes the
 * owner modal's contract list. It also swaps its background sprite to mark the current contract.
 */
using Assets.Scripts.Contracts;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Contracts
{
    public class ContractListItem : MonoBehaviour
    {
        private Contract contract;
        public GameObject RejectButton;
        public OwnersBuildingModal ownersBuildingModal;

        public Sprite ListItemBackgroundNormal;
        public Sprite ListItemBackgroundHover;

        public void SetData(Contract contract)
        {
            this.contract = contract;
        }

        public void RejectOnClick()
        {
            // The list is refreshed after removal so the rejected contract's row disappears.
            this.contract.RejectAndRemove();
            this.ownersBuildingModal.RefreshContracts();
        }

        public void CurrentContract(bool isCurrent)
        {
            if (isCurrent)
            {
                // The hover sprite also serves as the highlight for the current contract.
                this.GetComponent<Image>().sprite = this.ListItemBackgroundHover;
            }
            else
            {
                this.GetComponent<Image>().sprite = this.ListItemBackgroundNormal;
            }
        }
    }
}
