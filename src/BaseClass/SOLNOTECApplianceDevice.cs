using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// The state an appliance can be in.
	/// </summary>
	public enum SOLNOTECApplianceStatus
	{
		unknown,
		offline,
		idle,
		running,
		paused,
		finished
	}

	/// <summary>
	/// A command an appliance offers, such as pause or return to dock.
	/// </summary>
	public class SOLNOTECApplianceCommand
	{
		public string id					{ get; set; } = string.Empty;
		public string name					{ get; set; } = string.Empty;
		public bool enabled					{ get; set; }
	}

	/// <summary>
	/// A setting of an appliance with a fixed list of choices, such as the suction level.
	/// </summary>
	public class SOLNOTECApplianceMode
	{
		public string id					{ get; set; } = string.Empty;
		public string name					{ get; set; } = string.Empty;
		public List<string> choices			{ get; set; } = new List<string>();
		/// <summary>
		/// The choice in force.
		/// </summary>
		public string value					{ get; set; } = string.Empty;
		public bool enabled					{ get; set; }

		public override string ToString()
		{
			return id + "=" + value;
		}
	}

	/// <summary>
	/// An appliance: its identity, its programs, commands and modes, and the state it reports.
	/// </summary>
	public abstract class SOLNOTECApplianceDevice
	{
		public string ID					{ get; set; } = string.Empty;
		public string Name					{ get; set; } = string.Empty;
		public string Manufacturer			{ get; set; } = string.Empty;
		public string Model					{ get; set; } = string.Empty;
		public string SerialNumber			{ get; set; } = string.Empty;
		public string applianceType			{ get; set; } = string.Empty;

		public bool isAvailable				{ get; set; }
		public bool hasStart				{ get; set; }
		public bool hasStop					{ get; set; }
		public bool canStart				{ get; set; }
		public bool canStop					{ get; set; }
		public bool canControl				{ get; set; }

		/// <summary>
		/// The programs that setProgram accepts, and the one selected.
		/// </summary>
		public List<string> programs		{ get; set; } = new List<string>();
		public string program				{ get; set; } = string.Empty;

		public List<SOLNOTECApplianceCommand> commands	{ get; set; } = new List<SOLNOTECApplianceCommand>();
		public List<SOLNOTECApplianceMode> modes		{ get; set; } = new List<SOLNOTECApplianceMode>();

		public SOLNOTECApplianceStatus status	{ get; set; } = SOLNOTECApplianceStatus.unknown;
		public string statusText			{ get; set; } = string.Empty;
		/// <summary>
		/// Every alert the appliance can raise, the last one raised and when.
		/// </summary>
		public List<string> alerts			{ get; set; } = new List<string>();
		public string lastAlert				{ get; set; } = string.Empty;
		public DateTime lastAlertTime		{ get; set; } = DateTime.MinValue;
		/// <summary>
		/// Lines of further information, such as the battery level.
		/// </summary>
		public List<string> details			{ get; set; } = new List<string>();
		public DateTime lastSeen			{ get; set; } = DateTime.MinValue;

		public Action<string> onConsole;
		public Action<string, Exception> onException;

		public abstract void setStart();
		public abstract void setStop();
		public abstract void setProgram(string name);
		public abstract void setCommand(string id);
		public abstract void setMode(string id, string choice);
	}
}
