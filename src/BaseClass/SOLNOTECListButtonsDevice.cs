namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// A device whose buttons are shown as a list.
	/// </summary>
	public class SOLNOTECListButtonsDevice
	{
		public string Name					{ get; set; } = string.Empty;
		/// <summary>
		/// How the buttons of its list look.
		/// </summary>
		public string coverType				{ get; set; } = string.Empty;
	}
}
