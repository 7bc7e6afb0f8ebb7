/*
 * Provides animation-event entry points that set up trailer shots. SetConfig applies one preset
 * from Configs. Each value is used unless it is negative or empty, and it goes to the time helper,
 * field scripts, renderers, camera animator or snow. The reflection probe is then refreshed a
 * frame and a second later. Field methods act on children whose names contain FieldName.
 */
using UnityEngine;
using System.Collections;
using Assets.Scripts;
using Tenkoku.Core;

public class TrailerAnimationEvents : MonoBehaviour {
    public TimeDevelopementHelper TimeDevelopementHelper;
    public TrailerAnimationEventsConfig[] Configs;
    public TenkokuModule Tenkoku;
    public string FieldName = "CenterField";
    public StillFrameRenderer Renderer;
    public Animator CameraAnimator;

    public void SetConfig(int id)
    {
        // Ids past the end are ignored.
        if (Configs.Length  <= id)
        {
            return;
        }

        var conf = Configs[id];
        
        if (conf.Month >= 0)
        {
            SetMonth(conf.Month);
        }

        // Config Day defaults to 1, so the day is set unless a preset gives a negative value.
        if (conf.Day >= 0)
        {
            TimeDevelopementHelper.Day = conf.Day;
        }
        
        // FieldName is assigned before growth and cut, so those steps act on the new field.
        if (!string.IsNullOrEmpty(conf.FieldName))
        {
            FieldName = conf.FieldName;
        }
        if (conf.Growth >= 0)
        {
            SetFieldGrowth(conf.Growth);
        }
        
        if (conf.GrowthSpeed >= 0)
        {
            SetFieldAnimation(conf.GrowthSpeed);
        }

        if (conf.Cut)
        {
            SetFieldCut();
        }

        if (!string.IsNullOrEmpty(conf.CamState))
        {
            SetCam(conf.CamState);
        }
        
        if (conf.SnowAmount >= 0)
        {
            SetSnowCurrent(conf.SnowAmount, conf.SnowAmountSpeed);
        }

        // The camera update mode is applied by every preset, unlike the optional values.
        CameraAnimator.updateMode = conf.CameraMode;
        
        StartCoroutine(UpdateRP());
    }

    /// <summary>
    /// The delay lets scene changes take effect before the probe is re-rendered.
    /// </summary>
    private IEnumerator UpdateRP()
    {
        yield return new WaitForEndOfFrame();
        yield return new WaitForSeconds(1.0f);
        UpdateRefelectionProbe();
    }

    public void SetMonth(int month)
    {
        TimeDevelopementHelper.Month = month;
    }

    public void SetSnowCurrent(float amount, float speed)
    {
        TimeDevelopementHelper.SnowAmount = amount;
        TimeDevelopementHelper.SnowingSpeedPerFrame = speed;

        TimeDevelopementHelper.OverrideSnow = true;

    }

    public void UpdateRefelectionProbe()
    {
        Tenkoku.UpdateReflectionProbe();
    }

    public void SetRenderSubDirectory(string dir)
    {
        // Trims backslashes from both ends and restarts frame numbering.
        Renderer.SubDirectory = dir.Trim('\\');
        Renderer.curFrame = 0;
    }

    public void SetFieldGrowth(float value)
    {
        // Resets _ClipY to 1 to undo any cut, then passes growth to the FieldScripts as a single
        // step.
        var gos = this.gameObject.FindChildrenWithNameContains(false, true, FieldName);
        foreach (var go in gos)
        {
            var pcs = go.GetComponentsInChildren<MeshRenderer>();
            foreach (var pc in pcs)
            {
                var block = new MaterialPropertyBlock();
                pc.GetPropertyBlock(block);
                block.SetFloat("_ClipY", 1f);
                pc.SetPropertyBlock(block);
            }
        }

        var fss = this.gameObject.FindChildrenWithNameContains(false, true, FieldName);
        foreach (var fs in fss)
        {
            var scr = fs.GetComponent<FieldScript>();
            if (scr != null)
            {
                scr.Growth = value;
                // A rate of 0 makes FieldScript apply Growth once and clear its flag.
                scr.GrowthPerFrame = 0;
                scr.ActionSetGrowth = true;
            }
        }
    }

    public void SetFieldAnimation(float speedPerFrame)
    {
        var fss = this.gameObject.FindChildrenWithNameContains(false, true, FieldName);
        foreach (var fs in fss)
        {
            var scr = fs.GetComponent<FieldScript>();
            if (scr != null)
            {
                // A nonzero rate keeps growth changing every frame until it clamps at 0 or 1.
                scr.GrowthPerFrame = speedPerFrame;
                scr.ActionSetGrowth = true;
            }
        }
    }

    public void SetFieldCut()
    {
        var gos = this.gameObject.FindChildrenWithNameContains(false, true, FieldName);
        foreach (var go in gos)
        {
            var pcs = go.GetComponentsInChildren<MeshRenderer>();
            foreach (var pc in pcs)
            {
                var block = new MaterialPropertyBlock();
                pc.GetPropertyBlock(block);
                // 0.3 is the cut height StaffDrivingScript also uses.
                block.SetFloat("_ClipY", 0.3f);
                pc.SetPropertyBlock(block);
            }
        }
    }

    public void SetCam(string state)
    {
        CameraAnimator.SetTrigger(state);
    }

    public void QuitApp()
    {
        Application.Quit();
    }
}
