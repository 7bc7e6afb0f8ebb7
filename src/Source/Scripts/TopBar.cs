/*
 * Drives the top HUD bar, which shows cash, date, temperature, forecast, free staff, the current
 * training, watched resources and the game-speed toggles. Start subscribes to wallet, forecast and
 * day-change events and launches three endless polling coroutines on real time, and OnDestroy
 * removes those subscriptions. Cash changes after scene load are animated by MoneyAnimation,
 * guarded by the moneyAnimation flag that MoneyEffect clears. Watched resources live in
 * WatchedResources and are mirrored into the wallet as resource names.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;

public class TopBar : MonoBehaviour 
{
    public Text Money;
    public Text Date;
    public Text Temperature;
    public Text WatchedStaffText;
    public Image Weathericon;
    public Image SeasonsWheel;
    public Toggle Time1;
    public Toggle Time2;
    public Toggle Time3;
    public Toggle Resume;
    public Animator Animator;
    public GameObject WatchedResourceAdd;
    public GameObject MoneyChangeEffect;
    public List<WatchedResource> WatchedResources;
    public string[] WatchedResourceArray;
    public Text ForecastcastTemperature;
    public Image Forecasticon;
    public GameObject TrainingsManagment;
    public Image TrainingProgress;
    public Text TrainingText;
    /// <summary>
    /// Holds the year from which the low-temperature field warning may fire again; CheckTemperature
    /// moves it one year ahead after each warning.
    /// </summary>
    private int lastDateYear;
    /// <summary>
    /// Holds the cash value last shown in Money; MoneyAnimation counts from it toward the wallet's
    /// cash.
    /// </summary>
    private float cash;

    public DynamicWatchedResource DynamicWatchedResource;
    
    public static TopBar Instance { get; set; }

    /// <summary>
    /// Set while a money animation runs; within this class only MoneyEffect clears it.
    /// </summary>
    bool moneyAnimation = false;

    private void Awake()
    {
        Instance = this;

        WatchedResources = new List<WatchedResource>();
    }


    void Start()
    {
        GameManager.Wallet.CashChanged += CashChanged;

        // Called once so Money reflects the current cash right away.
        CashChanged(0);

        // Each speed toggle acts only when switched on; switching it off does nothing here.
        Time1.onValueChanged.AddListener(delegate (bool val)
        {
            if (val)
            {
                TimeManager.Instance.Time1();
            }
        });

        Time2.onValueChanged.AddListener(delegate (bool val)
        {
            if (val)
            {
                TimeManager.Instance.Time2();
            }
        });

        Time3.onValueChanged.AddListener(delegate (bool val)
        {
            if (val)
            {
                TimeManager.Instance.Time3();
            }

        });

        // The Resume toggle pauses time while on and resumes it when turned off.
        Resume.onValueChanged.AddListener(delegate (bool val)
        {
            if (val)
            {
                TimeManager.Instance.Pause();
            }
            else
            {
                TimeManager.Instance.Resume();
            }

        });

        SeasonsManager.Instance.NewForecast += NewForecast;


        lastDateYear = TimeManager.Instance.Date.Year;

        TimeManager.Instance.OnDayChanged += ChangeDay;


        cash = GameManager.Wallet.Cash;

        MoneyChangeEffect.SetActive(false);

        StartCoroutine(Coroutine());

        StartCoroutine(WatchedResourceCoroutine());

        StartCoroutine(TrainingsManagmentCourtine());
    }



    public void ChangeDay()
    {
        if (TimeManager.Instance == null)
        {
            return;
        }

        // The Celsius setting also picks the date layout: day.month.year when on, month/day/year
        // otherwise.
        if (GameManager.IsCelsius)
        {
            Date.text = TimeManager.Instance.Date.ToString("dd.MM.yyyy");

        }
        else
        {
            Date.text = TimeManager.Instance.Date.ToString("M/d/yyyy");

        }
        CheckTemperature();
    }


    private IEnumerator Coroutine()
    {
        var wait = new WaitForSecondsRealtime(1f);

        yield return wait;

        ChangeDay();

        while (true)
        {
            // On each pass, waits until both the wheel and TimeManager exist before reading them.
            yield return new WaitUntil(() => SeasonsWheel != null && TimeManager.Instance != null);

            // The wheel angle is -(SeasonsWheel × 360) - 45 degrees; SeasonsWheel 0.25 gives -135.
            SeasonsWheel.transform.rotation = Quaternion.Euler(0, 0, -TimeManager.Instance.SeasonsWheel * 360 - 45);

            if (GameManager.IsCelsius)
            {
                Temperature.text = string.Format("{0:0} °C", SeasonsManager.Instance.CurrentTemperature);
            }
            else
            {
                // Celsius to Fahrenheit: 20 °C shows as 32 + 20 × 9 / 5 = 68 °F.
                Temperature.text = string.Format("{0:0} °F", 32 + SeasonsManager.Instance.CurrentTemperature * 9 / 5);
            }


            if (SeasonsManager.Instance.WeatherIcon != null)
            {
                Weathericon.sprite = SeasonsManager.Instance.WeatherIcon;
            }
           

            yield return wait;
        }
    }

    IEnumerator WatchedResourceCoroutine()
    {
        var wait = new WaitForSecondsRealtime(1f);

        while (true)
        {
            // The add button is shown only while fewer than 8 resources are watched.
            WatchedResourceAdd.gameObject.SetActive(WatchedResources.Count < 8);

            WatchedStaff();

            yield return wait;
        }
    }

    IEnumerator TrainingsManagmentCourtine()
    {
        var wait = new WaitForSecondsRealtime(5f);

        while (true)
        {
            // Every 5 s, takes the first training marked current and not yet trained; with none,
            // the training panel is hidden below.
            var current = TrainingsManager.Instance.Trainings.Where(item => item.IsCurrent && !item.Trained).FirstOrDefault();

            bool enable = !(current == null);

            var trainingItem = TrainingsManagment.transform.GetChild(0).GetComponent<TrainingItem>();

            if (enable)
            {
                TrainingProgress.fillAmount = current.Progress;

                // Days left are rounded up: TimeInDays 10 and Time 7.3 give 3.
                var remains = Mathf.CeilToInt(current.TimeInDays - current.Time);

                // The training is bound to the item only while the panel is inactive, that is just
                // before it is shown; it isn't rebound while the panel stays visible.
                if (!TrainingsManagment.activeSelf)
                {
                    trainingItem.training = current; 
                }

                // The text is left alone while the item is hovered.
                if (!trainingItem.IsHover)
                {
                    TrainingText.text = string.Format(I2.Loc.LocalizationManager.GetTermTranslation("GrowthLeft"), remains);
                }
            }

            TrainingsManagment.gameObject.SetActive(!(current == null));

            yield return wait;
        }
    }

    void WatchedStaff()
    {
        var Staffcount = LogisticManager.Instance.Staff.Count();

        var FreeStaffcount = LogisticManager.Instance.Staff.Count(item => item.CanBePicked);

        if (WatchedStaffText != null)
        {
            // Shown as pickable staff over total staff, e.g. "3/7".
            WatchedStaffText.text = FreeStaffcount + "/" + Staffcount;
        }
    }

    void CashChanged(float value)
    {
        // Before the scene finishes initializing, the text and cash are synced directly with no
        // animation.
        if(!SavesManager.InitializedScene)
        {
            Money.text = GameManager.Wallet.Cash.ToString("#,0", GameManager.NumberFormatter);
            cash = GameManager.Wallet.Cash;
            return;
        }
        StartCoroutine(MoneyAnimation());
    }
    private void OnEnable()
    {
        // Resyncs the text and resets the effect; MoneyEffect also clears moneyAnimation so
        // waiting MoneyAnimation calls can proceed.
        CashTextUpdate();
        MoneyEffect();
    }

    void CashTextUpdate()
    {
        if ( GameManager.Wallet == null)
        {
            return;
        }
        Money.text = GameManager.Wallet.Cash.ToString("#,0", GameManager.NumberFormatter);
        cash = GameManager.Wallet.Cash;

        // A negative balance is shown in red, otherwise in light grey.
        if (GameManager.Wallet.Cash < 0) 
        {
            Money.color = new Color32(205,0, 0, 255);
        }
        else 
        {
            Money.color = new Color32(227,227, 227, 255);
        }
    }

    private IEnumerator MoneyAnimation()
    {
        // While another animation runs, this call waits for it to end and then only sets the final
        // text, with no count-up of its own.
        if (moneyAnimation)
        {
            yield return new WaitUntil(() => !moneyAnimation);
            CashTextUpdate();
            yield break;
        }
        moneyAnimation = true;

        // The step per frame is a fiftieth of the change, truncated to an int: going from 1,000 to
        // 3,500 gives 50 per frame over 50 frames.
        int moneyIncreas = (int)(GameManager.Wallet.Cash - cash) / 50;

        float money = cash;

        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();

        // Counts up only if step × 50 exceeds 50: a change of 120 gives step 2 (100) and animates,
        // while a change of 99 gives step 1 (50) and jumps straight to the final value.
        if (Mathf.Abs(moneyIncreas * 50) > 50)
        {
            if (moneyIncreas < 0)
            {
                Money.color = new Color32(205, 0, 0, 255);
            }
            else
            {
                Money.color = new Color(0, 205, 0, 255);
            }
            
            // Stops once the shown value reaches or passes the cash read here, in the step's
            // direction; CashTextUpdate then writes the exact value.
            var wantedCash = GameManager.Wallet.Cash;
            while (true)
            {
                money = money + moneyIncreas;

                Money.text = money.ToString("#,0", GameManager.NumberFormatter);

                yield return new WaitForEndOfFrame();

                if (moneyIncreas > 0 ? money >= wantedCash : money <= wantedCash)
                {
                    break;
                }
            }
        }
        CashTextUpdate();

        var moneyChangeEffectText = MoneyChangeEffect.GetComponent<Text>();
        moneyChangeEffectText.text = Money.text;

        // The effect copies the final text, is activated with its animator off, and waits a frame
        // so its width is laid out; it is then moved left by half that width and its animator is
        // enabled.
        MoneyChangeEffect.GetComponent<Animator>().enabled = false;
        MoneyChangeEffect.SetActive(true);

        yield return new WaitForEndOfFrame();

        var width = MoneyChangeEffect.GetComponent<RectTransform>().rect.width / 2;
        MoneyChangeEffect.GetComponent<RectTransform>().localPosition = new Vector2(-width, 0f);

        yield return new WaitForEndOfFrame();

        MoneyChangeEffect.GetComponent<Animator>().enabled = true;
    }

    void OnDestroy()
    {
        // Each unsubscribe is guarded because a manager may already be null when this bar is
        // destroyed.
        if (GameManager.Wallet != null)
        {
            GameManager.Wallet.CashChanged -= CashChanged;
        }

        if (SeasonsManager.Instance != null)
        {
            SeasonsManager.Instance.NewForecast -= NewForecast;
        }

        if(TimeManager.Instance != null)
        {
            TimeManager.Instance.OnDayChanged -= ChangeDay;
        }
    }

    

    public void ChooseResource2()
    {
        // Adds the chosen resource as a new watched entry unless it is already watched, then
        // stores the names in the wallet and keeps DynamicWatchedResource as the last sibling.
        ResourceChooserModal.Choose(r =>
        {
            foreach (var watchedResource in WatchedResources)
            {
                if (watchedResource.Resource == r.Resource)
                {
                    return;
                }
            }

            var NewWatchedResource = WatchedResource.Create(r.Resource);

            WatchedResources.Add(NewWatchedResource);

            WatchedResourcesListToWallet();

            if(DynamicWatchedResource != null)
            {
                DynamicWatchedResource.transform.SetAsLastSibling();
            }
            
        }, null, false, WatchedResources.Select(item => item.Resource.DisplayName).ToArray());
    }

    public void MoneyEffect()
    {
        MoneyChangeEffect.SetActive(false);
        moneyAnimation = false;
    }

    


    public void ChooseResource(WatchedResource resource)
    {
        // Swaps the resource of an existing entry; the choice is dropped if another entry already
        // watches it, while choosing the entry's own resource is allowed.
        ResourceChooserModal.Choose(r =>
        {
            foreach (var watchedResource in WatchedResources)
            {
                if (watchedResource != resource && watchedResource.Resource == r.Resource)
                {
                    return;
                }
            }

            resource.SetData(r.Resource);

            WatchedResourcesListToWallet();

            
        }, null, false, WatchedResources.Select(item => item.Resource.DisplayName).ToArray());
    }

    public void SetChooseResource(List<string> WatchedResourcesArray)
    {
        // A null or empty list leaves the current entries untouched.
        if (WatchedResourcesArray != null && WatchedResourcesArray.Count > 0)
        {
            // The add button is deactivated first so the active-child check below skips it, and
            // the parent's first child is always skipped; Destroy takes effect at the end of the
            // frame.
            WatchedResourceAdd.SetActive(false);
            var n = -1;
            foreach (Transform child in WatchedResourceAdd.transform.parent.transform)
            {
                n++;
                if (n == 0)
                    continue;

                if (child.gameObject.activeSelf)
                {
                    Destroy(child.gameObject);
                }
            }
            WatchedResources.Clear();

            WatchedResourceAdd.SetActive(true);
            var allResources = GameManager.AllResources;
            foreach (string watchedResourceName in WatchedResourcesArray)
            {
                // Names are matched on resource.name; unknown names are skipped, and a name shared
                // by several resources adds each of them.
                foreach (Resource resource in allResources)
                {
                    if (resource.name == watchedResourceName)
                    {
                        var NewWatchedResource = WatchedResource.Create(resource);
                        WatchedResources.Add(NewWatchedResource);
                    }
                }   
            }
        }
    }

    public void WatchedResourcesListToWallet()
    {
        // Only names are stored, the same form SetChooseResource takes.
        GameManager.Wallet.WatchedResourcesList = WatchedResources.Select(res => res.Resource.name).ToList();
    }

    public void ShowInfo()
    {
        Animator.SetTrigger("ShowInfoPanel");
    }

    public void NewForecast()
    {
        if (GameManager.IsCelsius)
        {
            ForecastcastTemperature.text = String.Format("{0:0} ℃", SeasonsManager.Instance.NextTemperature);
        }
        else
        {
            ForecastcastTemperature.text = String.Format("{0:0} °F", 32 + SeasonsManager.Instance.NextTemperature * 9 / 5);
        }

        if (SeasonsManager.Instance.WeatherNextIcon != null)
        {
            Forecasticon.sprite = SeasonsManager.Instance.WeatherNextIcon;
        }

        if (Animator != null)
        {
            ShowInfo();
        }
    }

    public void CheckTemperature()
    {
        if (SeasonsManager.Instance == null)
        {
            return;
        }
        // Warns when the temperature is 5 or lower while any field is in a state from Prepare up
        // to but not including Harvested, relying on the enum's order.
        if (SeasonsManager.Instance.CurrentTemperature <= 5)
        {
            if (lastDateYear <= TimeManager.Instance.Date.Year)
            {
                if (LogisticManager.Instance.Fields.Any(item => (int)item.State >= (int)FieldStates.Prepare && (int)item.State < (int)FieldStates.Harvested))
                {
                    MessagesManager.Instance.AddMessage(true, I2.Loc.LocalizationManager.GetTermTranslation("MESSAGE.Field.TooLowTemperature"), true, null, false);
                    // Pushing the year ahead blocks further warnings until the next year begins.
                    lastDateYear = TimeManager.Instance.Date.Year + 1;
                }
            }
        }
    }
    public void MoveContent(int numberOfItems)
    {
        // The left offset is 20 with no items, else 30 + 50 per item: 3 items give 180.
        var pos = numberOfItems == 0 ? 20 : (30 + (numberOfItems * 50));

        // Adjusts the rect of Money's grandparent, taking offsetMin's y from offsetMax.y.
        var rect = Money.transform.parent.transform.parent.GetComponent<RectTransform>();
        rect.offsetMin = new Vector2((float)pos, rect.offsetMax.y);
    }
}
