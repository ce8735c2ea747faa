/*
 * Holds weather-station readings as plain settable properties, with no parsing or polling of its
 * own. Each group of conditions pairs a has-flag with its values: the flag says whether the
 * station supplies that group, and the value keeps its default until something sets it. ToString
 * reads the wind, rain and lightning flags here, plus the temperature and humidity flags from the
 * base sensor class, to print either the values or "n/a". Forecast periods, extra sensors and
 * alerts are held in lists that start empty rather than null, so callers can add to them or count
 * them right away.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{

  //  A generic weather device abstraction for weather stations and similar.  Carries current conditions,
  //  a forecast, additional sensors and alerts.

  public class SOLNOTECWeatherDevice : SOLNOTECSensorDevice
  {
    public SOLNOTECWeatherDevice() { }

    #region Conditions

    //  Wind.

    private bool _hasWind = false;
    /// <summary>
    /// Only ToString reads this flag here: when it is false, the wind readings are printed as "n/a"
    /// whatever values they hold.
    /// </summary>
    public bool hasWind { get { return _hasWind; } set { _hasWind = value; } }

    private double _windSpeed = 0.0;
    public double windSpeed { get { return _windSpeed; } set { _windSpeed = value; } }

    private double _windGust = 0.0;
    public double windGust { get { return _windGust; } set { _windGust = value; } }

    private double _windLull = 0.0;
    public double windLull { get { return _windLull; } set { _windLull = value; } }

    private long _windDirection = 0;
    /// <summary>
    /// Stored as a whole number and printed as is, with no decimals, after "from" in ToString.
    /// </summary>
    public long windDirection { get { return _windDirection; } set { _windDirection = value; } }

    //  Rainfall.

    private bool _hasRain = false;
    public bool hasRain { get { return _hasRain; } set { _hasRain = value; } }

    private bool _isRaining = false;
    /// <summary>
    /// ToString prints this as True or False, followed by rainToday to two decimals; for example
    /// "True today 0.35".
    /// </summary>
    public bool isRaining { get { return _isRaining; } set { _isRaining = value; } }

    private double _rainRate = 0.0;
    public double rainRate { get { return _rainRate; } set { _rainRate = value; } }

    private double _rainToday = 0.0;
    public double rainToday { get { return _rainToday; } set { _rainToday = value; } }

    //  UV.

    private bool _hasUV = false;
    public bool hasUV { get { return _hasUV; } set { _hasUV = value; } }

    private double _uv = 0.0;
    public double uv { get { return _uv; } set { _uv = value; } }

    //  Solar radiation.

    private bool _hasSolarRadiation = false;
    public bool hasSolarRadiation { get { return _hasSolarRadiation; } set { _hasSolarRadiation = value; } }

    private long _solarRadiation = 0;
    public long solarRadiation { get { return _solarRadiation; } set { _solarRadiation = value; } }

    //  Lightning.

    private bool _hasLightning = false;
    public bool hasLightning { get { return _hasLightning; } set { _hasLightning = value; } }

    private long _lightningDistance = 0;
    public long lightningDistance { get { return _lightningDistance; } set { _lightningDistance = value; } }

    private long _lightningCount = 0;
    public long lightningCount { get { return _lightningCount; } set { _lightningCount = value; } }

    /// <summary>
    /// Stays at DateTime.MinValue until it is assigned, in the same way that updated marks a value
    /// that was never set.
    /// </summary>
    private DateTime _lightningTime = DateTime.MinValue;
    public DateTime lightningTime { get { return _lightningTime; } set { _lightningTime = value; } }

    //  Hub battery.

    private bool _hasBattery = false;
    public bool hasBattery { get { return _hasBattery; } set { _hasBattery = value; } }

    private double _batteryVolts = 0.0;
    public double batteryVolts { get { return _batteryVolts; } set { _batteryVolts = value; } }

    //  The forecast.

    private bool _hasForecast = false;
    /// <summary>
    /// ToString does not look at this flag: it always prints the number of entries in forecast, so
    /// a station with no forecast shows "Forecast [0]".
    /// </summary>
    public bool hasForecast { get { return _hasForecast; } set { _hasForecast = value; } }

    //  The overall conditions summary.

    private string _conditions = string.Empty;
    public string conditions { get { return _conditions; } set { _conditions = value; } }

    /// <summary>
    /// Created empty with the object and replaced only through the setter, so Count and Add work on
    /// a new instance.
    /// </summary>
    private List<SOLNOTECWeatherForecast> _forecast = new List<SOLNOTECWeatherForecast>();
    public List<SOLNOTECWeatherForecast> forecast { get { return _forecast; } set { _forecast = value; } }

    //  When the conditions were last updated, DateTime.MinValue if never.

    private DateTime _updated = DateTime.MinValue;
    public DateTime updated { get { return _updated; } set { _updated = value; } }

    //  Alerts.

    private bool _hasAlerts = false;
    public bool hasAlerts { get { return _hasAlerts; } set { _hasAlerts = value; } }

    private List<SOLNOTECWeatherAlert> _alerts = new List<SOLNOTECWeatherAlert>();
    public List<SOLNOTECWeatherAlert> alerts { get { return _alerts; } set { _alerts = value; } }

    //  Sensors.

    private bool _hasSensors = false;
    public bool hasSensors { get { return _hasSensors; } set { _hasSensors = value; } }

    private List<SOLNOTECWeatherSensor> _sensors = new List<SOLNOTECWeatherSensor>();
    public List<SOLNOTECWeatherSensor> sensors { get { return _sensors; } set { _sensors = value; } }

    //  Pressure and elevation.

    private bool _isStationPressure = false;
    public bool isStationPressure { get { return _isStationPressure; } set { _isStationPressure = value; } }

    private bool _hasElevation = false;
    public bool hasElevation { get { return _hasElevation; } set { _hasElevation = value; } }

    private double _elevation = 0.0;
    public double elevation { get { return _elevation; } set { _elevation = value; } }

    #endregion

    /// <summary>
    /// Builds one summary line, and each group whose flag is false shows "n/a". For example,
    /// temperature 21.46 with hasTemperature set prints "Temperature [21.5]", wind 3.25 gusting 5
    /// from 270 prints "Wind [3.3 gust 5.0 from 270]", and lightning 2 at 14 prints "Lightning [2
    /// within 14]".
    /// </summary>
    public override string ToString()
    {
      return "SOLNOTECWeatherDevice: ID [" + ID + "], Name [" + Name + "], Temperature [" +
             (hasTemperature ? string.Format("{0:F1}", temperature) : "n/a") + "], Humidity [" +
             (hasHumidity ? string.Format("{0:F1}", humidity) : "n/a") + "], Wind [" +
             (hasWind ? string.Format("{0:F1} gust {1:F1} from {2}", windSpeed, windGust, windDirection) : "n/a") + "], Rain [" +
             (hasRain ? string.Format("{0} today {1:F2}", isRaining, rainToday) : "n/a") + "], Lightning [" +
             (hasLightning ? string.Format("{0} within {1}", lightningCount, lightningDistance) : "n/a") + "], Forecast [" + forecast.Count + "]";
    }
  }


  //  A single forecast period.

  public class SOLNOTECWeatherForecast
  {
    /// <summary>
    /// Stays DateTime.MinValue unless set, and ToString prints it with the current culture's
    /// default date format.
    /// </summary>
    private DateTime _date = DateTime.MinValue;
    public DateTime date { get { return _date; } set { _date = value; } }

    private string _conditions = string.Empty;
    public string conditions { get { return _conditions; } set { _conditions = value; } }

    private string _icon = string.Empty;
    public string icon { get { return _icon; } set { _icon = value; } }

    private double _high = 0.0;
    public double high { get { return _high; } set { _high = value; } }

    private double _low = 0.0;
    public double low { get { return _low; } set { _low = value; } }

    /// <summary>
    /// Stored as a whole number and printed with a trailing "%", so 40 shows as "40%".
    /// </summary>
    private long _precipChance = 0;
    public long precipChance { get { return _precipChance; } set { _precipChance = value; } }

    public override string ToString()
    {
      // High and low are printed to one decimal; for example high 24.06, low 12 and chance 30
      // print "...: Sunny 24.1/12.0, 30%" after the date.
      return string.Format("{0}: {1} {2:F1}/{3:F1}, {4}%", date, conditions, high, low, precipChance);
    }
  }


  //  An additional sensor of a weather station.

  public class SOLNOTECWeatherSensor
  {
    private string _id = string.Empty;
    public string id { get { return _id; } set { _id = value; } }

    private string _name = string.Empty;
    public string name { get { return _name; } set { _name = value; } }

    /// <summary>
    /// Not initialised here, so until it is set it holds the default (zero) value of its enum type.
    /// </summary>
    private SOLNOTECWeatherSensorKind _kind;
    public SOLNOTECWeatherSensorKind kind { get { return _kind; } set { _kind = value; } }

    private bool _isPresent = false;
    public bool isPresent { get { return _isPresent; } set { _isPresent = value; } }

    private double _temperature = 0.0;
    public double temperature { get { return _temperature; } set { _temperature = value; } }

    /// <summary>
    /// Starts at -1 rather than 0, unlike the other numeric readings in this class, and ToString
    /// prints it unchanged.
    /// </summary>
    private long _humidity = -1L;
    public long humidity { get { return _humidity; } set { _humidity = value; } }

    private double _value = 0.0;
    public double value { get { return _value; } set { _value = value; } }

    private bool _isWet = false;
    public bool isWet { get { return _isWet; } set { _isWet = value; } }

    public override string ToString()
    {
      // A sensor that is not present gets ", NOT PRESENT" after its bracketed kind; all of its
      // readings are still printed as stored.
      return string.Format("{0} {1} [{2}]{3}: Temperature [{4}], Humidity [{5}], Value [{6}], Wet [{7}]",
        id, name, kind, isPresent ? string.Empty : ", NOT PRESENT", temperature, humidity, value, isWet);
    }
  }

}
