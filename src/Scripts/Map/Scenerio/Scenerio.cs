/*
 * Runs a scenario as an ordered list of steps, each of which is finished when all of its
 * conditions are fulfilled. Awake registers the single Instance and marks every building, machine
 * and resource as blocked, and Start appends the default conditions. The first Update then calls
 * StartScenerio, which applies the current step and starts a coroutine that checks conditions once
 * per real-time second. Each step change replays the block and unblock rules of every step up to
 * the current one into static lists, which the Can* methods read. Per-condition progress lives in
 * two parallel lists that GetModel saves and LoadModel restores, and LoadModel must run before
 * that first Update for the restored step to be kept.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Assets.Scripts.Tasks;
using Assets.Scripts.Contracts;
using I2.Loc;

[AddComponentMenu("FarmManager/Scenerio/Scenerio")]
public class Scenerio : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy; SetStep and the static helpers read the scenario
    /// through it, so a second Scenerio would replace the first for all of them.
    /// </summary>
    public static Scenerio Instance;

    public string Name;

    public ScenerioStep[] Steps;

    public TextAsset SaveData;

    public Sprite Icon;

    /// <summary>
    /// When true, the next Update starts the scenario and clears the flag; Start forces it true, so
    /// the scenario starts on the first Update after Start.
    /// </summary>
    public bool StartManualy;

    /// <summary>
    /// StartTutorial waits until this is true; Start overwrites any inspector value with
    /// GameManager.IsFreeGameMode.
    /// </summary>
    public bool CampaignStart;

    public string Achievement;

    int _currentStep = 0;
    int _lastChapter;
    ScenerioInfoWindow _scenerioInfoWindow;
	/// <summary>
	/// Chapter range written by StepsInChapter: the index of the chapter's header step and the
	/// exclusive end index.
	/// </summary>
	public int firstStepInChapter = 0;
	public int lastStepInChapter = 0;

    /// <summary>
    /// Set by LoadModel; makes SetStep keep the restored step index and condition lists instead of
    /// rebuilding them, except for step 0.
    /// </summary>
    private bool scenerioLoaded = false;

    public int currentStepNumber
    {
        get { return _currentStep; }
    }

    public string LocalizedNameKey
    {
        get {
            return "SCENARIO." + Name;
        }
    }

    public string LocalizedDescriptionKey
    {
        get
        {
            return "SCENARIO.DESCRIPTION." + Name;
        }
    }

    public string LocalizedName
    {
        get
        {
            return LocalizationManager.GetTermTranslation("SCENARIO." + Name);
        }
    }

    public string LocalizedDescription
    {
        get
        {
            return LocalizationManager.GetTermTranslation("SCENARIO.DESCRIPTION." + Name);
        }
    }

    /// <summary>
    /// Chapter handling and the campaign modal depend on an exact, case-sensitive match of Name.
    /// </summary>
    public bool IsCampaign
    {
        get { return Name == "Campaign"; }
    }

    private void Awake()
    {
        Instance = this;
        // Everything starts blocked, stored lowercase, and steps then remove entries; buildings
        // and machines are keyed by Name, resources by DisplayName.
        BlockedBuildings = GameManager.Buildings.Select(item => item.Name.ToLower()).ToList();
        BlockedMachines = GameManager.Machines.Select(item => item.Name.ToLower()).ToList();
        BlockedResources = GameManager.AllResources.Select(item => item.DisplayName.ToLower()).ToList();
    }

    public bool IsFreeGame = false;

    public void Start()
    {        
        this.ConditionsFulfiled = false;
        // Must run before the first SetStep, so the condition lists are sized with the defaults
        // already included.
        EnhanceScenerioWithDefaults();
        //CampaignStart filed is set to manage start of tutorial
        if (GameManager.IsFreeGameMode)
        {
            CampaignStart = true;
        }
        else
        {
            CampaignStart = false;
        }

        StartManualy = true;
    }

    public void EnhanceScenerioWithDefaults()
    {
        // The same loaded condition objects are appended to every step, so all steps share one
        // instance of each default condition and its state.
        ScenerioCondition[] def = Resources.LoadAll<ScenerioCondition>("Scenerios/Default");
        foreach (var item in Steps)
        {
            List<ScenerioCondition> conditions = item.ScenerioConditions.ToList();
            conditions.AddRange(def);
            item.ScenerioConditions = conditions.ToArray();
        }
        // With no authored steps, a single step made of only the defaults is created and unblocks
        // everything, so CurrentStep is not null at start.
        if (Steps.Length == 0)
        {
            // defaults
            ScenerioStep item = new ScenerioStep();
            item.ScenerioConditions = def.ToArray();
            item.UnblockAllBuildings = true;
            item.UnblockAllMachines = true;
            item.UnblockAllResources = true;

            List<ScenerioStep> step = Steps.ToList();
            step.Add(item);
            Steps = step.ToArray();
        }
    }

    /// <summary>
    /// Walks back from the current step to the nearest step with a HeaderTextKey and translates
    /// that key; if no step has one, the key left over is Steps[0]'s null or empty value.
    /// </summary>
    public String LocalizedCampaignStageHeader()
    {
        string key = null;
        for (int i = _currentStep; i > -1; i--)
        {
            key = Steps[i].HeaderTextKey;
            if (!string.IsNullOrEmpty(key))                
            { 
                break;
            }
        }

        return LocalizationManager.GetTermTranslation(key);
    }

	/// <summary>
	/// Finds the current chapter's range, from the header step given by FirstStepFromChapter to the
	/// next header step, exclusive. Example with headers at steps 0 and 3 of six steps: at step 1
	/// the scan from index 1 stops at 3, giving 0..3; at step 4 it runs to index 5, which is the
	/// final index, so the end becomes 6 (Steps.Count).
	/// </summary>
	public void StepsInChapter()
    {
		int chapter = CurrentChapter ();
		int stepid = FirstStepFromChapter ();
		int lastId = 0;

		for (int i = stepid+1; i < Steps.Count(); i++)
		{
			string key = Steps[i].HeaderTextKey;
            lastId = i;
            if (!string.IsNullOrEmpty(key))
            {
                break;
            }
		}

        if (lastId >= Steps.Count() - 1)
        {
            lastId = Steps.Count();
        }

        firstStepInChapter = stepid;
        lastStepInChapter = lastId;
        
    }

	/// <summary>
	/// Index of the nearest header step at or before the current step, or 0 if there is none.
	/// </summary>
	public int FirstStepFromChapter()
	{
		int retValue = 0;
		for (int i = _currentStep; i > -1; i--)
		{
			string key = Steps[i].HeaderTextKey;
			if (!string.IsNullOrEmpty(key))
			{	
				retValue = i;
				break;
			}
		}
		return retValue;
	}

	/// <summary>
	/// Counts header steps from 0 to the current step inclusive, so the first chapter is 1; with
	/// headers at steps 0 and 3 and the current step at 4 the result is 2, and with no header so
	/// far it is 0.
	/// </summary>
	public int CurrentChapter()
	{
		int retValue = 0;
		for (int i = _currentStep; i > -1; i--)
		{
			string key = Steps[i].HeaderTextKey;
			if (!string.IsNullOrEmpty(key))
			{				
				retValue++;
			}
		}

		return retValue;
	}

    public void Update()
    {
        if (StartManualy)
        {
            StartScenerio(); 
            StartManualy = false;
        }
    }

    void StartScenerio()
    {
        if (IsCampaign)
        {	
            ShowCampaignModal = true;           
        }

        // SetStep runs before the coroutine starts, so the condition lists are sized and
        // initialised before the first check.
        SetStep(_currentStep);

        StartCoroutine(CheckConditions());
        _scenerioInfoWindow = ScenerioInfoWindow.Show(this);

        // A missing preference counts as enabled.
        bool tutorial_enabled = PlayerPrefs.GetInt("TutorialEnabled", 1) == 1;
        if (this.ShowTutorial && tutorial_enabled)
        {
            StartCoroutine(StartTutorial());
        }
    }

    IEnumerator StartTutorial()
    {
        yield return new WaitUntil(() => CampaignStart);
        // Real-time wait, so it is unaffected by Time.timeScale.
        yield return new WaitForSecondsRealtime(5);
        GameManager.ShowTutorial(TutorialPartId.GeneralTutorial);        
    }

    /// <summary>
    /// Debounced refresh: each call restarts a one-second real-time delay, so several calls within
    /// a second cause a single Refresh. Nothing happens before the window exists or while
    /// SavesManager.AllowRefreshingUI is false.
    /// </summary>
    public void RefreshScenarioInfoWindow()
    {
        if (_scenerioInfoWindow != null)
        {
            if (SavesManager.AllowRefreshingUI)
            {
                if (this.DelayedAllowRefreshingUICoroutine != null)
                {
                    StopCoroutine(this.DelayedAllowRefreshingUICoroutine);
                }
                this.DelayedAllowRefreshingUICoroutine = StartCoroutine(DelayedAllowRefreshingUI());
            }
        }
    }

    Coroutine DelayedAllowRefreshingUICoroutine = null;

    IEnumerator DelayedAllowRefreshingUI()
    {
        yield return new WaitForSecondsRealtime(1);
        if (_scenerioInfoWindow != null)
        {
            _scenerioInfoWindow.Refresh();
        }
    }

    /// <summary>
    /// Recomputed on each check: true only when the current step has at least one condition and
    /// every condition reports Fullfiled.
    /// </summary>
    public bool ConditionsFulfiled { get; private set; }
    public bool ConditionsLost { get; private set; }

    public bool ShowCampaignModal = false;

    public ScenerioStep CurrentStep
    {
        // Null once the index is at or past Steps.Length, so callers must check for null.
        get { return Steps.Length > _currentStep ? Steps[_currentStep] : null; }
    }

    public ScenerioStep GetStep(int stepNumber)
    {
        return Steps.Length > stepNumber ? Steps[stepNumber] : null;
    }

    /// <summary>
    /// Shared guard, so only one of the win and lost modals is shown, and only once.
    /// </summary>
    bool _modalShown = false;
    /// <summary>
    /// True while SetStep advances to a following step; CheckConditions waits until it is false
    /// again.
    /// </summary>
    public bool NextStep = false;

    /// <summary>
    /// Applies a step: resets or keeps the per-condition lists, rebuilds the blocked lists and
    /// training availability, then initialises the step's conditions. With nextStep false after a
    /// load, the index and lists are replaced only for step 0, so CheatStep to any other step
    /// leaves the loaded index in place.
    /// </summary>
    private void SetStep(int step, bool nextStep = false)
    {
        if (nextStep)
        {
            NextStep = true;
		}

        // Trainings are made available first; the blocked-building pass below then makes the
        // trainings of blocked buildings unavailable.
        TrainingsManager.Instance.EnableAll();
        if ((scenerioLoaded && step == 0) || !scenerioLoaded || nextStep)
        {
            _currentStep = step;

            ConditionElements.Clear();
            ConditionAmounts.Clear();

            // One false flag and one zero amount per condition of the new step, kept index-aligned
            // with CurrentStep.ScenerioConditions.
            foreach (var condition in CurrentStep.ScenerioConditions)
            {
                ConditionElements.Add(false);
                ConditionAmounts.Add(0);
            }
        }


        // Re-enabled on every call and disabled below only when every machine is blocked.
        ActionsMenu.Instance.MachinesMarketActionButton.interactable = true;

        if (CurrentStep == null)
        {
            BlockedBuildings.Clear();
            BlockedMachines.Clear();
            BlockedResources.Clear();

        }
        else
        {
            if (Instance != null)
            {
                // Replays steps 0 to the current one, in order, on the existing lists. Within a
                // step, unblock-all and unblocks run before blocks, so a name that the same step
                // both unblocks and blocks ends up blocked, while a later step's unblock overrides
                // an earlier block. RemoveAll drops every duplicate copy left by repeated Adds.
                for (int st = 0; st <= Instance._currentStep; st++)
                {
                    if (Instance.Steps[st].UnblockAllBuildings)
                    {
                        Scenerio.BlockedBuildings.Clear();
                    }
                    if (Instance.Steps[st].UnblockAllMachines)
                    {
                        Scenerio.BlockedMachines.Clear();
                    }
                    if (Instance.Steps[st].UnblockAllResources)
                    {
                        Scenerio.BlockedResources.Clear();
                    }

                    if (Steps[st].UnblockedBuildings != null)
                        for (int i = 0; i < Steps[st].UnblockedBuildings.Length; i++)
                            Scenerio.BlockedBuildings.RemoveAll(b => b == Steps[st].UnblockedBuildings[i].ToLower());
                    if (Steps[st].UnblockedMachines != null)                    
                        for (int i = 0; i < Steps[st].UnblockedMachines.Length; i++)
                            Scenerio.BlockedMachines.RemoveAll(m => m == Steps[st].UnblockedMachines[i].ToLower());
                    if (Steps[st].UnblockedResources != null)
                        for (int i = 0; i < Steps[st].UnblockedResources.Length; i++)
                            Scenerio.BlockedResources.RemoveAll(r => r == Steps[st].UnblockedResources[i].ToLower());
                    if (Steps[st].BlockedBuildings != null)
                        for (int i = 0; i < Steps[st].BlockedBuildings.Length; i++)
                            Scenerio.BlockedBuildings.Add(Steps[st].BlockedBuildings[i].ToLower());
                    // Blocks every building of the listed types, keyed by its lowercase
                    // DisplayName.
                    if (Steps[st].BlockedBuildingTypes != null)
                    {
                        for (int i = 0; i < Steps[st].BlockedBuildingTypes.Length; i++)
                        {
                            for (int building = 0; building < GameManager.Buildings.Count; building++)
                            {
                                if (GameManager.Buildings.ToList()[building].BuildingType == Steps[st].BlockedBuildingTypes[i])
                                {
                                    Scenerio.BlockedBuildings.Add(GameManager.Buildings.ToList()[building].DisplayName.ToLower());
                                }
                            }
                        }
                    }
                    if (Steps[st].BlockedMachines != null)
                        for (int i = 0; i < Steps[st].BlockedMachines.Length; i++)
                            Scenerio.BlockedMachines.Add(Steps[st].BlockedMachines[i].ToLower());
                    if (Steps[st].BlockedResources != null)
                        for (int i = 0; i < Steps[st].BlockedResources.Length; i++)
                            Scenerio.BlockedResources.Add(Steps[st].BlockedResources[i].ToLower());

                }
            }

            // For each blocked name that matches a building's DisplayName, that building's
            // required training becomes unavailable when its id is above zero; the break stops at
            // the first match.
            for (int i = 0; i < Scenerio.BlockedBuildings.Count; i++)
            {
                for (int building = 0; building < GameManager.Buildings.Count; building++)
                {
                    Building build = GameManager.Buildings.ToList()[building];
                    if (build.DisplayName.ToLower() == Scenerio.BlockedBuildings[i])
                    {
                        if (build.RequiredTraining > 0)
                        {
                            TrainingsManager.Instance.GetTraining(build.RequiredTraining).IsAvailable = false;
                        }
                        break;
                    }
                }
            }

            // Compares counts only, so duplicate entries count towards the total.
            if (BlockedMachines.Count == GameManager.Machines.Count)
            {
                ActionsMenu.Instance.MachinesMarketActionButton.interactable = false;
            }

            // Every condition is reset first; the loop is bounded by ConditionElements.Count, so
            // it relies on that list matching the step's conditions one to one.
            for (int i = 0; i < ConditionElements.Count(); i++)
            {
                CurrentStep.ScenerioConditions[i].Init(-1);
            }

            // On a start or load rather than an advance, restores each condition's saved starting
            // amount and its fulfilled flag, passing firstCheck, which stays true until the first
            // CheckConditionLogic finishes.
            if (!nextStep)
            {
                    for (int i = 0; i < ConditionElements.Count(); i++)
                    {
                        float newVariable = -1;
                        if (ConditionAmounts != null)
                        {
                            newVariable = ConditionAmounts[i];
                        }

                        CurrentStep.ScenerioConditions[i].Init(newVariable);

                        if (ConditionElements[i])
                        {
                            CurrentStep.ScenerioConditions[i].SetWasFullfiled(firstCheck);
                        }
                    }

                // Marks every condition of the earlier steps as fulfilled, stopping at the current
                // index.
                for (int ps = 0; ps < Steps.Count(); ps++)
                {
                    if (ps < currentStepNumber)
                    {
                        foreach (var condition in Steps[ps].ScenerioConditions)
                        {
                            condition.SetWasFullfiled(true);
                        }
                    }
                    else
                    {
                        break;
                    }
                }
            }

            // On an advance, the field conditions of the new step are reset.
            if (nextStep)
            {
                //reset fields on next step in scenario (RemoveFields)
                foreach (var condition in this.GetCurrentScenerioConditions())
                {
                    if (condition is ScenerioFieldCondition)
                    {
                        (condition as ScenerioFieldCondition).ResetCondition();
                    }
                }
            }
        }

        // Cleared at the end so that CheckConditions can resume.
        NextStep = false;
    }

    /// <summary>
    /// Parallel to the current step's conditions: whether each was seen fulfilled, and its
    /// AmountAtStart; GetModel saves them and LoadModel restores them.
    /// </summary>
    private System.Collections.Generic.List<bool> ConditionElements = new System.Collections.Generic.List<bool>();
    private System.Collections.Generic.List<float> ConditionAmounts = new System.Collections.Generic.List<float>();
    public bool ShowTutorial = true;
    bool firstCheck = true;

    /// <summary>
    /// Loops forever: one check, one real-time second, then a wait while the campaign modal is open
    /// or a step change is in progress.
    /// </summary>
    public System.Collections.IEnumerator CheckConditions()
    {
        while (true)
        {
            CheckConditionLogic();
            yield return new WaitForSecondsRealtime(1);
            
            yield return new WaitUntil(() => !CampaignModalOpen);
            yield return new WaitUntil(() => !NextStep);
        }
    }

    /// <summary>
    /// Set when a campaign chapter modal opens; polling pauses until it is false again.
    /// </summary>
    public bool CampaignModalOpen = false;

    /// <summary>
    /// Fulfilled-condition count from the previous check; a change triggers an info window refresh.
    /// </summary>
    int lastTimeFullyfilled = 0;

    /// <summary>
    /// One polling pass. The order matters: fulfilment and loss are computed, progress is copied
    /// into the save lists, the step then advances or a win or loss modal is shown, and last the
    /// step's info and chapter state are handled.
    /// </summary>
    public void CheckConditionLogic()
    {
        if (CurrentStep != null)
        {
            // Any() means a step with no conditions never completes.
            ConditionsFulfiled = CurrentStep.ScenerioConditions.Any();
            foreach (var condition in CurrentStep.ScenerioConditions)
            {
                if (condition.Fullfiled != true)
                {
                    ConditionsFulfiled = false;
                    break;
                }
            }

            // Copies progress into the save lists; the Count guards skip indexes beyond the lists'
            // length.
            for (int ci = 0; ci < CurrentStep.ScenerioConditions.Count(); ci++)
            {
                if (CurrentStep.ScenerioConditions[ci].IsFullfiled)
                {
                    CurrentStep.ScenerioConditions[ci].SetWasFullfiled(firstCheck);
                    if (ConditionElements.Count > ci)
                    {
                        ConditionElements[ci] = true;
                    }
                }
                if (ConditionAmounts.Count > ci)
                {
                    ConditionAmounts[ci] = CurrentStep.ScenerioConditions[ci].AmountAtStart;
                }
            }

            int fullyfilled = CurrentStep.ScenerioConditions.Where(item => item.Fullfiled).Count();
            if (lastTimeFullyfilled != fullyfilled)
            {
                RefreshScenarioInfoWindow();
            }
            lastTimeFullyfilled = fullyfilled;
        }
        else
        {
            ConditionsFulfiled = false;
        }

        ConditionsLost = false;
        if (CurrentStep != null)
        {
            foreach (var condition in CurrentStep.ScenerioConditions)
            {
                if (condition.IsLost)
                {
                    ConditionsLost = true;
                    break;
                }
            }
        }

        // An advance calls SetStep with nextStep true; on the last step the win modal and the
        // optional Steam achievement fire once, behind _modalShown.
        if (ConditionsFulfiled)
        {
            if (_currentStep < Steps.Length - 1)
            {
                SetStep(_currentStep + 1, true);
            }
            else
            {
                if (!_modalShown)
                {
                    _modalShown = true;
                    ScenerioWinModal.ShowWin(this);
                    if (!string.IsNullOrEmpty(Achievement))
                    {
                        SteamHelper.AchievementSet(Achievement);
                    }
                }
            }
        }

        // Loss is reported only while no modal has been shown, so a win on the same check takes
        // precedence because it sets the guard first.
        if (ConditionsLost && !_modalShown)
        {
            _modalShown = true;
            ScenerioLostModal.ShowLost(this);
        }

        // Runs once per step through InfoShown; a campaign step with a TextKey also opens the
        // chapter modal and pauses polling.
        if (CurrentStep != null && !CurrentStep.InfoShown)
        {
            CurrentStep.InfoShown = true;
	        if (!string.IsNullOrEmpty(CurrentStep.TextKey))
            {
                RefreshScenarioInfoWindow();     
                if (ShowCampaignModal)
                {
                    CampaignModalOpen = true;

                            // check conditions to know if this campaign uses renovations - in that case the renovation section should
                            // be left unlocked until this step is completed

                            bool haveRenovation = false;
                            bool finished = false;
                            // Scans from the current step forward and stops at the first step
                            // holding a ScenerioRenovationCondition; the renovate button stays
                            // enabled only if such a step exists.
                            for(int s = currentStepNumber; s < Steps.Count() && !finished; s++)
                            {
                                var step = Steps[s];

                                for(int c = 0; c < step.ScenerioConditions.Count(); c++)
                                {
                                    var condition = step.ScenerioConditions[c];

                                    if (condition is ScenerioRenovationCondition)
                                    {
                                        haveRenovation = true;
                                        finished = true;
                                        break;
                                    }
                                    else if (finished == true)
                                    {
                                        break;
                                    }        
                                }                                
                            }

                            // lock the renovation section in the action menu if there is no renovation in the following steps
                            ActionsMenu.Instance.EnableRenovateButton(haveRenovation);
                            CampaignChapterModal.Choose(this);
                }
            }
        }

        // In a campaign, the chapter range is recomputed on every check.
        if ((this.IsCampaign))
        {
			int currentChapter = this.CurrentChapter();

            _lastChapter = currentChapter;
            StepsInChapter();
        }

        firstCheck = false;
    }

    public static List<string> BlockedBuildings { get; set; }

    public static List<string> BlockedMachines { get; set; }

    public static List<string> BlockedResources { get; set; }

    public static List<string> BlockedTrainings { get; set; }

    void OnDestroy()
    {
        Instance = null;
    }

    #region Access methods

    /// <summary>
    /// Unrestricted while the list has not been created or when the name is null; otherwise the
    /// comparison is case-insensitive through lowercasing.
    /// </summary>
    public static bool CanBuild(string building)
    {
        if(BlockedBuildings == null || building == null)
        {
            return true;
        }
        return !BlockedBuildings.Contains(building.ToLower());
    }

    /// <summary>
    /// Rejects blocked machines first; otherwise the machine must exist under the exact,
    /// case-sensitive Name and be VisibleInMarket. Both machine and BlockedMachines must be
    /// non-null here.
    /// </summary>
    public static bool CanBuyMachine(string machine)
    {
        if (BlockedMachines.Contains(machine.ToLower()))
		{
			return false;
		}

		Machine findMachine = GameManager.Machines.FirstOrDefault (item => item.Name == machine);

		if (findMachine == null) {
			return false;
		}

		return findMachine.VisibleInMarket;
	}

    public static bool CanBuyResource(string resource)
    {
        if (BlockedResources == null || resource == null)
        {
            return true;
        }
        return !BlockedResources.Contains(resource.ToLower());
    }

    public static bool CanHaveAnimal(string animal)
    {
        // True if any animal building that CanBuild allows lists the animal in PossibleAnimals2.
        bool haveAnimal = GameManager.Buildings.Where(item => item is AnimalsBuilding && CanBuild(item.Name)).Cast<AnimalsBuilding>().Any(item => item.PossibleAnimals2.Contains(animal));

        return haveAnimal;
    }

    /// <summary>
    /// Searches the production of every animal in the buildable animal buildings; the resource must
    /// match DisplayName exactly, without lowercasing.
    /// </summary>
    public static bool CanProduceAnimalsResource(string resource)
    {
        var animalsBuildings = GameManager.Buildings.Where(item => item is AnimalsBuilding && CanBuild(item.Name)).Cast<AnimalsBuilding>();
        foreach (var animalsBuilding in animalsBuildings)
        {
            foreach (var animal in animalsBuilding.PossibleAnimals)
            {
                foreach (var production in animal.Production)
                {
                    if (production.Resource.DisplayName == resource)
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Snapshot of the step index and per-condition progress, returned as arrays; null when no
    /// scenario exists.
    /// </summary>
    public static ScenerioSaveData GetModel()
    {
        if(Instance == null)
        {
            return null;
        }

        return new ScenerioSaveData()
        {
            Step = Instance._currentStep,
            Name = Instance.Name,
            ConditionsElements = Instance.ConditionElements.ToArray(),
            ConditionsAmounts = Instance.ConditionAmounts.ToArray()
        };
    }

    /// <summary>
    /// Must run before the first Update calls StartScenerio, because scenerioLoaded makes SetStep
    /// keep these values. Writes to Instance rather than this, and keeps the current lists when the
    /// saved arrays are null.
    /// </summary>
    public void LoadModel(SaveData data)
    {
        if (data.Scenerio != null)
        {
            Instance._currentStep = data.Scenerio.Step;

            if(data.Scenerio.ConditionsElements != null)
            {
                Instance.ConditionElements = data.Scenerio.ConditionsElements.ToList();
            }
            if (data.Scenerio.ConditionsAmounts != null)
            {
                Instance.ConditionAmounts = data.Scenerio.ConditionsAmounts.ToList();
            }
            scenerioLoaded = true;
        }
    }
    #endregion

    /// <summary>
    /// Takes the same advance-or-win path as CheckConditionLogic, without waiting for the
    /// conditions.
    /// </summary>
    public void CheatNextStep()
    {
        if (_currentStep < Steps.Length - 1)
        {
            SetStep(_currentStep + 1, true);
        }
        else
        {
            if (!_modalShown)
            {
                _modalShown = true;
                ScenerioWinModal.ShowWin(this);
                if (!string.IsNullOrEmpty(Achievement))
                {
                    SteamHelper.AchievementSet(Achievement);
                }
            }
        }
    }

    public void CheatStep(int step)
    {
        SetStep(step);
    }

    /// <summary>
    /// Indexes Steps directly, so unlike CurrentStep it throws when the index is past the end.
    /// </summary>
    public ScenerioCondition[] GetCurrentScenerioConditions()
    {
        return Steps[currentStepNumber].ScenerioConditions;
    }
}
