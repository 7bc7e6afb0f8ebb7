/*
 * Forwards a request to start printing text, passing true, to the CampaignChapterModal on the
 * parent object.
 */
using UnityEngine;

public class CampaignWindow : MonoBehaviour
{
    private CampaignChapterModal campaignChapterModal;
    private void Awake()
    {
        campaignChapterModal = transform.parent.GetComponent<CampaignChapterModal>();
    }

    public void StartPrintText()
    {
        campaignChapterModal.StartPrintText(true);
    }
}
