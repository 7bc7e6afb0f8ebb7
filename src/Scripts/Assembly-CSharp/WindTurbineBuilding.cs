/*
 * Drives a wind turbine building that reads the weather's wind amount every frame, sends a clamped
 * speed to its Animator and adds generated energy to kWh. The total is saved and restored through
 * the serializable model, and finishing construction sets an achievement before the base handling.
 */
using System.Collections;
using UnityEngine;

public class WindTurbineBuilding : Building
{
    private Animator _animator;
    public float kWh;
    public float kW = 1f;

    public void Start()
    {
        base.Start();
        // Selector instances stop here, so they get no animator, no generation and keep their
        // building type.
        if (IsSelector)
        {
            return;
        }

        _animator = GetComponent<Animator>();

        StartCoroutine(WindUpdate());
        BuildingType = global::BuildingType.Electric;
    }

    private IEnumerator WindUpdate()
    {
        while (true)
        {
            float windSpeed = SeasonsManager.Instance.Tenkoku.weather_WindAmt;
            windSpeed *= 3f;
            // Example: wind 0.1 gives 0.3, wind 0.2 gives 0.6 capped to 0.45, and calm wind still
            // gives 0.03, so the turbine never stops.
            windSpeed = Mathf.Clamp(windSpeed, 0.03f, 0.45f);
            if (_animator != null)
            {
                _animator.SetFloat("WindSpeed", windSpeed);
            }
            // Example: speed 0.3, deltaTime 0.02, timeScale 1, multiplier 1 and kW 1 add
            // 0.3×0.02×500×20 = 60.
            kWh += windSpeed*Time.deltaTime*Time.timeScale/TimeManager.GameTimeMultiplier*500f*kW*20f;
            yield return null;
        }
    }

    public override SerializableModel GetModel()
    {
        var model = new WindturbineBuildingSerializableModel(kWh, base.GetModel() as BuildingSerializableModel);
        return model;
    }

    public override void LoadModel(SerializableModel model)
    {
        var windturbineBuildingSerializableModel = model as WindturbineBuildingSerializableModel;
        // A model of another type leaves kWh unchanged, but the base load still runs.
        if (windturbineBuildingSerializableModel != null)
            kWh = windturbineBuildingSerializableModel.KwH;
        base.LoadModel(model);
    }

    protected override void BuildCompleted()
    {
        SteamHelper.AchievementSet("achievement8");
        base.BuildCompleted();
    }

    public override void ShowModal()
    {
        if (ModalActive)
        {
            return;
        }

        var modal = Instantiate(Resources.Load<WindTurbineBuildingModal>("HUD/WindTurbineBuildingModal"));
        modal.Show(this);
    }
}
