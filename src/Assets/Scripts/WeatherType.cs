// Written for the port: weather and seasons. The weather's name is also its icon
// ("WeatherIcons/<name>") and a console argument; saves store the int value.
public enum WeatherType
{
    ClearSky,
    Cloudy,
    Rainy,
    Storm,
    Rainbow,
    Snowy,
    Drought
}

// In the order of TimeManager's seasons wheel.
public enum Season
{
    Spring,
    Summer,
    Fall,
    Winter
}
