/*
 * Shows a HUD list of at most nine entries: current mini tasks first, then the scenario step's
 * conditions, then active contracts, plus a "more" entry once the cap is reached. Show(Scenerio)
 * creates the window from Resources under the UI canvas and binds it to the scenario. Refresh
 * rebuilds the list on a game-time timer and whenever Scenerio.RefreshScenarioInfoWindow asks for
 * it. The first two children of ConditionsList serve as hidden templates for the entries.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Tasks;
using UnityEngine;
using Assets.Scripts.Contracts;

public class ScenerioInfoWindow : MonoBehaviour
{
    public static ScenerioInfoWindow Instance;

    public Transform ConditionsList;

    private Scenerio Scenerio;
    private ScenerioInfoWindowItem _itemPrefab;
    private GameObject _itemMore;

    private Animator Animator;

    /// <summary>
    /// Templates are taken by child order (0 for an item, 1 for "more") and deactivated, so
    /// Refresh, which destroys only active children, keeps them.
    /// </summary>
    void Awake()
    {
        Instance = this;

        _itemPrefab = ConditionsList.GetChild(0).GetComponent<ScenerioInfoWindowItem>();
        _itemMore = ConditionsList.GetChild(1).gameObject;
        _itemPrefab.gameObject.SetActive(false);
        _itemMore.gameObject.SetActive(false);

        Animator = GetComponentsInChildren<Animator>().FirstOrDefault();

        _items = new List<ScenerioInfoWindowItem>();
        refreshingList = false;
    }

    void Start()
    {
        StartCoroutine(Coroutine());
    }

    public void Init(Scenerio s)
    {
        Scenerio = s;
    }

    public void Hide()
    {
        Animator.SetTrigger("Hide");
    }

    public void Show()
    {
        Refresh();
        Animator.SetTrigger("Show");
    }

    /// <summary>
    /// worldPositionStays false keeps the prefab's layout under the canvas.
    /// </summary>
    public static ScenerioInfoWindow Show(Scenerio s)
    {
        var newwindow = Resources.Load<ScenerioInfoWindow>("HUD/ScenerioInfoWindow/ScenerioInfoWindow");

        ScenerioInfoWindow q = Instantiate(newwindow);
        q.transform.SetParent(GameManager.UIModelView.Canvas.transform, false);

        var item = q.GetComponent<ScenerioInfoWindow>();
        item.Init(s);

        return item;
    }

    /// <summary>
    /// Refreshes at once, then once per TimeManager.WaitTimeDay of scaled game time.
    /// </summary>
    IEnumerator Coroutine()
    {
        while (true)
        {
            Refresh();
            yield return new WaitForSeconds(TimeManager.WaitTimeDay);
        }
    }

    /// <summary>
    /// The guard stops a nested call from rebuilding mid-build. Destroy takes effect at the end of
    /// the frame, so new entries are appended while the old ones are still children. The count is
    /// shared across all three sources, so earlier sources can crowd out later ones: with 7 tasks,
    /// only 2 conditions fit and no contracts are shown.
    /// </summary>
    public void Refresh()
    {
        if (refreshingList)
        {
            return;
        }

        refreshingList = true;

        int numberOfItemsDeleted = 0;
        foreach (Transform child in ConditionsList)
        {
            if (!child.gameObject.activeSelf)
            {
                continue;
            }
            Destroy(child.gameObject);
            numberOfItemsDeleted++;
        }

        int count = 0;

        if (TaskManager.Instance != null && TaskManager.Instance.CurrentTasks != null 
                                            && TaskManager.Instance.CurrentTasks.Count > 0)
        {
	        for (int i = 0; i < TaskManager.Instance.CurrentTasks.Count; i++)
	        {
		        if (MaxNumberOfElements <= count)
		        {
			        break;
		        }

		        MiniTask condition = TaskManager.Instance.CurrentTasks[i];

		        ScenerioInfoWindowItem item = Instantiate(_itemPrefab);
		        item.gameObject.SetActive(true);
		        item.transform.SetParent(ConditionsList, false);
		        item.Task = condition;

		        count++;
	        }
        }

        if (Scenerio != null && Scenerio.CurrentStep != null)
        {
            for (int i = 0; i < Scenerio.CurrentStep.ScenerioConditions.Length; i++)
            {
                if (MaxNumberOfElements <= count)
                {
                    break;
                }

                ScenerioCondition condition = Scenerio.CurrentStep.ScenerioConditions[i];

                ScenerioInfoWindowItem item = Instantiate(_itemPrefab);
                item.gameObject.SetActive(true);
                item.transform.SetParent(ConditionsList, false);
                item.Condition = condition;

                count++;
            }
        }

        if (ContractsManager.Instance != null && ContractsManager.Instance.ContractsActive != null
                                            && ContractsManager.Instance.ContractsActive.Count > 0)
        {
            for (int i = 0; i < ContractsManager.Instance.ContractsActive.Count; i++)
            {
                if (MaxNumberOfElements <= count)
                {
                    break;
                }

                Contract contract = ContractsManager.Instance.ContractsActive[i];

                ScenerioInfoWindowItem item = Instantiate(_itemPrefab);
                item.gameObject.SetActive(true);
                item.transform.SetParent(ConditionsList, false);
                item.Contract = contract;

                count++;
            }
        }
        // The "more" entry appears once the count reaches nine, including when there are exactly
        // nine entries.
        if (MaxNumberOfElements <= count)
        {
            GameObject more = Instantiate(_itemMore);
            more.gameObject.SetActive(true);
            more.transform.SetParent(ConditionsList, false);
        }

        numberOfItems = count;
        // Hides the whole list when it has no entries.
        CheckWindowForHide();

        refreshingList = false;
    }


    #region Events

    public void MoreButtonClick()
    {
        GameManager.UIModelView.ShowOwnersBuildingView(OwnersBuildingModal.ContractsView);
    }

    #endregion

    int numberOfItems = 0;

    /// <summary>
    /// Cap on entries across tasks, conditions and contracts.
    /// </summary>
    int MaxNumberOfElements = 9;

    void CheckWindowForHide()
    {
        ConditionsList.gameObject.SetActive(numberOfItems > 0);
    }

    List<ScenerioInfoWindowItem> _items = null;

    bool refreshingList = false;

    void OnDestroy()
    {
        Instance = null;
    }

}
