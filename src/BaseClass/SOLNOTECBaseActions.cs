using System;

namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// The base of a platform: the events it reports to its host and the state of its link.
	/// </summary>
	public class SOLNOTECBaseActions : IDisposable
	{
		public Action<string> onConsole;
		public Action<string, Exception> onException;
		/// <summary>
		/// Fires when the platform begins linking.
		/// </summary>
		public Action onBegin;
		public Action<string> onError;
		public Action<SOLNOTECApplianceDevice> onAdd;
		public Action<SOLNOTECApplianceDevice> onUpdate;

		public bool isLinked				{ get; set; }
		public bool isOnline				{ get; set; }
		/// <summary>
		/// Seconds between polls; the host may change it before linking.
		/// </summary>
		public int pollingSeconds			{ get; set; } = 60;

		public virtual void Dispose()
		{
			isLinked = false;
			isOnline = false;
		}
	}
}
