/*
 * Checks the text forms and state of device models: a weather station with its forecast, a
 * separate weather sensor that reports when it is offline, and an interlocking button list that
 * keeps one current choice and refuses names past its count.
 */
using System;
using System.Collections.Generic;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using Xunit;

namespace SOLNOTEC.Tests
{
	public class DeviceModelTests
	{
		[Fact]
		public void WeatherDeviceForecastAndSensorTexts()
		{
			SOLNOTECWeatherDevice station = new SOLNOTECWeatherDevice
			{
				ID = "ws1", Name = "Roof", hasTemperature = true, temperature = 21,
				hasWind = true, windSpeed = 3, windGust = 5, windDirection = 270, hasUV = true, uv = 7,
				forecast = new List<SOLNOTECWeatherForecast> { new SOLNOTECWeatherForecast { conditions = "Rain", high = 12, low = 4, precipChance = 80 } }
			};
			// With hasHumidity, hasRain and hasLightning unset, each of those parts prints
			// Unsupported, and the forecast part prints only the list's count, 1 here.
			Assert.Equal("ID: ws1, Name: Roof, Temperature: 21, Humidity: Unsupported, Wind: 3 5 270, Rain: Unsupported, Lightning: Unsupported, Forecast: 1", station.ToString());

			station.hasRain = true;
			station.rainToday = 2;
			station.hasLightning = true;
			station.lightningCount = 4;
			station.lightningDistance = 9;
			// Once the flags are set, rain prints a False value before rainToday 2, and lightning
			// prints count 4 then distance 9.
			Assert.EndsWith("Rain: False 2, Lightning: 4 9, Forecast: 1", station.ToString());

			Assert.EndsWith("Conditions: Rain, High: 12, Low: 4, Precipitation: 80", station.forecast[0].ToString());

			SOLNOTECWeatherSensor pool = new SOLNOTECWeatherSensor { id = "s1", name = "Pool", kind = SOLNOTECWeatherSensorKind.temperature, temperature = 18 };
			// isPresent is unset, so the kind is followed by (offline), and the humidity that was
			// never set prints -1.
			Assert.Equal("Id: s1, Name: Pool, Kind: temperature (offline), Temperature: 18, Humidity: -1, Value: 0, Wet: False", pool.ToString());
			pool.isPresent = true;
			Assert.StartsWith("Id: s1, Name: Pool, Kind: temperature, Temperature", pool.ToString());
		}

		[Fact]
		public void InterlockListKeepsOneCurrentChoice()
		{
			List<string> console = new List<string>();
			// Built with the prefix Scene and a count of 3; the first argument is null.
			CPLLCSDKDeviceListInterlock list = new CPLLCSDKDeviceListInterlock(null, new SOLNOTECListButtonsDevice { Name = "Scenes", coverType = "round" }, "Scene", 3);
			list.onConsole = console.Add;
			Assert.Equal("", list.Current);
			list.setMode("Scene 2");
			Assert.Equal("Scene 2", list.Current);
			list.setMode("Scene 3");
			Assert.Equal("Scene 3", list.Current);
			// Scene 4 lies past the count of 3, so Current stays Scene 3 and the refusal appears
			// as the third console line, index 2.
			list.setMode("Scene 4");
			Assert.Equal("Scene 3", list.Current);
			Assert.Contains("'Scenes' setMode('Scene 4", console[2]);
		}
	}
}
