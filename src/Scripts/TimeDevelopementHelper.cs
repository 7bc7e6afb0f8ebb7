/*
 * When DisableDynamicTime is false, copies the running game time into the inspector date fields
 * each frame. When it is true, those fields set the game time instead, daytime is enabled, the
 * snow override is applied, and SeasonsManager is updated by hand.
 */
using Assets.Scripts;
using System;
using Tenkoku.Core;
using UnityEngine;

public class TimeDevelopementHelper : MonoBehaviour
{
    public bool DisableDynamicTime;
    [Range(2000, 2020)]
    public int Year = 2017;
    [Range(1, 12)]
    public int Month = 3;
    [Range(1, 31)]
    public int Day = 1;
    [Range(0, 23)]
    public int Hour = 12;
    [Range(0, 59)]
    public int Minutes = 30;
    /// <summary>
    /// The range limits only the inspector; the value keeps growing by SnowingSpeedPerFrame each
    /// override frame.
    /// </summary>
    [Range(0, 1)]
    public float SnowAmount;
    [Range(0, 1)]
    public float SnowingSpeedPerFrame;
    public bool OverrideSnow;
    
    public void QuitApp()
    {
        Application.Quit();
    }

    void Start()
    {

    }

    public void Update()
    {
        TimeManager.Instance.UpdateTime = !DisableDynamicTime;

        var utcTime = TimeManager.GameToRealTime(TimeManager.Instance.GameTime);
     
        // A Year of 0 also takes the copy path, which refills the fields from the game clock.
        if (!DisableDynamicTime || Year == 0)
        {
            Year = utcTime.Year;
            Month = utcTime.Month;
            Day = utcTime.Day;
            Hour = utcTime.Hour;
            Minutes = utcTime.Minute;
        }
        else
        {

            // An impossible date such as 31 April makes the DateTime constructor throw.
            utcTime = new DateTime(Year, Month, Day, Hour, Minutes, 0);
            TimeManager.Instance.GameTime = TimeManager.RealToGameTime(utcTime);

            SeasonsManager.Instance.EnableDayTime = true;
            if (SeasonsManager.Instance.Tenkoku == null)
                SeasonsManager.Instance.Tenkoku = FindObjectOfType<TenkokuModule>();

            if (OverrideSnow)
                SeasonsManager.Instance.Snow = SnowAmount;

            // The snow value was applied before this increment, so the new amount takes effect on
            // the next frame.
            SnowAmount += SnowingSpeedPerFrame;
   

            SeasonsManager.Instance.Update();

        }
    }
}
