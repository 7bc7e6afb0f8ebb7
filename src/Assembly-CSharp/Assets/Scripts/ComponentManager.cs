/*
 * Gives global access through the static Instance to four component references set in the
 * inspector; Awake sets it, OnDestroy clears it.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class ComponentManager : MonoBehaviour {

    public static ComponentManager Instance;
    [SerializeField]
    public AQUAS_Reflection AquasReflection;
    [SerializeField]
    public TenkokuSettings TenkokuSettings;
    [SerializeField]
    public BeautifyEffect.Beautify Beautify;
    [SerializeField]
    public UnityStandardAssets.CinematicEffects.AntiAliasing AntiAliasing;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        Instance = null;
    }

}
