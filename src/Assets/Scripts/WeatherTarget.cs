// Written for the port: the Tenkoku weather values that SeasonsManager blends from and to.
// A struct: the manager copies it (source = target) and reads it before the first forecast.
public struct WeatherTarget
{
    public float weather_OvercastAmt;
    public float weather_RainAmt;
    public float weather_lightning;
    public float weather_SnowAmt;
    public float weather_cloudAltoStratusAmt;
    public float weather_cloudCirrusAmt;
    public float weather_cloudCumulusAmt;
    public float weather_rainbow;
    public float weather_WindDir;
    public float weather_WindAmt;
    public float weather_lightningDir;
    public float weather_lightningRange;
    public float fogAmount;
}
