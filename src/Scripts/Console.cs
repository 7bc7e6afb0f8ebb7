/*
 * A developer console whose panel Update slides in and out; when Enter ends an edit, the listener
 * wired in Start logs the line, keeps it in a history list, splits it with a regular expression
 * into a command word and up to two arguments, and dispatches on the word. Three commands work in
 * any build. The long second switch changes money, stock, fields, animals, machines, time,
 * weather, tutorials, contracts and saves, and runs only when Debug.isDebugBuild is true. Update
 * also lets the arrow keys step through the history, and the Parse helpers turn argument text into
 * numbers or bools with a fallback default.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Assets.Scripts.Buildings;
using Assets.Scripts.Models;
using Assets.Scripts.Tasks;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Assets.Scripts
{
    /// <summary>
    /// MonoBehaviour holding the console state. Start reads InputField, a CameraController in the
    /// scene and a GameObject named Canvas without null checks, and Log writes to DisplayText, so
    /// these must exist before the console runs.
    /// </summary>
    public class Console : MonoBehaviour
    {
        /// <summary>
        /// Static, so other scripts can read whether the console is open without a reference to it.
        /// Start resets it to false; the toggle in Update and Hide change it.
        /// </summary>
        public static bool IsVisible = false;

        /// <summary>
        /// Cached in Start; its height is used to slide the panel in and out.
        /// </summary>
        private RectTransform rectTransform;
        public InputField InputField;
        public bool EnableCheats;
        /// <summary>
        /// Public, yet Start replaces whatever was assigned with the first CameraController found
        /// in the scene. It is disabled while the console shows.
        /// </summary>
        public CameraController _camera;
        /// <summary>
        /// Entered lines, oldest first, with no duplicates: a repeated command is moved to the end
        /// instead of being stored twice.
        /// </summary>
        private List<string> history;
        /// <summary>
        /// Log appends every message to this text.
        /// </summary>
        public Text DisplayText;
        private Canvas _canvas;
        /// <summary>
        /// Index into history that the arrow keys move. After each submit it is set to
        /// history.Count, one past the newest entry, so the first Up press lands on the last
        /// command.
        /// </summary>
        private int _currentAutoComplete = 0;
        public string Version;
        /// <summary>
        /// Static flag set by the prerenovate command; nothing in this class sets it back to false.
        /// </summary>
        public static bool RenovationCheat = false;

        /// <summary>
        /// Unity calls this once before the first Update, so history exists before any key is
        /// handled.
        /// </summary>
        void Start()
        {
            this.history = new List<string>();
            this._camera = FindObjectOfType<CameraController>();
            IsVisible = false;
            this.rectTransform = GetComponent<RectTransform>();
            this._canvas = GameObject.Find("Canvas").GetComponent<Canvas>();

            // onEndEdit also fires when the field merely loses focus, so the handler acts only
            // when Enter or keypad Enter went down in this frame and ignores every other way of
            // ending the edit.
            this.InputField.onEndEdit.AddListener(val =>
            {
                if(Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                {
                    // Removing first keeps one copy per distinct line. For example, history
                    // [money, days 2] plus "money" again gives [days 2, money].
                    this.history.Remove(this.InputField.text);
                    this.history.Add(this.InputField.text);
                    this._currentAutoComplete = history.Count;

                    // The raw line is echoed before parsing, so an unknown command still appears
                    // in the display.
                    Log(this.InputField.text);

                    // The pattern is not anchored. Group 1 is the first word, and groups 3 and 5
                    // hold up to two arguments, each after exactly one whitespace character and
                    // made of word characters, minus, plus, comma, dot or colon. "supply milk 250"
                    // gives milk and 250, and "time 06:30:00" gives 06:30:00. "money  500" with
                    // two spaces leaves group 3 empty, because the optional part cannot start on
                    // the second space.
                    Match m = Regex.Match(this.InputField.text, @"(\w+)(\s([\-\+\,\.\w\:]+))?(\s([\-\+\,\.\w\:]+))?");

                    // A successful match always reports six groups, whether or not the arguments
                    // were typed. The Groups.Count comparisons below therefore do not depend on
                    // the input, and a missing argument arrives as an empty Value, which the Parse
                    // helpers replace by their default.
                    if (m.Groups.Count > 1)
                    {
                        // These commands work in every build. The word must match exactly, so
                        // "Exit" or "RESETCAM" does nothing.
                        switch (m.Groups[1].Value)
                        {
                            case "resetcam":
                                this._camera.ResetCam();
                                break;
                            case "exit":
                                Hide();
                                // Returning skips the clearing and refocusing at the end of the
                                // handler; Hide empties the field itself.
                                return;
                            case "showseed":
                                // Prints the terrain seed into the console display.
                                Log(TerrainGrid.Instance.Seed.ToString());
                                break;

                        }

                        // In the editor Debug.isDebugBuild is always true; in a built player it is
                        // true only for development builds, so other players ignore every command
                        // below.
                        if (Debug.isDebugBuild)
                        {
                            switch (m.Groups[1].Value)
                            {
                                case "money":
                                    // With no argument, or one that float.TryParse rejects, the
                                    // amount stays 10000. "money 2500" passes 2500 to
                                    // Wallet.Income instead.
                                    float moneyAmount = 10000f;
                                    if(m.Groups.Count > 3)
                                    {
                                        moneyAmount = ParseFloat(m.Groups[3].Value, moneyAmount);
                                    }
                                    GameManager.Wallet.Income("cheat", moneyAmount);
                                    break;
                                case "addresource":
                                    if(m.Groups.Count <= 5)
                                    {
                                        Log("This command requires resource name parameter, e.g.: addresource wheatresource 1000");
                                        return;
                                    }
                                    // The name is compared with display names without regard to
                                    // case. An empty or unknown name gives null, and the command
                                    // stops with a message.
                                    var resource = GetResourceByName(m.Groups[3].Value);
                                    if(resource == null)
                                    {
                                        Log("Could not find a resource of name: " + m.Groups[3].Value);
                                        return;
                                    }
                                    // The amount defaults to 1; "addresource wheatresource 1000"
                                    // adds 1000.
                                    var amount = 1f;
                                    amount = ParseFloat(m.Groups[5].Value, amount);
                                    // The target is the building of the focused modal, not any
                                    // open one. A focused modal that is not a BuildingModal counts
                                    // as none.
                                    var buildingModal = GetBuildingByModal();
                                    if(buildingModal == null)
                                    {
                                        Log("No building modal focused");
                                        return;
                                    }
                                    // Only warehouses and production buildings receive the
                                    // resource. Any other focused building type fails both tests,
                                    // and the command ends without a message.
                                    if(buildingModal as WarehouseBuilding != null)
                                    {
                                        (buildingModal as WarehouseBuilding)?.StoredResources.Add(resource, amount);
                                    }
                                    else if(buildingModal as ProductionBuilding != null)
                                    {
                                        (buildingModal as ProductionBuilding)?.StoredResources.Add(resource, amount);
                                    }
                                    break;
                                case "buildimmediate":
                                    if(m.Groups.Count > 3)
                                    {
                                        // Through ParseBool, "buildimmediate" alone or
                                        // "buildimmediate 1" turns it on. "0" or "false" turns it
                                        // off, and text that is neither a number nor a bool also
                                        // gives false.
                                        var immediate = ParseBool(m.Groups[3].Value);
                                        // The value is a static on Building, set for the type
                                        // rather than for one building.
                                        Building.BuildImmediateStatic = immediate;
                                    }
                                    break;
                                case "clearresources":
                                    // Empties the stored resources of every warehouse
                                    // LogisticManager lists; production buildings keep their
                                    // stock.
                                    foreach(var warehouse in LogisticManager.Instance.Buildings.Where(item => item as WarehouseBuilding != null))
                                    {
                                        (warehouse as WarehouseBuilding)?.StoredResources.Clear();
                                    }
                                    break;
                                case "contract_random":
                                    // Zeroing the wait is all this does; when the next contract
                                    // appears is left to ContractsManager.
                                    Contracts.ContractsManager.Instance.NewContractWaitDays = 0;
                                    break;
                                case "days":
                                    // The default of 0 days leaves the date where it is. "days
                                    // 2.5" moves it forward two and a half days, and a negative
                                    // value moves it back.
                                    float days = 0f;

                                    if(m.Groups.Count > 3)
                                    {
                                        days = ParseFloat(m.Groups[3].Value, days);
                                    }

                                    // The jump is computed on Date and then passed through
                                    // TimeManager.RealToGameTime, because the value written back
                                    // is GameTime, not Date.
                                    var newDate = TimeManager.Instance.Date.AddDays(days);
                                    var newDateTime = TimeManager.RealToGameTime(newDate);
                                    TimeManager.Instance.GameTime = newDateTime;

                                    break;
                                // This list is printed text only; the switch decides which words
                                // work, so a new or renamed case needs its line here edited to
                                // show up.
                                case "list":
                                    {
                                        Log("setfruiting");
                                        Log("buildimmediate");
                                        Log("clearresources");
                                        Log("supply");
                                        Log("supply {resourcename} {amount}");
                                        Log("setsick");
                                        Log("days x");
                                        Log("contract_random");
                                        Log("money x");
                                        Log("resetcam");
                                        Log("freecam {0/1}");
                                        Log("listseeds");
                                        Log("sow {seedresource}");
                                        Log("time hh:mm:ss");
                                        Log("finishtraining {all}");
                                        Log("showseed");
                                        Log("cultivate");
                                        Log("plow");
                                        Log("cure");
                                        Log("fertilize {x}");
                                        Log("timescale {x}");
                                        Log("daysspeed {x}");
                                        Log("setlove");
                                        Log("setweather {ClearSky/Snowy/Cloudy/Rainy/Rainbow/Storm/Drought}");
                                        Log("contract {0-9}");
                                        Log("setframe {x}");
                                        Log("prerenovate");
                                    }
                                    break;
                                case "listseeds":
                                    Log("List of seeds:");

                                    // Names are printed in lower case, the form sow compares
                                    // against, so a listed name can be typed back unchanged.
                                    SeedResource[] seeds = GameManager.SeedResources;
                                    foreach (var seed in seeds)
                                    {
                                        Log(seed.DisplayName.ToLower());
                                    }
                                    break;
                                case "load":
                                    if(m.Groups.Count <= 3)
                                    {
                                        return;
                                    }

                                    // Saves are read again on every load command; with none, the
                                    // command ends silently.
                                    var saves = SavesManager.LoadSavedGames();
                                    if(saves == null || saves.Count == 0)
                                    {
                                        return;
                                    }

                                    var savedGameName = m.Groups[3].Value;
                                    // Prefix match on SaveName, case-sensitive. "load farm" takes
                                    // the first save whose name starts with "farm", in the order
                                    // LoadSavedGames returned them.
                                    var save = saves.FirstOrDefault(s => s.SaveName.StartsWith(savedGameName));
                                    if (save == null)
                                        return;

                                    // Loading runs as a coroutine started on this console, so it
                                    // proceeds over later frames after this handler has returned.
                                    StartCoroutine(SavesManager.LoadObjectsMB(SavesManager.GetFullSave(save)));
                                    break;
                                case "save":
                                    string name = null;
                                    if(m.Groups.Count > 3)
                                    {
                                        // With no argument, the name passed on is group 3's empty
                                        // Value rather than null, because the test above holds
                                        // after any match.
                                        name = m.Groups[3].Value;
                                    }
                                    SavesManager.Save(name);

                                    break;
                                case "setfruiting":
                                    {
                                        // FindObjectOfType returns one active FieldModal in the
                                        // scene, not necessarily the focused one; the field shown
                                        // in that modal is the one changed.
                                        FieldModal fieldModal = FindObjectOfType<FieldModal>();
                                        if (fieldModal == null || fieldModal.Field == null)
                                        {
                                            Log("You have to open field modal for field you want to sow.");
                                            return;
                                        }

                                        fieldModal.Field.SetFruitingDevelopment();
                                    }
                                    break;
                                case "setgrow":
                                    if(m.Groups.Count > 3)
                                    {
                                        // The percentage defaults to 0 and goes to
                                        // SetGrowtDevelopment on the open modal's field.
                                        float createdPercentage = ParseFloat(m.Groups[3].Value, 0f);
                                        FieldModal fieldModal = FindObjectOfType<FieldModal>();
                                        if(fieldModal == null || fieldModal.Field == null)
                                        {
                                            Log("You have to open field modal for field you want to sow.");
                                            return;
                                        }
                                        fieldModal.Field.SetGrowtDevelopment(createdPercentage);
                                    }
                                    break;
                                case "fertilize":
                                    if(m.Groups.Count > 3)
                                    {
                                        // The value is 1 when absent or not a number. Fertilize is
                                        // given it, and FinishedFertilizing is called straight
                                        // after on the same field.
                                        float humidity = ParseFloat(m.Groups[3].Value, 1f);
                                        FieldModal fieldModal = FindObjectOfType<FieldModal>();
                                        if (fieldModal == null || fieldModal.Field == null)
                                        {
                                            Log("You have to open field modal for field you want to sow.");
                                            return;
                                        }
                                        fieldModal.Field.Fertilize(humidity);
                                        fieldModal.Field.FinishedFertilizing();
                                    }
                                    break;
                                case "cultivate":
                                    {
                                        FieldModal fieldModal = FindObjectOfType<FieldModal>();
                                        if (fieldModal == null || fieldModal.Field == null)
                                        {
                                            Log("You have to open field modal for field you want to cultivate.");
                                            return;
                                        }
                                        // Cultivate and plow both call Cultivated over the whole
                                        // field Bounds with 1f and differ in the third argument.
                                        // Cultivate then sets State directly, while plow calls
                                        // FinishedCultivating instead.
                                        fieldModal.Field.Cultivated(fieldModal.Field.Bounds, 1f, false);
                                        fieldModal.Field.State = FieldState.Cultivated;
                                        break;
                                    }
                                case "plow":
                                    {
                                        FieldModal fieldModal = FindObjectOfType<FieldModal>();
                                        if (fieldModal == null || fieldModal.Field == null)
                                        {
                                            Log("You have to open field modal for field you want to plow.");
                                            return;
                                        }
                                        fieldModal.Field.Cultivated(fieldModal.Field.Bounds, 1f, true);
                                        fieldModal.Field.FinishedCultivating(false, true, true);
                                        break;
                                    }
                                case "setsick":
                                    {
                                        // Animal buildings follow an open-modal-else-all rule: if
                                        // any animal modal is open only those buildings fall sick,
                                        // otherwise every animal building does.
                                        var animalModals = FindObjectsOfType<AnimalsBuildingModal>();
                                        if (animalModals.Any())
                                        {
                                            foreach (var modal in animalModals)
                                            {
                                                modal.AnimalsBuilding.SetSick();
                                            }
                                        }
                                        else
                                        {
                                            foreach (var animalBuilding in LogisticManager.Instance.GetAllBuildings<AnimalsBuilding>())
                                            {
                                                animalBuilding.SetSick();
                                            }
                                        }

                                        // Fields and machines have no fallback: only those with an
                                        // open modal are affected.
                                        var fieldModals = FindObjectsOfType<FieldModal>();

                                        if (fieldModals.Any())
                                        {
                                            foreach (var modal in fieldModals)
                                            {
                                                if (modal != null && modal.Field != null)
                                                {
                                                    // All three pest flags are raised and the spray
                                                    // values zeroed; cure sets the same spray values to
                                                    // 1.
                                                    modal.Field.HasFungs = true;
                                                    modal.Field.HasInsects = true;
                                                    modal.Field.HasHerbs = true;

                                                    modal.Field.IsSprayedFungs = 0;
                                                    modal.Field.IsSprayedHerbs = 0;
                                                    modal.Field.IsSprayedInsects = 0;
                                                }
                                            }
                                        }

                                        var machineModals = FindObjectsOfType<MachineModal>();

                                        if (machineModals.Any())
                                        {
                                            foreach (var machineModal in machineModals)
                                            {
                                                machineModal.Machine.Broke(false);
                                            }
                                        }

                                        break;
                                    }
                                case "setlove":
                                    {
                                        // Same open-modal-else-all rule as setsick, with true
                                        // passed to SetLove.
                                        var animalModals = FindObjectsOfType<AnimalsBuildingModal>();
                                        if (animalModals.Any())
                                        {
                                            foreach (var modal in animalModals)
                                            {
                                                modal.AnimalsBuilding.SetLove(true);
                                            }
                                        }
                                        else
                                        {
                                            foreach (var animalBuilding in LogisticManager.Instance.GetAllBuildings<AnimalsBuilding>())
                                            {
                                                animalBuilding.SetLove(true);
                                            }
                                        }
                                        break;
                                    }
                                case "water":
                                    if (m.Groups.Count > 3)
                                    {
                                        // Humidity is set directly to the argument, or to 1 when
                                        // it is absent or not a number.
                                        float humadity = ParseFloat(m.Groups[3].Value, 1f);
                                        FieldModal fieldModal = FindObjectOfType<FieldModal>();
                                        if (fieldModal == null || fieldModal.Field == null)
                                        {
                                            Log("You have to open field modal for field you want to sow.");
                                            return;
                                        }
                                        fieldModal.Field.Humidity = humadity;
                                    }
                                    break;
                                case "cure":
                                    {
                                        // The reverse of setsick for fields and animals, but only
                                        // where a modal is open: with none open nothing is cured,
                                        // and machines are left as they are.
                                        var fieldModals = FindObjectsOfType<FieldModal>();

                                        if (fieldModals.Any())
                                        {
                                            foreach (var modal in fieldModals)
                                            {
                                                if (modal != null && modal.Field != null)
                                                {
                                                    modal.Field.RemoveDiseases();

                                                    modal.Field.IsSprayedFungs = 1;
                                                    modal.Field.IsSprayedHerbs = 1;
                                                    modal.Field.IsSprayedInsects = 1;
                                                    modal.Field.Overripe = 0;

                                                    // Besides clearing diseases and overripeness, the
                                                    // field's "skull" entry is dropped from
                                                    // TooltipAbove.
                                                    modal.Field.TooltipAbove.Remove("skull");
                                                }
                                            }
                                        }

                                        var animalModals = FindObjectsOfType<AnimalsBuildingModal>();
                                        if (animalModals.Any())
                                        {
                                            foreach (var modal in animalModals)
                                            {
                                                modal.AnimalsBuilding.Cure();
                                            }
                                        }
                                        break;
                                    }
                                case "setbroken":
                                    {
                                        // Breaks the machines of open machine modals if any exist,
                                        // otherwise every machine in LogisticManager, each with
                                        // false.
                                        var machineModals = FindObjectsOfType<MachineModal>();

                                        if (machineModals.Any())
                                        {
                                            foreach (var machineModal in machineModals)
                                            {
                                                machineModal.Machine.Broke(false);
                                            }
                                        }
                                        else
                                        {
                                            foreach (var machine in LogisticManager.Instance.Machines)
                                            {
                                                machine.Broke(false);
                                            }
                                        }

                                        break;
                                    }
                                case "sow":
                                    if (m.Groups.Count >= 3)
                                    {
                                        // Both sides are lowered, so "sow Wheat" and "sow wheat"
                                        // find the same seed. A display name containing a space
                                        // cannot be typed, since an argument ends at whitespace.
                                        string seedResourceString = m.Groups[3].Value.ToLower();
                                        var seedResource = GameManager.SeedResources.FirstOrDefault(s => s.DisplayName.ToLower() == seedResourceString);

                                        if(seedResource == null)
                                        {
                                            Log("There is no seed resource with name " + seedResourceString);
                                            return;
                                        }

                                        FieldModal fieldModal = FindObjectOfType<FieldModal>();
                                        if (fieldModal == null || fieldModal.Field == null)
                                        {
                                            Log("You have to open field modal for field you want to sow.");
                                            return;
                                        }

                                        // Sowing is handed to SowCoroutine, so the field finishes
                                        // about one real second after this handler has cleared the
                                        // input.
                                        StartCoroutine(SowCoroutine(fieldModal.Field, seedResource));
                                    }
                                    break;
                                case "overripe":
                                    {
                                        if (m.Groups.Count >= 1)
                                        {
                                            var overripeAmount = 1f;
                                            if(m.Groups.Count >= 3)
                                            {
                                                // Overripe is set to the argument, or to 1 when it
                                                // is absent or unparsable, on the open modal's
                                                // field.
                                                overripeAmount = ParseFloat(m.Groups[3].Value.ToLower(), 1f);
                                            }

                                            FieldModal fieldModal = FindObjectOfType<FieldModal>();
                                            if (fieldModal == null || fieldModal.Field == null)
                                            {
                                                Log("You have to open field modal for field you want to sow.");
                                                return;
                                            }
                                            fieldModal.Field.Overripe = overripeAmount;
                                        }
                                    }
                                    break;
                                case "supply":
                                    string resourceName = null;
                                    Resource res = null;
                                    // The default amount is 100 units for a named resource.
                                    float supplyAmount = 100f;

                                    // The name branch runs only for a non-empty first argument. An
                                    // unknown name still sets resourceName but leaves res null.
                                    if (m.Groups.Count > 3 && m.Groups[3].Value.ToLower() != string.Empty)
                                    {
                                        resourceName = m.Groups[3].Value.ToLower();
                                        res = GameManager.AllResources.FirstOrDefault(item => item.DisplayName.ToLower() == resourceName);

                                        // "supply milk 250" gives 250; a second argument that is
                                        // not a number keeps 100.
                                        if(res != null && m.Groups.Count > 5)
                                        {
                                            supplyAmount = ParseFloat(m.Groups[5].Value, supplyAmount);
                                        }
                                    }

                                    // Without a name, every warehouse receives each resource it
                                    // can hold, at that resource's BaseMarketAmount.
                                    foreach (var warehouse in LogisticManager.Instance.Buildings.Where(item => item as WarehouseBuilding != null))
                                    {
                                        foreach (var item in (warehouse as WarehouseBuilding).GetAllPosibleResources())
                                        {
                                            if (resourceName != null)
                                            {
                                                if (item == res)
                                                {
                                                    (warehouse as WarehouseBuilding).StoredResources.Add(item, supplyAmount > 0f ? supplyAmount : item.BaseMarketAmount);
                                                    // With a name, only the first warehouse that can
                                                    // hold the resource is filled, using
                                                    // BaseMarketAmount when the amount is zero or
                                                    // negative. The return leaves the whole handler, so
                                                    // for this command the input field is not cleared or
                                                    // refocused.
                                                    return;
                                                }
                                            }
                                            else
                                            {
                                                (warehouse as WarehouseBuilding).StoredResources.Add(item, item.BaseMarketAmount);
                                            }
                                        }
                                    }
                                    break;
                                case "time":
                                    if (m.Groups.Count >= 3)
                                    {
                                        var time = TimeSpan.FromSeconds(0);
                                        // TimeSpan.TryParse reads "14:00" as 14 hours and
                                        // "06:30:15" as 6:30:15, but a bare "7" as seven days.
                                        // Text it cannot parse leaves TimeOfDay as it was.
                                        if (TimeSpan.TryParse(m.Groups[3].Value, out time))
                                        {
                                            SeasonsManager.Instance.TimeOfDay = time;
                                        }
                                    }
                                    else
                                    {
                                        SeasonsManager.Instance.TimeOfDay = new TimeSpan(hours: 12, minutes: 30, seconds: 00);
                                    }
                                    break;
                                case "finishtraining":
                                    if (m.Groups.Count >= 3)
                                    {
                                        // "all" completes everything through DoAll; any other
                                        // argument is treated as a training number.
                                        if (m.Groups[3].Value == "all")
                                        {
                                            TrainingsManager.Instance.DoAll();
                                        }
                                        else
                                        {
                                            var trainingNumber = -1;
                                            trainingNumber = ParseInt(m.Groups[3].Value, trainingNumber);

                                            // Unreadable text stays -1 and nothing happens, so
                                            // "finishtraining" with an empty argument does nothing
                                            // here, and -1 itself cannot be requested.
                                            if (trainingNumber != -1)
                                            {
                                                TrainingsManager.Instance.DoTraining(trainingNumber);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        TrainingsManager.Instance.DoCurrent();
                                    }
                                    break;
                                case "setweather":
                                    if (m.Groups.Count >= 3)
                                    {
                                        // Enum.Parse is case-sensitive and throws
                                        // ArgumentException for a name that is not a WeatherType
                                        // member, including an empty argument. "setweather Rainy"
                                        // works, while "setweather rainy" aborts the handler
                                        // before the input is cleared.
                                        var weather = (WeatherType)Enum.Parse(typeof(WeatherType), m.Groups[3].Value);
                                        SeasonsManager.Instance.OverrideWeather(weather);
                                    }
                                    break;
                                case "fieldsize":
                                    if(m.Groups.Count >= 3)
                                    {
                                        // The first argument, default 10, is what reaches
                                        // ActionsMenu.MinFieldSize.
                                        int min = ParseInt(m.Groups[3].Value, 10);
                                        int max = 100;
                                        if(m.Groups.Count >= 3)
                                        {
                                            max = ParseInt(m.Groups[5].Value, max);
                                        }

                                        ActionsMenu.MinFieldSize = min;
                                    }
                                    break;
                                case "timescale":
                                    var timeScale = 0f;
                                    if(m.Groups.Count > 3)
                                    {
                                        timeScale = ParseFloat(m.Groups[3].Value, timeScale);
                                    }
                                    // A bare "timescale" sets 0, which stops scaled game time;
                                    // "timescale 1" restores normal speed.
                                    Time.timeScale = timeScale;
                                    break;
                                case "daysspeed":
                                    var speed = 0.4f;
                                    if (m.Groups.Count > 3)
                                    {
                                        speed = ParseFloat(m.Groups[3].Value, speed);
                                    }
                                    // Stored in the static TimeManager.HoursMultiplier; 0.4 is
                                    // used when no number is given.
                                    TimeManager.HoursMultiplier = speed;
                                    break;
                                case "tutorial":
                                    if(m.Groups.Count >= 3)
                                    {
                                        var tp = -1;
                                        tp = ParseInt(m.Groups[3].Value, tp);

                                        if(tp != -1)
                                        {
                                            // Numbers 0 to 17 pick a part. Any other number keeps
                                            // MenuBottomUI, the same as 0, so "tutorial 42" shows
                                            // the bottom menu part.
                                            var tutorialPart = TutorialPartId.MenuBottomUI;

                                            switch (tp)
                                            {
                                                case 0:
                                                    tutorialPart = TutorialPartId.MenuBottomUI;
                                                    break;
                                                case 1:
                                                    tutorialPart = TutorialPartId.MenuTopUI;
                                                    break;
                                                case 2:
                                                    tutorialPart = TutorialPartId.MinimapUI;
                                                    break;
                                                case 3:
                                                    tutorialPart = TutorialPartId.TaskUI;
                                                    break;
                                                case 4:
                                                    tutorialPart = TutorialPartId.AnimalsWindowUI;
                                                    break;
                                                case 5:
                                                    tutorialPart = TutorialPartId.WarehouseWindowUI;
                                                    break;
                                                case 6:
                                                    tutorialPart = TutorialPartId.ProductionWindowUI;
                                                    break;
                                                case 7:
                                                    tutorialPart = TutorialPartId.StaffHouseWindowUI;
                                                    break;
                                                case 8:
                                                    tutorialPart = TutorialPartId.StaffWindowUI;
                                                    break;
                                                case 9:
                                                    tutorialPart = TutorialPartId.GarageWindowUI;
                                                    break;
                                                case 10:
                                                    tutorialPart = TutorialPartId.MachineWindowUI;
                                                    break;
                                                case 11:
                                                    tutorialPart = TutorialPartId.IrrigationWindowUI;
                                                    break;
                                                case 12:
                                                    tutorialPart = TutorialPartId.WindturbineWindowUI;
                                                    break;
                                                case 13:
                                                    tutorialPart = TutorialPartId.FieldWindowUI;
                                                    break;
                                                case 14:
                                                    tutorialPart = TutorialPartId.ApiaryWindowUI;
                                                    break;
                                                case 15:
                                                    tutorialPart = TutorialPartId.OwnersBuildingWindowUI;
                                                    break;
                                                case 16:
                                                    tutorialPart = TutorialPartId.MachineMarketWindowUI;
                                                    break;
                                                case 17:
                                                    tutorialPart = TutorialPartId.MarketWindowUI;
                                                    break;
                                            }

                                            GameManager.ShowTutorial(tutorialPart);
                                        }
                                    }
                                    break;
                                case "campaignnext":
                                    if(m.Groups.Count > 3)
                                    {
                                        int stepToLoad = -1;
                                        if (m.Groups.Count > 3)
                                        {
                                            stepToLoad = ParseInt(m.Groups[3].Value, stepToLoad);
                                        }

                                        // A positive number jumps with CheatStep, so "campaignnext
                                        // 3" calls CheatStep(3). Zero, a negative number or no
                                        // number falls through to CheatNextStep.
                                        if(stepToLoad > 0)
                                        {
                                            Scenerio.Instance.CheatStep(stepToLoad);
                                        }
                                        else
                                        {
                                            Scenerio.Instance.CheatNextStep();
                                        }
                                    }
                                    break;
                                case "task":
                                    if(m.Groups.Count >= 3)
                                    {
                                        if(m.Groups[3].Value == "bird")
                                        {
                                            FieldModal fieldModal = FindObjectOfType<FieldModal>();
                                            if(fieldModal == null)
                                            {
                                                // These task messages go to Unity's log, not to this
                                                // console's display.
                                                UnityEngine.Debug.Log("You have to open field modal...");
                                            }
                                            else
                                            {
                                                var task = new Tasks.BirdsOnFieldTask(fieldModal.Field, false);
                                                // The field modal is closed once the birds task has
                                                // been created for its field.
                                                fieldModal.Close();
                                            }
                                        }
                                        else if(m.Groups[3].Value == "animal")
                                        {
                                            AnimalsBuildingModal animalModal = FindObjectOfType<AnimalsBuildingModal>();
                                            if(animalModal == null)
                                            {
                                                UnityEngine.Debug.Log("You have to open animal building modal...");
                                            }
                                            else
                                            {
                                                var task = new Tasks.AnimalRunAwayTask(animalModal.AnimalsBuilding, false);
                                            }
                                        }
                                        else if(m.Groups[3].Value == "train")
                                        {
                                            StaffModal staffModal = FindObjectOfType<StaffModal>();
                                            if(staffModal == null)
                                            {
                                                // Without an open staff modal, the first staff
                                                // member who is neither seasonal nor external is
                                                // used.
                                                var staffs = LogisticManager.Instance.Staff.Where(item => item.IsSeason == false && item.ExternalStaff == false).ToList();
                                                if(staffs != null)
                                                {
                                                    var task = new Tasks.TrainStaffTask(staffs.FirstOrDefault(), false);
                                                }
                                                
                                            }
                                            else
                                            {
                                                var task = new Tasks.TrainStaffTask(staffModal.GetStaff(), false);
                                            }
                                        }
                                        else if(m.Groups[3].Value == "deliver")
                                        {
                                            StaffModal staffModal = FindObjectOfType<StaffModal>();
                                            if (staffModal == null)
                                            {
                                                UnityEngine.Debug.Log("You have to open animal building modal...");
                                            }
                                            else
                                            {
                                                var task = new Tasks.DeliverStaffTask(staffModal.GetStaff(), false);
                                            }
                                        }
                                    }
                                    break;
                                case "trader":
                                    // Only the first OwnersBuilding receives the trader; with
                                    // none, the command does nothing.
                                    var firstBulding = LogisticManager.Instance.GetAllBuildings<OwnersBuilding>().FirstOrDefault();
                                    if(firstBulding != null)
                                    {
                                        var trader = new TraderCall(firstBulding);
                                        LogisticManager.Instance.Register(trader);
                                    }
                                    break;
                                case "contract":

                                    if (m.Groups.Count >= 3)
                                    {
                                        if(m.Groups.Count >= 3)
                                        {
                                            var contractStep = -1;
                                            // int.TryParse writes 0 to its out argument on
                                            // failure, overwriting the -1. "contract" with an
                                            // empty or non-numeric argument therefore calls
                                            // ContractCheat(0, true), while "contract 4" passes 4.
                                            int.TryParse(m.Groups[3].Value, out contractStep);
                                            if(contractStep >= 0)
                                            {
                                                Contracts.ContractsManager.Instance.ContractCheat(contractStep, true);
                                            }
                                        }
                                    }
                                    break;
                                case "setframe":
                                    var targetFrame = 60;
                                    if (m.Groups.Count > 3)
                                    {
                                        targetFrame = ParseInt(m.Groups[3].Value, targetFrame);
                                    }
                                    // Unity ignores targetFrameRate while vSyncCount is not zero,
                                    // so vSync is switched off first. "setframe" alone targets 60.
                                    QualitySettings.vSyncCount = 0;
                                    Application.targetFrameRate = targetFrame;
                                    break;
                                case "prerenovate":
                                    ActionsMenu.Instance.EnableRenovateButton(true);

                                    List<Building> buildings = LogisticManager.Instance.Buildings;
                                    foreach (Building building in buildings)
                                    {
                                        // Buildings at RenovationStage 0 or below are reloaded at
                                        // stage 1; the others keep their stage.
                                        if (building.RenovationStage <= 0)
                                        {
                                            building.ReloadBuilding(1);
                                        }
                                    }

                                    RenovationCheat = true;
                                    break;
                                case "win":
                                    ScenerioWinModal.ShowWin(Scenerio.Instance);
                                    break;
                                case "clearhistory":
                                    // Clears the collection GetHistory returns, logging its count
                                    // to Unity's log before and after so the effect is visible
                                    // there.
                                    UnityEngine.Debug.Log(Wallet.Instance.GetHistory().Count());
                                    Wallet.Instance.GetHistory().Clear();
                                    UnityEngine.Debug.Log(Wallet.Instance.GetHistory().Count());
                                    break;
                                case "history":
                                    if (m.Groups.Count >= 3)
                                    {
                                        if (m.Groups.Count >= 3)
                                        {
                                            var historyAmount = -1;
                                            // As in contract, a failed parse yields 0, so the loop
                                            // runs zero times. "history 3" makes three Sell calls
                                            // with 0, 1 and 2 as the second argument.
                                            int.TryParse(m.Groups[3].Value, out historyAmount);
                                            if (historyAmount >= 0)
                                            {
                                                for(var i = 0; i < historyAmount; i++)
                                                {
                                                    GameManager.Wallet.Sell("TreeGrants", i, 1f);
                                                }
                                            }
                                        }
                                    }
                                    break;
                            }
                        }
                    }

                    // Reached after every command that does not return early. The field is emptied
                    // and reselected, and the simulated pointer click reactivates it so the next
                    // command can be typed without clicking.
                    this.InputField.text = string.Empty;
                    EventSystem.current.SetSelectedGameObject(this.InputField.gameObject, null);
                    this.InputField.OnPointerClick(new PointerEventData(EventSystem.current));
                }
            });
        }

        /// <summary>
        /// Sets the seed on the field, prepares it and calls Sow on every plant in every plant
        /// group. FinishSowing comes only after the one-second wait, so it always follows every
        /// plant's Sow.
        /// </summary>
        private IEnumerator SowCoroutine(Field field, SeedResource seedResource)
        {
            field.Resource = seedResource;

            field.PrepareFieldForSowing();

            var plantGroups = field.GetPlantGroups();

            foreach (var group in plantGroups)
            {
                foreach (var plant in group.Plants)
                {
                    plant.Sow();
                }
            }


            // A realtime wait is unaffected by Time.timeScale, so sowing still completes after
            // "timescale 0".
            yield return new WaitForSecondsRealtime(1f);

            field.FinishSowing();
        }

        /// <summary>
        /// Runs every frame: first the open/close toggle, then history browsing with the arrow
        /// keys.
        /// </summary>
        void Update()
        {
            // Backquote alone, or Slash while Left Alt is held, toggles the console whether or not
            // the field has focus.
            if (Input.GetKeyDown(KeyCode.BackQuote) || (Input.GetKeyDown(KeyCode.Slash) && Input.GetKey(KeyCode.LeftAlt)))
            {
                IsVisible = !IsVisible;
                // Both offsets move by the panel's height. With height 300, the shown state is
                // offsetMax.y 0 and offsetMin.y -300, and the hidden state is 300 and 0. offsetMax
                // minus offsetMin is 300 in both, so the height read here stays the same on every
                // toggle.
                var down = this.rectTransform.sizeDelta.y;
                this.rectTransform.offsetMax = new Vector2(0, IsVisible ? 0 : down);
                this.rectTransform.offsetMin = new Vector2(0, IsVisible ? -down : 0);
                // Disabling the CameraController stops its Update, so keys typed into the console
                // do not also drive the camera.
                this._camera.enabled = !IsVisible;

                if (IsVisible)
                {
                    // Opening clears and focuses the field with the same steps used after a
                    // command.
                    this.InputField.text = string.Empty;
                    EventSystem.current.SetSelectedGameObject(this.InputField.gameObject, null);
                    this.InputField.OnPointerClick(new PointerEventData(EventSystem.current));
                }
            }

            // Working on a copy lets the index change only when the new value points at an
            // existing entry.
            var autoComplete = this._currentAutoComplete;

            if (InputField.isFocused && Input.GetKeyDown(KeyCode.UpArrow))
            {
                // Up moves toward older entries but not below index 0.
                autoComplete = Mathf.Max(this._currentAutoComplete - 1, 0);
            }

            if (InputField.isFocused && Input.GetKeyDown(KeyCode.DownArrow))
            {
                // Down moves toward newer entries, capped at the last index.
                autoComplete = Mathf.Min(this._currentAutoComplete + 1, this.history.Count - 1);
            }

            // Take history [a, b, c] with index 3 after a submit: Up shows c (2), Up again b (1),
            // Down c (2), and a further Down stays at 2 with the field unchanged. With an empty
            // history, Up gives 0 and Down gives -1; both fail this test, so nothing happens.
            if (autoComplete != this._currentAutoComplete && autoComplete > -1 && autoComplete < this.history.Count)
            {
                this._currentAutoComplete = autoComplete;
                this.InputField.text = this.history[this._currentAutoComplete];
            }
        }


        private Building GetBuildingByModal()
        {
            // Used by addresource. Returns null when no modal is focused or the focused one is not
            // a BuildingModal, otherwise that modal's Building.
            var modal = GameManager.UIModelView.CurrentFocusedModal;
            if(modal == null || modal as BuildingModal == null)
            {
                return null;
            }

            return (modal as BuildingModal).Building;
        }

        private Resource GetResourceByName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            // Both the display name and the argument are lowered, making the comparison
            // case-insensitive; if two resources share a lowered name, the first in AllResources
            // wins.
            return GameManager.AllResources.FirstOrDefault(r => r.DisplayName.ToLower() == name.ToLower());
        }

        public void Log(string message)
        {
            // Messages accumulate. Each begins on a new line, so the very first one also starts
            // with a line break.
            this.DisplayText.text += "\n" + message;
        }

        /// <summary>
        /// Closes the panel with the same offset change as the Update toggle, then clears the field
        /// and re-enables the camera, but does not refocus anything.
        /// </summary>
        private void Hide()
        {
            this.InputField.text = string.Empty;
            IsVisible = false;
            var down = this.rectTransform.sizeDelta.y;
            this.rectTransform.offsetMax = new Vector2(0, IsVisible ? 0 : down);
            this.rectTransform.offsetMin = new Vector2(0, IsVisible ? -down : 0);
            this._camera.enabled = !IsVisible;
        }

        /// <summary>
        /// Empty text gives def. An integer is true when positive, so "1" or "5" is true and "0" or
        /// "-2" false. Otherwise bool.TryParse decides, accepting "true" or "False" in any case;
        /// because it writes false to its out value on failure, other text is false whatever def
        /// is.
        /// </summary>
        private bool ParseBool(string value, bool def = true)
        {
            if (string.IsNullOrEmpty(value))
            {
                return def;
            }
            var res = 0;
            if (int.TryParse(value, out res))
            {
                return res > 0;
            }
            var boolV = def;
            bool.TryParse(value, out boolV);
            return boolV;
        }

        /// <summary>
        /// Returns def for empty or unparsable text, otherwise the parsed value. float.TryParse
        /// uses the current culture's number format, so "2.5" gives 2.5 only where the decimal mark
        /// is a dot.
        /// </summary>
        private float ParseFloat(string value, float def = 1000f)
        {
            if (string.IsNullOrEmpty(value))
            {
                return def;
            }
            var res = (float)0;
            if (float.TryParse(value, out res))
            {
                return res;
            }
            return def;
        }

        /// <summary>
        /// Integer counterpart of ParseFloat: "3" gives 3, while "3.5" or empty text gives def.
        /// </summary>
        private int ParseInt(string value, int def = 0)
        {
            if (string.IsNullOrEmpty(value))
            {
                return def;
            }
            var res = 0;
            if (int.TryParse(value, out res))
            {
                return res;
            }
            return def;
        }
    }
}
