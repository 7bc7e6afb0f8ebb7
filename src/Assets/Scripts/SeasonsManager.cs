/*
 * Runs the game's weather, temperature, snow and season shading on top of a Tenkoku sky module,
 * and keeps the registry of tree, detail and bush instances drawn through ForestRenderer. Init
 * finds the module and starts the coroutines. One path reads weather back from the module. The
 * other is the random loop WeatherUpdate → RandomizeWeather → WeatherTransition, which eases the
 * module from _weatherSource to _weatherTarget, with WeatherInfoUpdate ticking temperature,
 * drought, humidity and season blends alongside it. Every frame, Update copies the game date into
 * the module, builds up or melts Snow, and turns queued vegetation into renderer instances. Init
 * must run before AddTree or Update touch the vegetation lists, because it creates them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Tenkoku.Core;
using UnityEngine;
using UnityEngine.UI;
using Field = Assets.Scripts.Field;
using Random = UnityEngine.Random;
using System;
using Assets.Scripts.Foliage;
using UnityEngine.SceneManagement;

public class SeasonsManager : MonoBehaviour
{
    /// <summary>
    /// Single scene-wide instance, set in Awake and cleared in OnDestroy so other managers can
    /// null-check it after teardown.
    /// </summary>
    public static SeasonsManager Instance = null;
    void Awake()
    {
        Instance = this;
    }

    void OnDestroy()
    {
        Instance = null;
    }
    /// <summary>
    /// Fallback range that GetTemperature returns for a month outside 1–12; MaxTemperature also
    /// sets the snow melt rate in Update.
    /// </summary>
    private static float MinTemperature = -20f;
    private static float MaxTemperature = 39f;

    /// <summary>
    /// Divisor for every snow change in Update; raising it slows both snowfall and melting.
    /// </summary>
    private static float SnowMultiplier = 100f;
    /// <summary>
    /// When true, Start skips Init and the caller must invoke Init itself once TimeManager and the
    /// terrain exist.
    /// </summary>
    public static bool InitOnDemand = false;
    /// <summary>
    /// Selects the clock source: true follows TimeManager's date hour and minute, false pins the
    /// sky to TimeOfDay.
    /// </summary>
    public bool EnableDayTime = false;
    /// <summary>
    /// Set by WeatherInfoUpdate or UpdateWeatherFromTenkoku; it can go negative under drought and
    /// is forced to 0 in winter.
    /// </summary>
    public float CurrentHumidityFactor
    {
        get;
        private set;
    }
    public float CurrentTemperature
    {
        get;
        private set;
    }
    public float NextTemperature
    {
        get;
        private set;
    }

    public float CurrentInsolation
    {
        get;
        private set;
    }

    public Season CurrentSeason;

    /// <summary>
    /// Running drought score, clamped to -15..30 in WeatherInfoUpdate; above 14 RandomizeWeather
    /// may choose Drought.
    /// </summary>
    private int droughtDays = 0;
    public EnviroTree[] TreesResources;
    /// <summary>
    /// Every placed vegetation instance mapped to its rendered object; AddNewTreeBuilding stores a
    /// null value, so readers must null-check.
    /// </summary>
    private Dictionary<EnviroTreeInfo, EnviroTree> _treeInstances;

    public float Snow
    {
        get; set;
    }

    public Dictionary<EnviroTreeInfo, EnviroTree> TreeInstances
    {
        get
        {
            return _treeInstances;
        }
    }

    private float _lastTemp;

    /// <summary>
    /// Queue of type 1 instances waiting for Update to create them; it stays null until Init runs.
    /// </summary>
    public List<EnviroTreeInfo> NewTreeInstances
    {
        get;
        private set;
    }

    /// <summary>
    /// Queues for type 2 (details) and type 3 (bushes), drained by Update the same way as
    /// NewTreeInstances.
    /// </summary>
    private List<EnviroTreeInfo> _details = new List<EnviroTreeInfo>();
    private List<EnviroTreeInfo> _bushes = new List<EnviroTreeInfo>();

    private EnviroTree[] detailsPrefabs;
    private EnviroTree[] bushesPrefabs;
    public TenkokuModule Tenkoku { get; set; }
    /// <summary>
    /// Clock used when EnableDayTime is false: noon unless changed in the inspector.
    /// </summary>
    public TimeSpan TimeOfDay = new TimeSpan(12, 0, 0);

    /// <summary>
    /// Weather type to sprite, filled in Start; types with no sprite under WeatherIcons are simply
    /// absent.
    /// </summary>
    private Dictionary<WeatherType, Sprite> WeatherIcons;
    public Sprite WeatherIcon;
    public Sprite WeatherNextIcon;
    public bool DisabledTenkoku;
    /// <summary>
    /// Per-renderer material instances from the terrain horizon, written each frame by
    /// RefreshVisuals.
    /// </summary>
    private Material[] _horizonMaterials;
    private Color32[] RockColors;
    void Start()
    {
        WeatherIcons = new Dictionary<WeatherType, Sprite>();
        RockColors = new Color32[5]
        {
            new Color32(255, 255, 255, 255),
            new Color32(242, 242, 242, 255),
            new Color32(230, 230, 230, 255),
            new Color32(255, 252, 227, 255),
            new Color32(212, 204, 204, 255)
        };
        // Init runs before the icon loop, so icons are still empty while Init runs; they are
        // filled before any weather transition, which waits at least two real seconds.
        if (!InitOnDemand)
        {
            Init();
        }
        foreach (WeatherType enumValue in Enum.GetValues(typeof(WeatherType)))
        {

            var icon = Resources.Load<Sprite>("WeatherIcons/" + enumValue.ToString());
            if (icon != null)
            {
                WeatherIcons.Add(enumValue, icon);
            }
        }
    }

    /// <summary>
    /// Resets the manager. It caches the horizon materials, reloads the vegetation prefab arrays,
    /// clears the instance registry and snow, syncs the sky to TimeManager's date, and starts the
    /// weather coroutines. Calling it again is allowed: StopAllCoroutines first ends every loop
    /// already running, so loops are not duplicated.
    /// </summary>
    public void Init()
    {

        if (TerrainGrid.Instance != null && TerrainGrid.Instance.Horizon != null)
        {
            // Reading .material gives each renderer its own material instance, so the snow and fog
            // values set later affect only the horizon.
            _horizonMaterials = TerrainGrid.Instance.Horizon.GetComponentsInChildren<MeshRenderer>().Select(item => item.material).ToArray();
        }

        StopAllCoroutines();
        CurrentSeason = TimeManager.Instance.CurrentSeason;

        // prototypeIndex values in EnviroTreeInfo index into these three arrays, so their load
        // order must stay stable between saving and loading.
        TreesResources = Resources.LoadAll<EnviroTree>("Terrain/Trees");
        detailsPrefabs = Resources.LoadAll<EnviroTree>("Terrain/Details");
        bushesPrefabs = Resources.LoadAll<EnviroTree>("Terrain/bushes");

        _treeInstances = new Dictionary<EnviroTreeInfo, EnviroTree>();
        NewTreeInstances = new List<EnviroTreeInfo>();
        // Starting temperature in °C before the first WeatherInfoUpdate tick replaces it.
        CurrentTemperature = 7;

        if (_horizonMaterials != null)
        {
            foreach (var mat in _horizonMaterials)
            {
                mat.SetFloat("_SnowAmount", 0.0f);
            }
        }

        Shader.SetGlobalFloat("_Snow", 0.0f);
        Tenkoku = FindObjectOfType<TenkokuModule>();
        // With no TenkokuModule in the scene, no weather coroutine starts and Update skips all
        // snow and sky work.
        if (Tenkoku != null)
        {
            var date = TimeManager.Instance.Date;
            Tenkoku.currentDay = date.Day;
            Tenkoku.currentMonth = date.Month;
            Tenkoku.currentYear = date.Year;
            if (EnableDayTime)
            {
                Tenkoku.currentHour = date.Hour;
                Tenkoku.currentMinute = date.Minute;
            }
            else
            {
                Tenkoku.currentHour = TimeOfDay.Hours;
                Tenkoku.currentMinute = TimeOfDay.Minutes;
            }
            Tenkoku.setLatitude = 48;
            Tenkoku.setLongitude = 20;

            // With DisabledTenkoku set, the module's own weather drives temperature and humidity;
            // otherwise this class randomizes weather and pushes it into the module.
            if (DisabledTenkoku)
            {
                StartCoroutine(UpdateWeatherFromTenkoku());

            }
            else
            {
                _weatherUpdateRoutine = StartCoroutine(WeatherUpdate());
                StartCoroutine(WeatherInfoUpdate());

            }

            AudioManager.Instance.RegisterTenkoku(Tenkoku);
            StartCoroutine(ReflectionProbe());

        }
    }

    /// <summary>
    /// Re-captures the sky reflection five seconds after Init or after a weather transition, once
    /// the sky has settled.
    /// </summary>
    private IEnumerator ReflectionProbe()
    {
        yield return new WaitForSeconds(5);
        Tenkoku.UpdateReflectionProbe();
    }

    private IEnumerator PrelaodTrees()
    {
        yield return new WaitForEndOfFrame();
        foreach (var go in TreesResources)
        {
        }
    }
    /// <summary>
    /// Returns a uniformly random registered instance, or null when none exist; ElementAt walks the
    /// keys, so the cost grows with the count.
    /// </summary>
    public EnviroTreeInfo GetRandomTree()
    {
        if (TreesCount == 0)
        {
            return null;
        }
        return _treeInstances.Keys.ElementAt(UnityEngine.Random.Range(0, TreesCount));
    }

    public int TreesCount => _treeInstances.Count;

    private IEnumerator PreloadedTree(EnviroTree go)
    {
        yield return new WaitForEndOfFrame();
    }

    /// <summary>
    /// Runs every frame. It pushes date and time into the sky, moves Snow toward the current
    /// snowfall, applies wind, refreshes the shaders, creates queued vegetation once the terrain
    /// heightmap queue is empty, and fires the one-time snow-start reaction.
    /// </summary>
    public void Update()
    {
        var date = TimeManager.Instance.Date;
        if (Tenkoku != null)
        {
            Tenkoku.currentDay = date.Day;
            Tenkoku.currentMonth = date.Month;
            Tenkoku.currentYear = date.Year;
            if (EnableDayTime)
            {
                Tenkoku.currentHour = date.Hour;
                Tenkoku.currentMinute = date.Minute;
            }
            else
            {
                Tenkoku.currentHour = TimeOfDay.Hours;
                Tenkoku.currentMinute = TimeOfDay.Minutes;
            }

            // No snowfall in the sky: winter builds a light cover up to 0.1, and otherwise warmth
            // above 0 °C melts existing snow.
            if (Tenkoku.weather_SnowAmt == 0)
            {
                if (CurrentSeason == Season.Winter && Snow < 0.1f)
                {
                    // Grows by deltaTime/1000, so a cover of 0.1 takes about 100 seconds of
                    // unscaled accumulation.
                    Snow += Time.deltaTime / (SnowMultiplier * 10);
                }
                else if (CurrentTemperature > 0f)
                {
                    if (Snow > 0)
                    {
                        var m = MaxTemperature * SnowMultiplier;
                        if (m != 0)
                        {
                            // Melt rate is temperature/3900 per second; at 7 °C that is about
                            // 0.0018 per second, so a 0.2 cover clears in roughly 110 seconds.
                            Snow -= CurrentTemperature / m * Time.deltaTime;
                        }
                    }
                }
            }
            else
            {
                var m = SnowMultiplier * Time.deltaTime;
                if (m != 0)
                {
                    // While snow falls, Snow grows by snowAmt/100 per second; at full snowfall (1)
                    // that is 0.01 per second. RefreshVisuals then caps Snow at 0.75.
                    Snow += Tenkoku.weather_SnowAmt / SnowMultiplier * Time.deltaTime;
                }
            }

            if (!DisabledTenkoku && Time.timeScale > 0)
            {
                // weatherCache holds the eased wind from WeatherTransition; dividing by timeScale
                // keeps the visible wind from speeding up with game speed. At timeScale 0 the last
                // value is kept.
                Tenkoku.weather_WindAmt = weatherCache.weather_WindAmt / Time.timeScale;
            }

            RefreshVisuals();
        }

        // Vegetation is created only when the terrain exists, tree adding is allowed and no
        // heightmap cells are pending, so trees are not placed on terrain that is about to change.
        if (TerrainGrid.Instance != null && !TerrainGrid.Instance.BlockAddingTrees && TerrainGrid.Instance.CellsToUpdateHeightmap != null && !TerrainGrid.Instance.CellsToUpdateHeightmap.Any())
        {
            for (var index = 0; index < NewTreeInstances.Count; index++)
            {
                var prototype = NewTreeInstances[index];

                // Keys already registered are skipped, so re-queuing the same info object, for
                // example through LoadModel, never creates a second rendered copy.
                if (_treeInstances.ContainsKey(prototype))
                {
                    continue;
                }

                var go = ForestRenderer.Instance.Add(TreesResources[prototype.prototypeIndex], prototype);
                _treeInstances.Add(prototype, go);
            }

            foreach (var prototype in _details)
            {
                if (_treeInstances.ContainsKey(prototype))
                {
                    continue;
                }
                var go = ForestRenderer.Instance.Add(detailsPrefabs[prototype.prototypeIndex], prototype);

                _treeInstances.Add(prototype, go);
            }
            _details.Clear();
            foreach (var prototype in _bushes)
            {
                if (_treeInstances.ContainsKey(prototype))
                {
                    continue;
                }
                var go = ForestRenderer.Instance.Add(bushesPrefabs[prototype.prototypeIndex], prototype);

                _treeInstances.Add(prototype, go);
            }
            _bushes.Clear();
            NewTreeInstances.Clear();

            // The three queues were just cleared, so this reduces to whether any instance is
            // registered; TerrainGrid is told on each frame that passes the gate above.
            if (!NewTreeInstances.Any() && !_details.Any() && !_bushes.Any() && _treeInstances.Any())
            {
                TerrainGrid.Instance.TreesGenerated();
            }
        }

        // Fires once per season, when the cover passes 0.2. Buildings switch to the season look,
        // work on non-greenhouse fields is interrupted and foliage drawing is turned off.
        // RefreshVisualsDay clears startSnowing when the season changes.
        if (!startSnowing && Snow > 0.2f)
        {
            startSnowing = true;
            var buildings = LogisticManager.Instance.GetAllBuildings<Building>();
            foreach (var building in buildings)
            {
                building.SetSeason(CurrentSeason);
            }
            var fields = LogisticManager.Instance.Fields.Where(item => item.IsGlassHouse == false);
            foreach (var field in fields)
            {
                field.SnowInteruptWork();
            }
            DrawTreesAndFoliage = false;
        }
    }

    /// <summary>
    /// Clamps Snow to 0..0.75 and publishes it. While land is being bought, the shader sees 0 snow.
    /// The horizon gets at most 0.65 snow, and a fog tint blended from the two overlay colours by
    /// the sky's overcast amount.
    /// </summary>
    private void RefreshVisuals()
    {
        Snow = Mathf.Clamp(Snow, 0f, 0.75f);

        var s = GameManager.UIModelView.IsBuyingLand ? 0 : Snow;
        Shader.SetGlobalFloat("_Snow", s);
        if (_horizonMaterials != null)
        {
            for (var index = 0; index < _horizonMaterials.Length; index++)
            {
                var mat = _horizonMaterials[index];
                mat.SetFloat("_SnowAmount", Mathf.Clamp(s, 0f, 0.65f));
                mat.SetColor("_OverlayFogColorAfromAmbient", Color.Lerp(_OverlayFogColorAfromAmbient1, _OverlayFogColorAfromAmbient2, Tenkoku.weather_OvercastAmt));
            }

        }
    }

    /// <summary>
    /// Computes crossfade weights for the winter, fall and spring shaders from TimeManager's
    /// SeasonsWheel (0..1, wrapping). On a season change it resets the snow state and, unless
    /// onlyvisual is set, runs the winter or spring reactions on calls and fields.
    /// </summary>
    public void RefreshVisualsDay(bool onlyvisual = false)
    {
        float winter = 0;
        float fall = 0;
        float spring = 0;


        // Winter ramps 0→1 over 0.75–0.775, holds 1 until 0.975, then ramps back to 0 at 1.0. For
        // example, a wheel of 0.76 gives (0.01)*40 = 0.4.
        if (TimeManager.Instance.SeasonsWheel >= 0.75f)
        {
            if (TimeManager.Instance.SeasonsWheel >= 0.75f && TimeManager.Instance.SeasonsWheel <= 0.775f)
            {
                winter = (TimeManager.Instance.SeasonsWheel - 0.75f) * 40;
            }
            else if (TimeManager.Instance.SeasonsWheel >= 0.975f)
            {
                winter = -(TimeManager.Instance.SeasonsWheel - 1) * 40;
            }
            else
            {
                winter = 1;
            }
        }

        // Fall ramps up over 0.45–0.5 (×20), holds 1, then fades over 0.75–0.775. At 0.76 it is
        // -(0.76-0.775)*40 = 0.6, so fall and winter sum to 1 across the overlap.
        if (TimeManager.Instance.SeasonsWheel >= 0.45f && TimeManager.Instance.SeasonsWheel <= 0.775f)
        {
            if (TimeManager.Instance.SeasonsWheel <= 0.5f)
            {
                fall = (TimeManager.Instance.SeasonsWheel - 0.45f) * 20;
            }
            else if (TimeManager.Instance.SeasonsWheel >= 0.75f)
            {
                fall = -(TimeManager.Instance.SeasonsWheel - 0.775f) * 40;
            }
            else
            {
                fall = 1;
            }
        }

        // Spring ramps up over 0.975–1.0 as winter fades out, holds 1 from 0 to 0.25 after the
        // wrap, and fades out by 0.3.
        if (TimeManager.Instance.SeasonsWheel <= 0.3f || TimeManager.Instance.SeasonsWheel >= 0.975f)
        {
            if (TimeManager.Instance.SeasonsWheel >= 0.975f)
            {
                spring = (TimeManager.Instance.SeasonsWheel - 0.975f) * 40;
            }
            else if (TimeManager.Instance.SeasonsWheel >= 0.25f)
            {
                spring = -(TimeManager.Instance.SeasonsWheel - 0.3f) * 20;
            }
            else
            {
                spring = 1;
            }
        }

        Shader.SetGlobalFloat("_SeasonWinter", winter);
        Shader.SetGlobalFloat("_SeasonFall", fall);
        Shader.SetGlobalFloat("_SeasonSpring", spring);


        if (TimeManager.Instance.CurrentSeason != CurrentSeason)
        {
            CurrentSeason = TimeManager.Instance.CurrentSeason;
            startSnowing = false;
            DrawTreesAndFoliage = true;
            if (CurrentSeason == Season.Winter && !onlyvisual)
            {

                // Selects field and position calls on non-greenhouse fields; winter interrupts
                // them, and one message is posted if any existed.
                var calls = LogisticManager.Instance.Calls.Where(item => item is FieldCall && ((item as FieldCall).Field.IsGlassHouse == false) || item is PositionsCall && ((item as PositionsCall).Field.IsGlassHouse == false));

                if (calls.Any())
                {
                    MessagesManager.Instance.AddMessage(true, "WinterStarted");
                }

                foreach (var call in calls)
                {
                    call.Interrupt();
                }

                var fields = LogisticManager.Instance.Fields.Where(item => item.IsGlassHouse == false);
                foreach (var field in fields)
                {
                    field.StartCoroutine(field.WinterStarted());
                }

            }

            if (CurrentSeason == Season.Spring && !onlyvisual)
            {
                if (MessagesManager.Instance != null)
                {
                    MessagesManager.Instance.AddMessage(true, "SpringStarted", true);
                }

                var fields = LogisticManager.Instance.Fields.Where(item => item.IsGlassHouse == false);

                foreach (var field in fields)
                {
                    field.SpringStarted();
                }
            }

        }
    }

    /// <summary>
    /// Used when DisabledTenkoku is set. It seeds the sky with the month's midpoint temperature,
    /// converted from °C to °F. Each frame it reads the temperature back in °C and derives humidity
    /// as rain*2 minus the temperature's position in the month range, plus 0.2. In July (15–30 °C)
    /// the seed is 22.5 °C = 72.5 °F, and with no rain the humidity is 0 - 0.5 + 0.2 = -0.3.
    /// </summary>
    private IEnumerator UpdateWeatherFromTenkoku()
    {

        float min = 0f;
        float max = 0f;

        GetTemperature(out min, out max);

        Tenkoku.weather_temperature = (((max - min) / 2f) + min) * 1.8f + 32f;

        while (true)
        {

            CurrentTemperature = (Tenkoku.weather_temperature - 32f) / 1.8f;
            GetTemperature(out min, out max);
            CurrentHumidityFactor = Tenkoku.weather_RainAmt * 2 - (CurrentTemperature - min) / (max - min) + 0.2f;

            yield return new WaitForEndOfFrame();
        }



    }

    /// <summary>
    /// Endless weather loop, started two real seconds after Init or OverrideWeather. Each round
    /// picks a transition length of 1 to 3 times the WeatherInfoUpdate tick, then waits for
    /// RandomizeWeather and its transition to finish.
    /// </summary>
    private IEnumerator WeatherUpdate()
    {
        yield return new WaitForSecondsRealtime(2);
        while (true)
        {
            float startTime = UnityEngine.Random.Range(1f / TimeManager.GameTimeDaysMultiplier, 3f / TimeManager.GameTimeDaysMultiplier);
            yield return RandomizeWeather(startTime);
        }
    }

    /// <summary>
    /// Maps the sky's current month to a °C range that drives sampled temperature, the humidity
    /// normalization and NextTemperature. It needs a Tenkoku module, because it reads the month
    /// from it.
    /// </summary>
    private void GetTemperature(out float seasonMinTemperature, out float seasonMaxTemperature)
    {
        seasonMaxTemperature = MaxTemperature;
        seasonMinTemperature = MinTemperature;
        switch (Tenkoku.currentMonth)
        {
            case 1:
                seasonMaxTemperature = 4f;
                seasonMinTemperature = -12f;
                break;
            case 2:
                seasonMaxTemperature = 5f;
                seasonMinTemperature = -9f;
                break;
            case 3:
                seasonMaxTemperature = 7f;
                seasonMinTemperature = -2f;
                break;
            case 4:
                seasonMaxTemperature = 12f;
                seasonMinTemperature = 4f;
                break;
            case 5:
                seasonMaxTemperature = 20f;
                seasonMinTemperature = 10f;
                break;
            case 6:
                seasonMaxTemperature = 25f;
                seasonMinTemperature = 13f;
                break;
            case 7:
                seasonMaxTemperature = 30f;
                seasonMinTemperature = 15f;
                break;
            case 8:
                seasonMaxTemperature = 23f;
                seasonMinTemperature = 15f;
                break;
            case 9:
                seasonMaxTemperature = 16f;
                seasonMinTemperature = 10f;
                break;
            case 10:
                seasonMaxTemperature = 12f;
                seasonMinTemperature = 5f;
                break;
            case 11:
                seasonMaxTemperature = 6f;
                seasonMinTemperature = -2f;
                break;
            case 12:
                seasonMaxTemperature = 3f;
                seasonMinTemperature = -8f;
                break;
        }
    }

    /// <summary>
    /// Periodic tick, once per 1/GameTimeDaysMultiplier seconds of scaled time. It updates
    /// insolation, samples and smooths the temperature, updates the drought score, computes
    /// humidity and refreshes the season blends.
    /// </summary>
    private IEnumerator WeatherInfoUpdate()
    {
        WaitForSeconds u = new WaitForSeconds(1f / TimeManager.GameTimeDaysMultiplier);

        while (true)
        {
            // Each cloud layer counts 0.2 and overcast counts 2, clamped to 1. Cumulus at 0.5
            // alone gives 0.1 (insolation 0.9); overcast at 0.5 alone already gives 1 (insolation
            // 0).
            float cloudsOverall = Mathf.Clamp01((Tenkoku.weather_cloudAltoStratusAmt + Tenkoku.weather_cloudCirrusAmt + Tenkoku.weather_cloudCumulusAmt) * 0.2f + Tenkoku.weather_OvercastAmt * 2);

            CurrentInsolation = 1.0f - cloudsOverall;


            float seasonMaxTemperature = 0f;
            float seasonMinTemperature = 0f;

            GetTemperature(out seasonMinTemperature, out seasonMaxTemperature);

            float sTemp = Random.Range(seasonMinTemperature, seasonMaxTemperature);
            // Averages the new sample with the previous value to smooth jumps: last 10 °C and
            // sample 20 °C give 15 °C. _lastTemp starts at 0, so the first tick yields half the
            // sample.
            CurrentTemperature = (sTemp + _lastTemp) / 2;
            Tenkoku.weather_temperature = CurrentTemperature * 1.8f + 32f;
            _lastTemp = CurrentTemperature;

            var tempDelta = seasonMaxTemperature - seasonMinTemperature;

            // Rain lowers the score (storm -3, rainy -1); otherwise heat raises it by 1–3. Below
            // 22 °C without rain it stays as it is.
            if (_currentWeather == WeatherType.Storm)
            {
                droughtDays -= 3;
            }
            else if (_currentWeather == WeatherType.Rainy)
            {
                droughtDays--;
            }
            else if (CurrentTemperature >= 32f)
            {
                droughtDays += 3;
            }
            else if (CurrentTemperature >= 27f)
            {
                droughtDays += 2;
            }
            else if (CurrentTemperature >= 22f)
            {
                droughtDays += 1;
            }

            droughtDays = Mathf.Clamp(droughtDays, -15, 30);
            // Drought weather ends once the score falls to 14, the same threshold RandomizeWeather
            // uses to start it.
            if (_currentWeather == WeatherType.Drought)
            {
                if (droughtDays <= 14)
                {
                    _currentWeather = WeatherType.ClearSky;
                }
            }


            CurrentHumidityFactor = Tenkoku.weather_RainAmt;

            if (droughtDays > 0)
            {
                if (_currentWeather != WeatherType.Storm && _currentWeather != WeatherType.Rainy)
                {
                    // A full score of 30 subtracts 1, so rain at 0.2 with a score of 15 gives 0.2
                    // - 0.5 = -0.3.
                    CurrentHumidityFactor -= (droughtDays) / 30f;
                }
            }

            if (CurrentTemperature <= 1)
            {
                CurrentHumidityFactor *= 0.1f;
            }

            if (CurrentSeason == Season.Winter)
            {
                CurrentHumidityFactor = 0;
            }



            RefreshVisualsDay();

            yield return u;
        }
    }

    /// <summary>
    /// The parameter shares the field's name, so the field is reached through this.
    /// </summary>
    public void SetWeather(WeatherType _currentWeather)
    {
        this._currentWeather = _currentWeather;
    }

    public WeatherType GetWeather()
    {
        return _currentWeather;
    }

    /// <summary>
    /// Forces every later weather pick to the given type; nothing in this class resets
    /// WeatherOverriden. The running WeatherUpdate is stopped and restarted, so the new pick comes
    /// after its two-second delay.
    /// </summary>
    public void OverrideWeather(WeatherType type)
    {
        WeatherOverriden = type;
        if (_weatherUpdateRoutine != null)
        {
            StopCoroutine(_weatherUpdateRoutine);
        }
        StopCoroutine("RandomizeWeather");
        StopCoroutine("WeatherTransition");

        _weatherUpdateRoutine = StartCoroutine(WeatherUpdate());

    }

    private WeatherType _currentWeather = WeatherType.ClearSky;
    private WeatherTarget _weatherTarget;
    private WeatherTarget _weatherSource;
    private WeatherType? WeatherOverriden = null;
    private Coroutine _weatherUpdateRoutine;

    /// <summary>
    /// Picks the next weather and builds a target state for the sky, then runs the transition to
    /// it. Conditions are tried in order and the first match wins; each draws a fresh random value,
    /// so later types are rarer than their thresholds suggest. With none matching, the result stays
    /// ClearSky.
    /// </summary>
    private IEnumerator RandomizeWeather(float time)
    {
        _currentWeather = WeatherType.ClearSky;

        if (CurrentTemperature < 3 && CurrentSeason == Season.Winter && Random.value < 0.4f)
        {
            _currentWeather = WeatherType.Snowy;
        }
        else if (Random.value < 0.1f)
        {
            _currentWeather = WeatherType.Cloudy;
        }
        else if (CurrentTemperature > 2 && Random.value < 0.1f)
        {
            _currentWeather = WeatherType.Rainy;
        }
        else if (CurrentTemperature > 5 && (_previousWeather == WeatherType.Rainy || _previousWeather == WeatherType.Storm) && Random.value < 0.3f)
        {
            _currentWeather = WeatherType.Rainbow;
        }
        else if (CurrentTemperature > 25 && Random.value < 0.1f)
        {
            _currentWeather = WeatherType.Storm;
        }
        else if (droughtDays > 14 )
        {
            _currentWeather = WeatherType.Drought;
            // Drought announces the forecast here as well as in WeatherTransition, so listeners
            // receive it twice.
            if (NewForecast != null)
            {
                NewForecast();
            }
        }

        if (WeatherOverriden != null)
        {
            _currentWeather = WeatherOverriden.Value;
        }

        // The previous target becomes the source, so each transition starts from where the last
        // one was heading.
        _weatherSource = _weatherTarget;
        _weatherTarget = new WeatherTarget()
        {
            weather_OvercastAmt = 0,
            weather_RainAmt = 0,
            weather_lightning = 0,
            weather_SnowAmt = 0,
            weather_cloudAltoStratusAmt = 0,
            weather_cloudCirrusAmt = 0,
            weather_cloudCumulusAmt = 0,
            weather_rainbow = 0,
            weather_WindAmt = Random.Range(0, 0.4f)
        };

        switch (_currentWeather)
        {
            case WeatherType.Rainy:
                _weatherTarget.weather_RainAmt = Random.Range(0.1f, 0.4f);
                _weatherTarget.weather_WindAmt = Random.Range(0, 0.7f);
                if (Random.value < 0.5f)
                {
                    _weatherTarget.weather_cloudCumulusAmt = Random.Range(_weatherTarget.weather_RainAmt, 1);
                }
                else
                {
                    // Overcast starts at least 0.2 above the rain, capped at 0.8: rain of 0.3
                    // gives overcast in 0.5–1.
                    _weatherTarget.weather_OvercastAmt = Random.Range(Mathf.Min(_weatherTarget.weather_RainAmt + 0.2f, 0.8f), 1);
                }
                break;
            case WeatherType.Rainbow:
                {
                    _weatherTarget.weather_RainAmt = Random.Range(0.3f, 0.4f);
                    _weatherTarget.weather_cloudCumulusAmt = Random.Range(_weatherTarget.weather_RainAmt, 0.6f);
                    _weatherTarget.weather_rainbow = Random.Range(0.4f, 0.8f);
                }
                break;
            case WeatherType.Storm:
                _weatherTarget.weather_RainAmt = Random.Range(0.7f, 1f);
                _weatherTarget.weather_WindAmt = Random.Range(0.4f, 1f);
                if (Random.value < 0.5f)
                {
                    _weatherTarget.weather_cloudCumulusAmt = Random.Range(Mathf.Min(_weatherTarget.weather_RainAmt + 0.2f, 1), 1);
                }
                else
                {
                    _weatherTarget.weather_OvercastAmt = Random.Range(Mathf.Min(_weatherTarget.weather_RainAmt + 0.2f, 1), 1);
                }
                // Lightning's lower bound is the overcast amount; in the cumulus branch overcast
                // is 0, so lightning may be anything from 0 to 0.8.
                _weatherTarget.weather_lightning = Random.Range(_weatherTarget.weather_OvercastAmt, 0.8f);
                break;
            case WeatherType.Snowy:
                _weatherTarget.weather_WindAmt = Random.Range(0, 0.7f);
                _weatherTarget.weather_SnowAmt = Random.Range(0.5f, 1);
                break;
            case WeatherType.ClearSky:
                _weatherTarget.weather_cloudCumulusAmt = Random.Range(0.2f, 0.6f);
                _weatherTarget.weather_WindAmt = Random.Range(0f, 0.1f);
                break;
            case WeatherType.Cloudy:
                _weatherTarget.weather_cloudCumulusAmt = Random.Range(0.3f, 1);
                _weatherTarget.weather_WindAmt = Random.Range(0f, 0.1f);
                break;
            case WeatherType.Drought:
                _weatherTarget.weather_WindAmt = Random.Range(0f, 0.1f);
                _weatherTarget.weather_cloudCumulusAmt =  Random.Range(0.1f, 0.3f);
                break;
        }

        // Heavy fog of 0.7–1 comes only after rain or storm, above 25 °C, when the new weather is
        // clear or rainbow; every other case gets light fog of 0–0.1.
        if (_previousWeather == WeatherType.Rainy || _previousWeather == WeatherType.Storm)
        {
            if (CurrentTemperature > 25)
            {
                if (_currentWeather == WeatherType.ClearSky || _currentWeather == WeatherType.Rainbow)
                {
                    _weatherTarget.fogAmount = Random.Range(0.7f, 1f);
                }
                else
                {
                    _weatherTarget.fogAmount = Random.Range(0f, 0.1f);
                }
            }
            else
            {
                _weatherTarget.fogAmount = Random.Range(0f, 0.1f);
            }
        }
        else
        {
            _weatherTarget.fogAmount = Random.Range(0f, 0.1f);
        }

        if (_previousWeather == WeatherType.Rainy || _previousWeather == WeatherType.Storm)
        {
            if (_previousWeather != WeatherType.Rainy && _previousWeather != WeatherType.Storm)
            {
                _weatherTarget.weather_rainbow = Random.Range(0.3f, 1f);
            }
        }

        // Wind direction drifts by -0.0005..0.01 degrees per pick and wraps across 359/0; the
        // source is moved too, so the lerp does not sweep the long way round.
        _weatherTarget.weather_WindDir = _weatherSource.weather_WindDir + Random.Range(-0.0005f, 0.01f);
        if (_weatherTarget.weather_WindDir > 359)
        {
            _weatherSource.weather_WindDir = 0;
            _weatherTarget.weather_WindDir = _weatherTarget.weather_WindDir - 359;
        }
        else if (_weatherTarget.weather_WindDir < 0)
        {
            _weatherSource.weather_WindDir = 359;
            _weatherTarget.weather_WindDir = 359 - _weatherTarget.weather_WindDir;
        }

        // Integer overload of Random.Range, so both values are whole numbers from 0 to 359.
        _weatherTarget.weather_lightningDir = Random.Range(0, 360);
        _weatherTarget.weather_lightningRange = Random.Range(0, 360);

        _previousWeather = _currentWeather;

        var min = 0f;
        var max = 0f;

        GetTemperature(out min, out max);

        // Forecast temperature is the midpoint of the month's range, not a sample.
        NextTemperature = (((max - min) / 2f) + min);


        yield return WeatherTransition(time);
    }

    /// <summary>
    /// Eases every sky parameter from _weatherSource to _weatherTarget over time seconds, one step
    /// per frame. The icon switches halfway through. Once done, the wind shake value is published
    /// and the reflection probe is refreshed.
    /// </summary>
    private IEnumerator WeatherTransition(float time)
    {
        WeatherNextIcon = WeatherIcons[_currentWeather];
        if (WeatherIcon == null && WeatherIcons.ContainsKey(_currentWeather))
        {
            WeatherIcon = WeatherIcons[_currentWeather];
        }

        if (NewForecast != null)
        {
            NewForecast();
        }
        var totalTime = 0f;
        // The first transition after start begins already complete, so the initial weather appears
        // in one frame instead of fading in.
        if (isFirst)
        {
            totalTime = time;
            isFirst = false;
        }
        do
        {
            totalTime += Time.deltaTime;

            if (WeatherIcon == null && WeatherIcons.ContainsKey(_previousWeather))
            {
                WeatherIcon = WeatherIcons[_previousWeather];
            }
            else if (totalTime > time / 2 && WeatherIcons.ContainsKey(_currentWeather))
            {
                WeatherIcon = WeatherIcons[_currentWeather];
            }
            // Fraction of the transition done, clamped to 1; with time 10 and 4 seconds elapsed,
            // every value is 40% of the way to its target.
            var multiplier = Mathf.Clamp01(totalTime / time);
            Tenkoku.weather_OvercastAmt = Mathf.Lerp(_weatherSource.weather_OvercastAmt, _weatherTarget.weather_OvercastAmt, multiplier);
            Tenkoku.weather_RainAmt = Mathf.Lerp(_weatherSource.weather_RainAmt, _weatherTarget.weather_RainAmt, multiplier);
            Tenkoku.weather_lightning = Mathf.Lerp(_weatherSource.weather_lightning, _weatherTarget.weather_lightning, multiplier);
            Tenkoku.weather_SnowAmt = Mathf.Lerp(_weatherSource.weather_SnowAmt, _weatherTarget.weather_SnowAmt, multiplier);
            Tenkoku.weather_cloudAltoStratusAmt = Mathf.Lerp(_weatherSource.weather_cloudAltoStratusAmt, _weatherTarget.weather_cloudAltoStratusAmt, multiplier);
            Tenkoku.weather_cloudCirrusAmt = Mathf.Lerp(_weatherSource.weather_cloudCirrusAmt, _weatherTarget.weather_cloudCirrusAmt, multiplier);
            Tenkoku.weather_cloudCumulusAmt = Mathf.Lerp(_weatherSource.weather_cloudCumulusAmt, _weatherTarget.weather_cloudCumulusAmt, multiplier);
            Tenkoku.weather_rainbow = Mathf.Lerp(_weatherSource.weather_rainbow, _weatherTarget.weather_rainbow, multiplier);
            Tenkoku.weather_WindDir = Mathf.Lerp(_weatherSource.weather_WindDir, _weatherTarget.weather_WindDir, multiplier);
            // Wind strength goes to weatherCache rather than the sky, because Update applies it
            // divided by timeScale.
            weatherCache.weather_WindAmt = Mathf.Lerp(_weatherSource.weather_WindAmt, _weatherTarget.weather_WindAmt, multiplier);
            Tenkoku.weather_lightningDir = Mathf.Lerp(_weatherSource.weather_lightningDir, _weatherTarget.weather_lightningDir, multiplier);
            Tenkoku.weather_lightningRange = Mathf.Lerp(_weatherSource.weather_lightningRange, _weatherTarget.weather_lightningRange, multiplier);
            Tenkoku.weather_cloudSpeed = Tenkoku.weather_WindAmt * 0.25f + 0.01f;
            // Fog lerps from its current value rather than from the source, so it eases in more
            // and more slowly instead of moving linearly.
            Tenkoku.weather_FogAmt = Mathf.Lerp(Tenkoku.weather_FogAmt, _weatherTarget.fogAmount, multiplier);

            yield return new WaitForEndOfFrame();
        } while (totalTime < time);
        Shader.SetGlobalFloat("_ShakeWindspeed", Tenkoku.weather_WindAmt);

        StartCoroutine(ReflectionProbe());

    }

    /// <summary>
    /// Queues a vegetation instance by type: 1 tree, 2 detail, 3 bush. Any other type only sets
    /// Type. With a random source, a prefab index is drawn from the matching array; with null, the
    /// instance's existing index is kept, as LoadModel relies on. Update creates queued instances
    /// later.
    /// </summary>
    public void AddTree(EnviroTreeInfo instance, System.Random r, int type)
    {
        instance.Type = type;

        switch (type)
        {
            case 1:
                if (r != null)
                {
                    instance.prototypeIndex = (r.Next(TreesResources.Length));
                }
                NewTreeInstances.Add(instance);
                break;
            case 2:
                if (r != null)
                {
                    instance.prototypeIndex = (r.Next(detailsPrefabs.Length));
                }
                _details.Add(instance);
                break;
            case 3:
                if (r != null)
                {
                    instance.prototypeIndex = (r.Next(bushesPrefabs.Length));
                }
                _bushes.Add(instance);
                break;
        }
    }

    /// <summary>
    /// Registers an already existing tree under a fresh, default info key, so it is counted and
    /// saved but has no placement data of its own.
    /// </summary>
    public void AddTree(EnviroTree tree)
    {
        var t = new EnviroTreeInfo();
        _treeInstances.Add(t, tree);
    }

    /// <summary>
    /// Reverse lookup by value, which scans the whole registry. The renderer entry is removed by
    /// instance id and position even when the tree was not registered.
    /// </summary>
    public void RemoveTree(EnviroTree tree)
    {
        if (_treeInstances.ContainsValue(tree))
        {
            var t = _treeInstances.FirstOrDefault(item => item.Value == tree);
            _treeInstances.Remove(t.Key);
        }

        if (ForestRenderer.Instance != null)
        {
            ForestRenderer.Instance.Remove(tree.GetInstanceID(), tree.gameObject.transform.position);
        }
    }

    public void AddNewTree(EnviroTreeInfo tree)
    {
        NewTreeInstances.Add(tree);
    }

    /// <summary>
    /// Creates the tree at once, bypassing Update's terrain gate. The registry value is null, so
    /// RefreshQuality skips the tree, and Update's key check prevents a duplicate. Type is set on
    /// the caller's own object.
    /// </summary>
    public void AddNewTreeBuilding(EnviroTreeInfo tree)
    {
        var info = tree;
        info.Type = 1;
        var go = ForestRenderer.Instance.Add(TreesResources[info.prototypeIndex], info);

        _treeInstances.Add(info, null);
    }

    public void SetTemperatur(float temperatur)
    {
        CurrentTemperature = temperatur;
    }

    /// <summary>
    /// Only the placement records are saved; rendered objects are rebuilt from them on load.
    /// </summary>
    public EnviroTreeInfo[] GetSaveModel()
    {
        return _treeInstances.Keys.ToArray();
    }

    public void LoadModel(EnviroTreeInfo[] model)
    {
        foreach (var enviroTreeInfo in model)
        {
            AddTree(enviroTreeInfo, null, enviroTreeInfo.Type);
        }
    }

    /// <summary>
    /// Saves the weather being transitioned to, not the current eased state, together with the snow
    /// cover.
    /// </summary>
    public SeasonsSaveWeatherTarget GetModel()
    {
        return new SeasonsSaveWeatherTarget
        {
            weather_OvercastAmt = _weatherTarget.weather_OvercastAmt,
            weather_RainAmt = _weatherTarget.weather_RainAmt,
            weather_lightning = _weatherTarget.weather_lightning,
            weather_SnowAmt = _weatherTarget.weather_SnowAmt,
            weather_cloudAltoStratusAmt = _weatherTarget.weather_cloudAltoStratusAmt,
            weather_cloudCirrusAmt = _weatherTarget.weather_cloudCirrusAmt,
            weather_cloudCumulusAmt = _weatherTarget.weather_cloudCumulusAmt,
            weather_rainbow = _weatherTarget.weather_rainbow,
            weather_WindDir = _weatherTarget.weather_WindDir,
            weather_WindAmt = _weatherTarget.weather_WindAmt,
            weather_lightningDir = _weatherTarget.weather_lightningDir,
            weather_lightningRange = _weatherTarget.weather_lightningRange,
            fogAmount = _weatherTarget.fogAmount,
            Snow = Snow
        };
    }

    /// <summary>
    /// Applies the target state to the sky at once with no transition; wind again goes through
    /// weatherCache.
    /// </summary>
    public void SetWeatherFromLoad()
    {
        Tenkoku.weather_OvercastAmt = _weatherTarget.weather_OvercastAmt;
        Tenkoku.weather_RainAmt = _weatherTarget.weather_RainAmt;
        Tenkoku.weather_lightning = _weatherTarget.weather_lightning;
        Tenkoku.weather_SnowAmt = _weatherTarget.weather_SnowAmt;
        Tenkoku.weather_cloudAltoStratusAmt = _weatherTarget.weather_cloudAltoStratusAmt;
        Tenkoku.weather_cloudCirrusAmt = _weatherTarget.weather_cloudCirrusAmt;
        Tenkoku.weather_cloudCumulusAmt = _weatherTarget.weather_cloudCumulusAmt;
        Tenkoku.weather_rainbow = _weatherTarget.weather_rainbow;
        Tenkoku.weather_WindDir = _weatherTarget.weather_WindDir;
        weatherCache.weather_WindAmt = _weatherTarget.weather_WindAmt;
        Tenkoku.weather_lightningDir = _weatherTarget.weather_lightningDir;
        Tenkoku.weather_lightningRange = _weatherTarget.weather_lightningRange;
        Tenkoku.weather_cloudSpeed = Tenkoku.weather_WindAmt * 0.25f + 0.01f;
        Tenkoku.weather_FogAmt = _weatherTarget.fogAmount;
    }

    /// <summary>
    /// A null model leaves everything unchanged. Otherwise the snow and the target are restored and
    /// shown immediately.
    /// </summary>
    public void LoadWeatherTarget(SeasonsSaveWeatherTarget model)
    {
        if (model != null)
        {
            Snow = model.Snow;
            _weatherTarget.weather_OvercastAmt = model.weather_OvercastAmt;
            _weatherTarget.weather_RainAmt = model.weather_RainAmt;
            _weatherTarget.weather_lightning = model.weather_lightning;
            _weatherTarget.weather_SnowAmt = model.weather_SnowAmt;
            _weatherTarget.weather_cloudAltoStratusAmt = model.weather_cloudAltoStratusAmt;
            _weatherTarget.weather_cloudCirrusAmt = model.weather_cloudCirrusAmt;
            _weatherTarget.weather_cloudCumulusAmt = model.weather_cloudCumulusAmt;
            _weatherTarget.weather_rainbow = model.weather_rainbow;
            _weatherTarget.weather_WindDir = model.weather_WindDir;
            _weatherTarget.weather_WindAmt = model.weather_WindAmt;
            _weatherTarget.weather_lightningDir = model.weather_lightningDir;
            _weatherTarget.weather_lightningRange = model.weather_lightningRange;
            _weatherTarget.fogAmount = model.fogAmount;
            SetWeatherFromLoad();
        }
    }

    /// <summary>
    /// Hides a subset of registered trees based on the LOD bias, using each instance's stored
    /// rotation as a spread-out selector. Plants and null entries are skipped, and hidden trees
    /// move to the "Plants" layer.
    /// </summary>
    public void RefreshQuality()
    {
        // Truncating cast: a LOD bias of 2 gives level 0 (samp 2), 2.5 gives level 1 (samp 4), and
        // 3 or below 2 falls to samp 1000.
        var level = (int)((QualitySettings.lodBias - 2) * 2);

        // level	LOD bias computation	Fraction of kept trees	
        // 0	    bias * 2                 	50%
        // 1	    bias * 4               	75% (default)	
        // 2		no LOD							

        var samp = 1;
        switch (level)
        {
            case 0:
                samp = 2;
                break;
            case 1:
                samp = 4;
                break;
            case 2:
            default:
                samp = 1000;
                break;
        }

        if (TreeInstances != null)
        {
            foreach (var key in TreeInstances.Keys)
            {
                var enviroTree = TreeInstances[key];
                if (enviroTree != null)
                {
                    if (!enviroTree.IsPlant)
                    {
                        // Rotation rounded up, then tested for divisibility: with samp 4, rotation
                        // 90 is hidden and 91 is shown. Rotation 0 is hidden at every level.
                        var r = Mathf.CeilToInt(key.rotation);
                        enviroTree.IsHidden = r % samp == 0;

                        foreach (var rend in enviroTree.Renderers)
                        {
                            rend.enabled = !enviroTree.IsHidden;
                        }

                        enviroTree.gameObject.layer = LayerMask.NameToLayer(enviroTree.IsHidden ? "Plants" : "Tree");
                    }
                }

            }
        }
    }

    /// <summary>
    /// Same rule applied to one tree, but it uses the transform's Y Euler angle instead of a stored
    /// rotation, so it works for trees that have no info record.
    /// </summary>
    public void RefreshQuality(EnviroTree tree)
    {
        if (tree == null)
        {
            return;
        }

        var level = (int)((QualitySettings.lodBias - 2) * 2);

        // level	LOD bias computation	Fraction of kept trees	
        // 0	    bias * 2                 	50%
        // 1	    bias * 4               	75% (default)	
        // 2		no LOD							

        var samp = 1;
        switch (level)
        {
            case 0:
                samp = 2;
                break;
            case 1:
                samp = 4;
                break;
            case 2:
            default:
                samp = 1000;
                break;
        }
        if (!tree.IsPlant)
        {
            var r = Mathf.CeilToInt(tree.transform.rotation.eulerAngles.y);
            tree.IsHidden = r % samp == 0;

            foreach (var rend in tree.Renderers)
            {
                rend.enabled = !tree.IsHidden;
            }

            tree.gameObject.layer = LayerMask.NameToLayer(tree.IsHidden ? "Plants" : "Tree");
        }
    }

    public float FogDensity = 0;

    public System.Action NewForecast;

    private WeatherType _previousWeather = WeatherType.ClearSky;
    /// <summary>
    /// Lets the first WeatherTransition finish in a single frame.
    /// </summary>
    private bool isFirst = true;
    /// <summary>
    /// Holds the eased wind strength between WeatherTransition or SetWeatherFromLoad and Update.
    /// </summary>
    WeatherTarget weatherCache = new WeatherTarget();

    public bool DrawTreesAndFoliage = true;

    /// <summary>
    /// Overlay fog colours blended by overcast in RefreshVisuals: the first with a clear sky, the
    /// second fully overcast.
    /// </summary>
    public Color _OverlayFogColorAfromAmbient1 = new Color(130 / 255f, 166 / 255f, 214 / 255f, 0f);
    public Color _OverlayFogColorAfromAmbient2 = new Color(0 / 255f, 0 / 255f, 0 / 255f, 0);
    /// <summary>
    /// Set once the snow cover passes 0.2 in a season, and cleared by RefreshVisualsDay when the
    /// season changes.
    /// </summary>
    public bool startSnowing;
}
