using System.Collections.Generic;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A list of buttons for one item: "item 1" to "item number". The owner, the cover type and
    /// the first id are for the host's drawing of the list, which is not part of this library.
    /// </summary>
    public class CPLLCSDKExtensionUIButtonList
    {
        /// <summary>
        /// The labels of the buttons, in order.
        /// </summary>
        protected readonly List<string> _buttons = new List<string>();

        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string coverType, int firstId, string item, int number)
        {
            for (int i = 1; i <= number; i++)
                this._buttons.Add(item + " " + i);
        }
    }
}
