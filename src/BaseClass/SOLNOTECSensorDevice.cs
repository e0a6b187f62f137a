namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// A device that measures, with the readings that most sensors share.
	/// </summary>
	public class SOLNOTECSensorDevice
	{
		public string ID					{ get; set; } = string.Empty;
		public string Name					{ get; set; } = string.Empty;
		public bool hasTemperature			{ get; set; }
		public double temperature			{ get; set; }
		public bool hasHumidity				{ get; set; }
		public double humidity				{ get; set; }
	}

	/// <summary>
	/// A weather alert issued for a station's area.
	/// </summary>
	public class SOLNOTECWeatherAlert
	{
	}

	/// <summary>
	/// What a weather station's sensor reads.
	/// </summary>
	public enum SOLNOTECWeatherSensorKind
	{
		unknown,
		temperature,
		temperatureHumidity,
		soilMoisture,
		leak
	}
}
