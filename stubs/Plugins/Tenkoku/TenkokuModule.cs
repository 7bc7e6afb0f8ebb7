// Stand-in for Tenkoku Dynamic Sky (Tanuki Digital), namespace Tenkoku.Core: the sky module keeps the time,
// weather and location values the game sets; nothing is drawn.
using UnityEngine;

namespace Tenkoku.Core
{
    public class TenkokuModule : MonoBehaviour
    {
        public int currentYear;
        public int currentMonth;
        public int currentDay;
        public int currentHour;
        public int currentMinute;
        public float setLatitude;
        public float setLongitude;
        public float overallVolume = 1f;
        public bool useLegacyClouds;
        public bool useSunRays;
        public float weather_OvercastAmt;
        public float weather_RainAmt;
        public float weather_SnowAmt;
        public float weather_WindAmt;
        public float weather_WindDir;
        public float weather_FogAmt;
        public float weather_cloudAltoStratusAmt;
        public float weather_cloudCirrusAmt;
        public float weather_cloudCumulusAmt;
        public float weather_cloudSpeed;
        public float weather_lightning;
        public float weather_lightningDir;
        public float weather_lightningRange;
        public float weather_rainbow;
        public float weather_temperature;

        // The sky's reflection probe is re-rendered; nothing is rendered here.
        public void UpdateReflectionProbe()
        {
        }
    }
}
