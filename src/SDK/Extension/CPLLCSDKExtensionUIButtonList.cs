using System.Collections.Generic;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A list of buttons for one item: "item 1" to "item number", numbered from a first id.
    /// </summary>
    public class CPLLCSDKExtensionUIButtonList
    {
        protected readonly ICPLLCOwner _owner;
        protected readonly string _coverType;
        protected readonly int _firstId;

        /// <summary>
        /// The labels of the buttons, in order.
        /// </summary>
        protected readonly List<string> _buttons = new List<string>();

        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string coverType, int firstId, string item, int number)
        {
            this._owner = owner;
            this._coverType = coverType;
            this._firstId = firstId;
            for (int i = 1; i <= number; i++)
                this._buttons.Add(item + " " + i);
        }
    }
}
