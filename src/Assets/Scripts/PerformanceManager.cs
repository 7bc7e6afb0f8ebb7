/*
 * Unity singleton component that holds a rain-fog particle system reference for other code to
 * assign or read.
 */
using UnityEngine;

public class PerformanceManager : UnitySingleton<PerformanceManager>
{
    public ParticleSystem TenkokuRainFog;

    public void Start()
    {
        
    }

    public void Update()
    {
        
    }

    public void ResetTime()
    {
     
    }


}
