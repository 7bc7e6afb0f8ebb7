/*
 * Sets SeasonsManager.InitOnDemand on Awake and calls SeasonsManager.Instance.Init on destroy.
 */
using UnityEngine;

public class PromoScene : MonoBehaviour
{
    private void Awake()
    {
        SeasonsManager.InitOnDemand = true;
    }

    private void OnDestroy()
    {
        SeasonsManager.Instance.Init();
    }
}
