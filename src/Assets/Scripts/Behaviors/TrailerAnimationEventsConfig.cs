/*
 * Holds one trailer preset; negative numbers and empty strings mean leave as is, but Day and
 * CamState default to applied values.
 */
using System;
using UnityEngine;

[Serializable]
public class TrailerAnimationEventsConfig
{
    public int Month = -1;
    public int Day = 1;
    public float SnowAmount = -1f;
    public float SnowAmountSpeed = -1f;
    public string FieldName = "CenterField";
    public float Growth = -1;
    public float GrowthSpeed = -1;
    public bool Cut = false;
    public AnimatorUpdateMode CameraMode = AnimatorUpdateMode.AnimatePhysics;
    public string CamState = "2";
}
