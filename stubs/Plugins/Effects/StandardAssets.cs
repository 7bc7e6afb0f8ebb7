// Stand-in for Unity Standard Assets (Water, legacy Image Effects, Cinematic Image Effects): the components
// keep their modes and switches; nothing is drawn.
using UnityEngine;

namespace UnityStandardAssets.Water
{
    public class Water : MonoBehaviour
    {
        public Assets.Scripts.Models.WaterMode waterMode;
    }
}

namespace UnityStandardAssets.ImageEffects
{
    public class Antialiasing : MonoBehaviour
    {
        public Assets.Scripts.Models.AntialiasingMode mode;
    }

    public class ScreenSpaceAmbientOcclusion : MonoBehaviour
    {
    }
}

namespace UnityStandardAssets.CinematicEffects
{
    public class AntiAliasing : MonoBehaviour
    {
    }
}

// The game's copy of these assets gave their modes a None value and put the enums where QualityManager and
// SettingsModal find them (namespace Assets.Scripts.Models); the other values are the stock assets' modes.
namespace Assets.Scripts.Models
{
    public enum WaterMode
    {
        None,
        Simple,
        Reflective,
        Refractive
    }

    public enum AntialiasingMode
    {
        None,
        FXAA2,
        FXAA3Console,
        FXAA1PresetA,
        FXAA1PresetB,
        NFAA,
        SSAA,
        DLAA
    }
}
