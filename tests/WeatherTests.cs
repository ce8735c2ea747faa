/*
 * Checks the text that a weather station, a forecast period and a sensor give from ToString, with
 * and without readings.
 */
using System;
using System.Globalization;
using SOLNOTEC.BaseClass;
using Xunit;

public class WeatherTests
{
    public WeatherTests()
    {
        // The invariant culture fixes the dot as decimal separator and the month/day/year, 24-hour
        // date format that the expected strings use.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
    }

    [Fact]
    public void A_station_prints_each_reading_that_it_has()
    {
        var station = new SOLNOTECWeatherDevice
        {
            ID = "st1", Name = "Roof",
            hasTemperature = true, temperature = 21.46, hasHumidity = true, humidity = 45,
            hasWind = true, windSpeed = 3.26, windGust = 5, windDirection = 270,
            hasRain = true, isRaining = true, rainToday = 0.35,
            hasLightning = true, lightningCount = 2, lightningDistance = 14,
        };
        station.forecast.Add(new SOLNOTECWeatherForecast());

        // Readings print with one decimal, so 21.46 gives 21.5 and 3.26 gives 3.3, while the day's
        // rain keeps two, 0.35.
        Assert.Equal("SOLNOTECWeatherDevice: ID [st1], Name [Roof], Temperature [21.5], Humidity [45.0], Wind [3.3 gust 5.0 from 270], " +
                     "Rain [True today 0.35], Lightning [2 within 14], Forecast [1]", station.ToString());
    }

    [Fact]
    public void A_station_without_readings_prints_na_and_no_forecast()
    {
        // The has flags are left false, so temperature and wind print n/a even though values are
        // set.
        var station = new SOLNOTECWeatherDevice { temperature = 30, windSpeed = 4 };

        Assert.Equal("SOLNOTECWeatherDevice: ID [], Name [], Temperature [n/a], Humidity [n/a], Wind [n/a], Rain [n/a], Lightning [n/a], Forecast [0]",
                     station.ToString());
    }

    [Fact]
    public void A_forecast_period_and_a_missing_sensor_print_their_lines()
    {
        var day = new SOLNOTECWeatherForecast { date = new DateTime(2026, 7, 1), conditions = "Sunny", high = 24.06, low = 12, precipChance = 30 };
        var sensor = new SOLNOTECWeatherSensor { id = "s2", name = "Pool", temperature = 18.5 };

        Assert.Equal("07/01/2026 00:00:00: Sunny 24.1/12.0, 30%", day.ToString());
        // Nothing marks this sensor present, so it prints NOT PRESENT, and its unset humidity
        // prints -1.
        Assert.Equal("s2 Pool [0], NOT PRESENT: Temperature [18.5], Humidity [-1], Value [0], Wet [False]", sensor.ToString());
    }
}
