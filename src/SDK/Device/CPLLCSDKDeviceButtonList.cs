using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// SDK device – a device's buttons shown as a list of buttons.
    /// </summary>
    public class CPLLCSDKDeviceButtonList
    {
        private readonly ICPLLCOwner _owner;
        private readonly SOLNOTECListButtonsDevice _device;

        /// <summary>
        /// The list, made by newList.
        /// </summary>
        protected CPLLCSDKExtensionUIButtonList _list;

        public Action<string> onConsole;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            this._owner = owner;
            this._device = device;
            this._list = this.newList(item, number);
        }

        /// <summary>
        /// Makes the list of number buttons for item; a subclass makes a list of its own kind.
        /// </summary>
        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(this.owner(), this.templateItem().coverType, 100, item, number);
        }

        public SOLNOTECListButtonsDevice DeviceBridge()
        {
            return this._device;
        }

        public ICPLLCOwner owner()
        {
            return this._owner;
        }

        /// <summary>
        /// What the buttons of the list are modelled on: the device itself.
        /// </summary>
        public SOLNOTECListButtonsDevice templateItem()
        {
            return this._device;
        }
    }
}
