using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// SDK device – list/button device backed by CPLLCSDKExtensionUIListInterlock.
    /// </summary>
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        /// <summary>
        /// Forwards everything to the base; the item count defaults to 10 when the caller gives
        /// none.
        /// </summary>
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
            : base(owner, device, item, number)
        {
        }

        /// <summary>
        /// Overridden so the base list is always an interlock list, which is what Current and
        /// setMode cast to.
        /// </summary>
        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKDeviceListInterlock:{0} NEW LIST CREATED FOR ITEM {1} WITH {2} NUMBER OF ITEMS", this.DeviceBridge().Name, item, number));
            return new CPLLCSDKExtensionUIListInterlock(owner(), templateItem().coverType, 100, item, number);
        }

        /// <summary>
        /// Current selection of the interlock list, or an empty string.
        /// </summary>
        public string Current
        {
            get
            {
                // Yields an empty string when the list is null or not an interlock list, so
                // callers never get null.
                return (this._list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;
            }
        }

        /// <summary>
        /// Passes the mode on to the interlock list.
        /// </summary>
        public void setMode(string mode)
        {
            // If the list is not an interlock list the mode is still logged but not applied.
            onConsole?.Invoke("CPLLCSDKDeviceListInterlock: '" + this.DeviceBridge().Name + "' setMode('" + mode);
            (this._list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
