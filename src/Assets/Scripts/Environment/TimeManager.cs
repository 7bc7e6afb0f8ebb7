/*
 * Runs the game clock: Update advances GameTime by scaled frame time, and Date maps it onto the
 * calendar by adding GameTime * HoursMultiplier hours to a reference date. Update captures the
 * date and season before advancing and compares them afterwards, which triggers the monthly
 * settlement with the wallet and the season event, while AlterTime raises day-change callbacks.
 * Speed and pause go through Time.timeScale and the top-bar toggles, with _pousedMode remembering
 * the speed to return to. A coroutine started in Start performs periodic autosaves.
 */
using Assets.Scripts.Contracts;
using Assets.Scripts.Foliage;
using Assets.Scripts.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using UnityEngine;

public class TimeManager : MonoBehaviour
{
	public delegate void ChangedSeason(Season s);

	public static TimeManager Instance;

	/// <summary>
	/// With 0.2 game hours per unit, GameTimeMultiplier is 720 and GameTimeDaysMultiplier is 720 /
	/// 86400 = 1/120, so 120 units of GameTime (two minutes at timeScale 1) make one game day,
	/// which is WaitTimeDay.
	/// </summary>
	public static float HoursMultiplier = 12f / 60f;

	public static float GameTimeMultiplier = 3600f * HoursMultiplier;

	public static float GameTimeDaysMultiplier = GameTimeMultiplier / 86400f;

	public static float GameTimeYearsMultiplier = GameTimeDaysMultiplier / 365.6f;

	public static float WaitTimeDay = 1f / GameTimeDaysMultiplier;

	private static DateTime _refDate = new DateTime(2018, 3, 26);

	/// <summary>
	/// Autosave interval in minutes; a negative value keeps the counter at zero, and zero never
	/// triggers a save.
	/// </summary>
	public static int AutoSaveTime = -1;

	private float _gameTime;

	private DateTime _date;

	/// <summary>
	/// Last integer speed recorded by Time1, Time2, Time3 or Pause; Unpause and ResumeCoroutine
	/// restore from it.
	/// </summary>
	private int _pousedMode;

	public bool UpdateTime = true;

	/// <summary>
	/// Whole game days already announced; AlterTime reports a new day only when the computed count
	/// exceeds this.
	/// </summary>
	private int _days;

	private float _fixedTime;

	public Action OnDayChanged;

	/// <summary>
	/// Grant per tree for each owned field containing it, summed by TreeBonus once a month.
	/// </summary>
	private int TreeSupportMonthlyPrice = 10;

	private int passTime;

	public int BaseDay => _refDate.Day;

	public int BaseMonth => _refDate.Month;

	public int BaseYear => _refDate.Year;

	public bool IsPaused => Time.timeScale < 0.01f;

	public float GameTime
	{
		get
		{
			return _gameTime;
		}
		set
		{
			// Notifications fire only for a change larger than float.Epsilon, and Date is
			// announced too because it is computed from GameTime.
			if (Mathf.Abs(_gameTime - value) > float.Epsilon)
			{
				_gameTime = value;
				OnPropertyChanged("GameTime");
				OnPropertyChanged("Date");
			}
		}
	}

	public float PlayingTime { get; set; }

	public DateTime Date => _refDate.AddHours(GameTime * HoursMultiplier);

	public float SeasonsWheel
	{
		get
		{
			// Shifts the day of year so day 81 becomes 0, wraps earlier days by adding 366, adds
			// the hour fraction and divides by 366; day 1 gives (1 - 81 + 366) / 366 ≈ 0.78, which
			// CurrentSeason reads as Winter.
			float num = (float)Date.DayOfYear - 81f;
			if (num < 0f)
			{
				num = 366f + num;
			}
			num += (float)Date.Hour / 24f;
			return num / 366f;
		}
	}

	public Season CurrentSeason
	{
		get
		{
			// Each season is a quarter of the wheel: day 172 at midnight gives 91/366 ≈ 0.249,
			// still Spring, and day 173 gives ≈ 0.251, Summer.
			if (SeasonsWheel < 0.25f)
			{
				return Season.Spring;
			}
			if (SeasonsWheel < 0.5f)
			{
				return Season.Summer;
			}
			if (SeasonsWheel < 0.75f)
			{
				return Season.Fall;
			}
			return Season.Winter;
		}
	}

	public bool CanWorkOnField
	{
		get
		{
			if (CurrentSeason == Season.Winter)
			{
				return false;
			}
			return true;
		}
	}

	public event ChangedSeason OnChangedSeason;

	private void Awake()
	{
		Instance = this;
	}

	/// <summary>
	/// Call after changing HoursMultiplier so the three derived multipliers follow it.
	/// </summary>
	public void RecaulculateStatic()
	{
		GameTimeMultiplier = 3600f * HoursMultiplier;
		GameTimeDaysMultiplier = GameTimeMultiplier / 86400f;
		GameTimeYearsMultiplier = GameTimeDaysMultiplier / 365.6f;
	}

	private void Start()
	{
		InitTime();
		if (!GameManager.TrailerScene)
		{
			Time.timeScale = 1f;
		}
		_fixedTime = Time.fixedTime;
		AudioListener.pause = false;
	}

	private void InitTime()
	{
		_date = _refDate;
		StartCoroutine(AutoSaveCoroutine());
	}

	private IEnumerator AutoSaveCoroutine()
	{
		// Each pass waits for an initialized scene and then 10 real seconds, so game speed does
		// not affect the interval; AutoSaveTime 5 saves once passTime reaches 300, if the menu
		// allows saving.
		passTime = 0;
		int waitTime = 10;
		while (true)
		{
			yield return new WaitUntil(() => SavesManager.InitializedScene);
			yield return new WaitForSecondsRealtime(waitTime);
			passTime += waitTime;
			if (AutoSaveTime < 0)
			{
				passTime = 0;
			}
			if (AutoSaveTime > 0 && passTime >= AutoSaveTime * 60 && GameManager.UIModelView.Menu.CanSave() && SavesManager.InitializedScene)
			{
				Debug.Log("AutoSave: " + DateTime.Now.ToString("h:mm:ss tt"));
				passTime = 0;
				SavesManager.Save("Autosave");
				GameManager.UIModelView.Menu.RefreshSaveGames(true);
			}
		}
	}

	public void SetRefDate(int year, int month, int day)
	{
		// The default date is restored first, so an invalid year, month or day leaves it in place
		// and raises no OnDayChanged.
		_refDate = new DateTime(2018, 3, 26);
		if (year < DateTime.MinValue.Year || year > DateTime.MaxValue.Year || month < 1 || month > 12)
		{
			return;
		}
		if (day >= 1 && day <= DateTime.DaysInMonth(year, month))
		{
			_refDate = new DateTime(year, month, day);
			if (OnDayChanged != null)
			{
				OnDayChanged();
			}
		}
	}

	private void Update()
	{
		// Captured before time advances so the checks below can detect a month or season boundary
		// crossed this frame.
		DateTime date = Date;
		Season currentSeason = CurrentSeason;
		if (UpdateTime)
		{
			AlterTime(Time.deltaTime, Time.unscaledDeltaTime);
		}
		if (date.Month != Date.Month)
		{
			// num sums wages of staff buildings not flagged IsForSeasons, num2 the monthly cost of
			// every building; each is paid once per month change.
			float num = 0f;
			float num2 = 0f;
			List<Building> allBuildings = LogisticManager.Instance.GetAllBuildings<Building>();
			foreach (Building building in allBuildings)
			{
				num2 += building.GetMonthly;
				StaffBuilding staffBuilding = building as StaffBuilding;
				if (staffBuilding != null && !staffBuilding.IsForSeasons)
				{
					num += staffBuilding.Staff.Sum((Staff item) => item.Wage);
				}
			}
			if (num2 > 0f && GameManager.Wallet != null)
			{
				GameManager.Wallet.Pay("BuildingMonthlyCost", num2);
			}
			float num3 = 0f;
			List<WindTurbineBuilding> allBuildings2 = LogisticManager.Instance.GetAllBuildings<WindTurbineBuilding>();
			foreach (WindTurbineBuilding windTurbineBuilding in allBuildings2)
			{
				num3 += windTurbineBuilding.kWh;
				// Turbine counters are emptied after summing, so each month sells only new energy,
				// at 0.53 per kWh: 1000 kWh earns 530.
				windTurbineBuilding.kWh = 0f;
			}
			if (GameManager.Wallet != null)
			{
				float num4 = num3 * 0.53f;
				if (num4 > 0f)
				{
					GameManager.Wallet.Sell("WindTurbineEnergy", num4);
				}
				if (num > 0f)
				{
					GameManager.Wallet.Pay("Wages", num);
				}
				float num5 = TreeBonus();
				if (num5 > 0f)
				{
					GameManager.Wallet.Sell("TreeGrants", num5);
				}
				// Recalculate charges loan installments, so loans follow the same monthly
				// schedule.
				GameManager.Wallet.Recalculate();
			}
		}
		if (!global::Assets.Scripts.Console.IsVisible && TopBar.Instance != null)
		{
			if (MenuWindow.shown)
			{
				return;
			}
			if (Input.GetKeyDown(KeyCode.Space) && !MainMenuUiLogic.LoadingGame)
			{
				// If the Resume toggle is already on, Resume reselects the saved speed; otherwise
				// the toggle is switched on.
				if (TopBar.Instance.Resume.isOn)
				{
					Resume();
				}
				else
				{
					TopBar.Instance.Resume.isOn = true;
				}
			}
			// Digits are ignored while a text input has focus, so typing does not change speed.
			if (Input.GetKeyDown(KeyCode.Alpha1) && !UnitySingleton<global::Assets.Scripts.Models.UiManager>.Instance.IsAnyInputFocused)
			{
				TopBar.Instance.Time1.isOn = true;
			}
			if (Input.GetKeyDown(KeyCode.Alpha2) && !UnitySingleton<global::Assets.Scripts.Models.UiManager>.Instance.IsAnyInputFocused)
			{
				TopBar.Instance.Time2.isOn = true;
			}
			if (Input.GetKeyDown(KeyCode.Alpha3) && !UnitySingleton<global::Assets.Scripts.Models.UiManager>.Instance.IsAnyInputFocused)
			{
				TopBar.Instance.Time3.isOn = true;
			}
		}
		if (currentSeason != CurrentSeason && this.OnChangedSeason != null)
		{
			this.OnChangedSeason(CurrentSeason);
		}
	}

	public float TreeBonus()
	{
		// Returns 0 without a SeasonsManager. Each live tree earns the grant once per owned field
		// whose bounds contain it: three trees give 30, and a tree in two overlapping owned fields
		// counts twice.
		if (SeasonsManager.Instance == null)
		{
			return 0f;
		}
		List<EnviroTree> trees = ForestRenderer.Instance.GetTrees();
		float num = 0f;
		foreach (EnviroTree item in trees)
		{
			if (!(item == null) && item.IsTree)
			{
				foreach (UserFieldItem userField in TerrainGrid.Instance.UserField.UserFields)
				{
					if (userField.Owned && userField.Collider.bounds.Contains(item.transform.position))
					{
						num += (float)TreeSupportMonthlyPrice;
					}
				}
			}
		}
		return num;
	}

	public void AlterTime(float deltaTime, float unscaledDelta)
	{
		GameTime += deltaTime;
		PlayingTime += unscaledDelta;
		// Days come from total GameTime: 245 gives (int)(245 / 120) = 2. Several days crossed in
		// one call reach contracts and resources as one old-to-new range, and _days is updated
		// before OnDayChanged fires.
		int num = (int)TimeInDays(GameTime);
		if (num > _days)
		{
			if (ContractsManager.Instance != null)
			{
				ContractsManager.Instance.OnDayChange(_days, num);
			}
			UnitySingleton<ResourcesManager>.Instance.OnDayChange(_days, num);
			_days = num;
			if (OnDayChanged != null)
			{
				OnDayChanged();
			}
		}
	}

	public void Resume()
	{
		StartCoroutine(ResumeCoroutine());
	}

	private IEnumerator ResumeCoroutine()
	{
		yield return new WaitForEndOfFrame();
		// Only saved scales 1, 4 and 7 select a toggle; any other value selects none.
		switch (_pousedMode)
		{
		case 1:
			TopBar.Instance.Time1.isOn = true;
			break;
		case 4:
			TopBar.Instance.Time2.isOn = true;
			break;
		case 7:
			TopBar.Instance.Time3.isOn = true;
			break;
		}
		AudioListener.pause = false;
	}

	public void Pause()
	{
		// A repeated Pause cannot overwrite the saved speed with 0; the scale is truncated, so 0.1
		// from Time9 is saved as 0.
		if (!(Time.timeScale == 0f))
		{
			_pousedMode = (int)Time.timeScale;
			Time.timeScale = 0f;
			AudioListener.pause = true;
		}
	}

	public void Unpause()
	{
		Time.timeScale = _pousedMode;
		AudioListener.pause = false;
	}

	public void Time1()
	{
		Time.timeScale = 1f;
		// Recording the preset lets Pause and Resume return to it; Time9 does not record its 0.1.
		_pousedMode = (int)Time.timeScale;
		UnitySingleton<PerformanceManager>.Instance.ResetTime();
	}

	public void Time2()
	{
		Time.timeScale = 4f;
		_pousedMode = (int)Time.timeScale;
		UnitySingleton<PerformanceManager>.Instance.ResetTime();
	}

	public void Time3()
	{
		Time.timeScale = 7f;
		_pousedMode = (int)Time.timeScale;
		UnitySingleton<PerformanceManager>.Instance.ResetTime();
	}

	public void Time9()
	{
		Time.timeScale = 0.1f;
		UnitySingleton<PerformanceManager>.Instance.ResetTime();
	}

	private void SetPerformance()
	{
		if (!(Time.timeScale <= 0f))
		{
		}
	}

	public static DateTime GameToRealTime(float? date)
	{
		if (date.HasValue)
		{
			return _refDate.AddHours(date.Value * HoursMultiplier);
		}
		// A null game time gives default(DateTime).
		return default(DateTime);
	}

	public static float RealToGameTime(DateTime date)
	{
		// Inverse of GameToRealTime: 24 hours after the reference date gives 24 / 0.2 = 120.
		return (float)(date - _refDate).TotalHours / HoursMultiplier;
	}

	public static float DeltaTimeInDays => TimeInDays(Time.deltaTime);

	public static float DeltaTimeInYears => Time.deltaTime * GameTimeYearsMultiplier;

	public static float TimeInDays(float deltaTime)
	{
		return deltaTime * GameTimeDaysMultiplier;
	}

	public static string DateToString(DateTime d, bool time = false)
	{
		return d.ToString("dd.MM.yyyy");
	}

	public static string DateToString(float d, bool time = false)
	{
		// The Celsius setting selects day-first dates; otherwise month-first.
		if (GameManager.IsCelsius)
		{
			return GameToRealTime(d).ToString("dd.MM.yyyy");
		}
		return GameToRealTime(d).ToString("M/d/yyyy");
	}

	private void OnDestroy()
	{
		Instance = null;
	}

	public event PropertyChangedEventHandler PropertyChanged;

	private void OnPropertyChanged(string prop)
	{
		if (this.PropertyChanged != null)
		{
			this.PropertyChanged(this, new PropertyChangedEventArgs(prop));
		}
	}
}
