/*
 * Holds the latest readings of a weather device, adding wind, rain, UV, solar, lightning and
 * battery values to those of SOLNOTECSensorDevice, plus lists of day forecasts, alerts and child
 * sensors. Each group of readings has a has-flag next to it. The setters never check or change
 * that flag; the flags only matter to whoever reads the object and to ToString, which prints
 * "Unsupported" in place of a group whose flag is false. SOLNOTECWeatherForecast and
 * SOLNOTECWeatherSensor are plain value holders kept in the device's lists.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// A weather device such as a weather station. Holds the current conditions and, where the device
	/// has them, a forecast, alerts and child sensors.
	/// </summary>
	public class SOLNOTECWeatherDevice : SOLNOTECSensorDevice
	{
		/// <summary>
		/// Gates windSpeed, windGust and windDirection in ToString. Setting a wind value does not
		/// set this flag, so a caller that fills in wind data must also set it, or the values are
		/// printed as Unsupported.
		/// </summary>
		private bool _hasWind;
		private double _windSpeed;
		private double _windGust;
		private double _windLull;
		private long _windDirection;
		/// <summary>
		/// Gates isRaining and rainToday in ToString; rainRate is stored but never printed.
		/// </summary>
		private bool _hasRain;
		private bool _isRaining;
		private double _rainRate;
		private double _rainToday;
		/// <summary>
		/// The UV, solar radiation and battery flags are not read anywhere in this file; they only
		/// tell callers which of those values to trust.
		/// </summary>
		private bool _hasUV;
		private double _uv;
		private bool _hasSolarRadiation;
		private long _solarRadiation;
		private bool _hasLightning;
		private long _lightningDistance;
		private long _lightningCount;
		private bool _hasBattery;
		private double _batteryVolts;
		private bool _hasForecast;
		/// <summary>
		/// Unset times start at DateTime.MinValue rather than null; this applies to _lightningTime,
		/// _updated and each forecast's _date.
		/// </summary>
		private DateTime _lightningTime = DateTime.MinValue;
		private string _conditions = string.Empty;

		/// <summary>
		/// Starts as an empty list so that ToString can read forecast.Count on a new object. The
		/// setter accepts null, and ToString then throws, so callers must assign a list.
		/// </summary>
		private List<SOLNOTECWeatherForecast> _forecast = new List<SOLNOTECWeatherForecast>();

		private DateTime _updated = DateTime.MinValue;
		/// <summary>
		/// hasAlerts and hasSensors are separate from the lists they describe. The alerts and
		/// sensors lists always exist and may be non-empty while the flag is false.
		/// </summary>
		private bool _hasAlerts;

		private List<SOLNOTECWeatherAlert> _alerts = new List<SOLNOTECWeatherAlert>();

		private bool _hasSensors;

		private List<SOLNOTECWeatherSensor> _sensors = new List<SOLNOTECWeatherSensor>();
		private bool _isStationPressure;
		private bool _hasElevation;
		private double _elevation;

		public bool hasWind
		{
			get { return _hasWind; }
			set { _hasWind = value; }
		}

		public double windSpeed
		{
			get { return _windSpeed; }
			set { _windSpeed = value; }
		}

		public double windGust
		{
			get { return _windGust; }
			set { _windGust = value; }
		}

		public double windLull
		{
			get { return _windLull; }
			set { _windLull = value; }
		}

		public long windDirection
		{
			get { return _windDirection; }
			set { _windDirection = value; }
		}

		public bool hasRain
		{
			get { return _hasRain; }
			set { _hasRain = value; }
		}

		public bool isRaining
		{
			get { return _isRaining; }
			set { _isRaining = value; }
		}

		public double rainRate
		{
			get { return _rainRate; }
			set { _rainRate = value; }
		}

		public double rainToday
		{
			get { return _rainToday; }
			set { _rainToday = value; }
		}

		public bool hasUV
		{
			get { return _hasUV; }
			set { _hasUV = value; }
		}

		public double uv
		{
			get { return _uv; }
			set { _uv = value; }
		}

		public bool hasSolarRadiation
		{
			get { return _hasSolarRadiation; }
			set { _hasSolarRadiation = value; }
		}

		public long solarRadiation
		{
			get { return _solarRadiation; }
			set { _solarRadiation = value; }
		}

		public bool hasLightning
		{
			get { return _hasLightning; }
			set { _hasLightning = value; }
		}

		/// <summary>
		/// Distance to the most recent lightning strike.
		/// </summary>
		public long lightningDistance
		{
			get { return _lightningDistance; }
			set { _lightningDistance = value; }
		}

		public long lightningCount
		{
			get { return _lightningCount; }
			set { _lightningCount = value; }
		}

		public DateTime lightningTime
		{
			get { return _lightningTime; }
			set { _lightningTime = value; }
		}

		public bool hasBattery
		{
			get { return _hasBattery; }
			set { _hasBattery = value; }
		}

		public double batteryVolts
		{
			get { return _batteryVolts; }
			set { _batteryVolts = value; }
		}

		public bool hasForecast
		{
			get { return _hasForecast; }
			set { _hasForecast = value; }
		}

		public string conditions
		{
			get { return _conditions; }
			set { _conditions = value; }
		}

		public List<SOLNOTECWeatherForecast> forecast
		{
			get { return _forecast; }
			set { _forecast = value; }
		}

		public DateTime updated
		{
			get { return _updated; }
			set { _updated = value; }
		}

		public bool hasAlerts
		{
			get { return _hasAlerts; }
			set { _hasAlerts = value; }
		}

		public List<SOLNOTECWeatherAlert> alerts
		{
			get { return _alerts; }
			set { _alerts = value; }
		}

		public bool hasSensors
		{
			get { return _hasSensors; }
			set { _hasSensors = value; }
		}

		public List<SOLNOTECWeatherSensor> sensors
		{
			get { return _sensors; }
			set { _sensors = value; }
		}

		public bool isStationPressure
		{
			get { return _isStationPressure; }
			set { _isStationPressure = value; }
		}

		public bool hasElevation
		{
			get { return _hasElevation; }
			set { _hasElevation = value; }
		}

		public double elevation
		{
			get { return _elevation; }
			set { _elevation = value; }
		}

		public override string ToString()
		{
			// Readings come in a fixed order, and culture-dependent number formatting comes from
			// string.Format. For example, hasWind true with windSpeed 3.5, windGust 6 and
			// windDirection 270 gives "Wind: 3.5 6 270"; windLull is left out. Lightning prints
			// the count before the distance. The forecast count is printed even when hasForecast
			// is false.
			return "ID: " + ID + ", Name: " + Name
				+ ", Temperature: " + (hasTemperature ? string.Format("{0}", temperature) : "Unsupported")
				+ ", Humidity: " + (hasHumidity ? string.Format("{0}", humidity) : "Unsupported")
				+ ", Wind: " + (hasWind ? string.Format("{0} {1} {2}", windSpeed, windGust, windDirection) : "Unsupported")
				+ ", Rain: " + (hasRain ? string.Format("{0} {1}", isRaining, rainToday) : "Unsupported")
				+ ", Lightning: " + string.Format("{0}, Forecast: {1}",
					(hasLightning ? string.Format("{0} {1}", lightningCount, lightningDistance) : "Unsupported"),
					forecast.Count);
		}
	}

	/// <summary>
	/// One day of a weather forecast.
	/// </summary>
	public class SOLNOTECWeatherForecast
	{
		private DateTime _date = DateTime.MinValue;
		private string _conditions = string.Empty;
		private string _icon = string.Empty;
		private double _high;
		private double _low;

		private long _precipChance;

		public DateTime date
		{
			get { return _date; }
			set { _date = value; }
		}

		public string conditions
		{
			get { return _conditions; }
			set { _conditions = value; }
		}

		public string icon
		{
			get { return _icon; }
			set { _icon = value; }
		}

		/// <summary>
		/// Forecast high temperature.
		/// </summary>
		public double high
		{
			get { return _high; }
			set { _high = value; }
		}

		/// <summary>
		/// Forecast low temperature.
		/// </summary>
		public double low
		{
			get { return _low; }
			set { _low = value; }
		}

		/// <summary>
		/// Chance of precipitation.
		/// </summary>
		public long precipChance
		{
			get { return _precipChance; }
			set { _precipChance = value; }
		}

		public override string ToString()
		{
			// The date uses the current culture's default DateTime format, so an unset forecast
			// shows DateTime.MinValue; the icon is not printed.
			return string.Format("Date: {0}, Conditions: {1}, High: {2}, Low: {3}, Precipitation: {4}",
				date, conditions, high, low, precipChance);
		}
	}

	/// <summary>
	/// A sensor that belongs to a weather station.
	/// </summary>
	public class SOLNOTECWeatherSensor
	{
		private string _id = string.Empty;
		private string _name = string.Empty;
		private SOLNOTECWeatherSensorKind _kind;
		private bool _isPresent;
		private double _temperature;

		/// <summary>
		/// Starts at -1 rather than 0, unlike the other numeric fields, so a sensor never given a
		/// humidity reports -1 and ToString prints "Humidity: -1".
		/// </summary>
		private long _humidity = -1;
		private double _value;
		private bool _isWet;

		/// <summary>
		/// Identifier of the sensor within its station.
		/// </summary>
		public string id
		{
			get { return _id; }
			set { _id = value; }
		}

		public string name
		{
			get { return _name; }
			set { _name = value; }
		}

		public SOLNOTECWeatherSensorKind kind
		{
			get { return _kind; }
			set { _kind = value; }
		}

		/// <summary>
		/// True when the sensor is linked to its station.
		/// </summary>
		public bool isPresent
		{
			get { return _isPresent; }
			set { _isPresent = value; }
		}

		public double temperature
		{
			get { return _temperature; }
			set { _temperature = value; }
		}

		public long humidity
		{
			get { return _humidity; }
			set { _humidity = value; }
		}

		/// <summary>
		/// Reading of the sensor.
		/// </summary>
		public double value
		{
			get { return _value; }
			set { _value = value; }
		}

		public bool isWet
		{
			get { return _isWet; }
			set { _isWet = value; }
		}

		public override string ToString()
		{
			// When isPresent is false, " (offline)" is appended directly after the kind with no
			// comma, as in "Kind: <kind> (offline), Temperature: …". Every other field is printed
			// whatever the sensor's kind.
			return string.Format("Id: {0}, Name: {1}, Kind: {2}{3}, Temperature: {4}, Humidity: {5}, Value: {6}, Wet: {7}",
				id, name, kind, isPresent ? string.Empty : " (offline)", temperature, humidity, value, isWet);
		}
	}
}
