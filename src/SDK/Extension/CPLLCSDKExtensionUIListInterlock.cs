namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A button list where one button is current at a time: choosing one releases the others.
    /// </summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        private string _current = string.Empty;

        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int firstId, string item, int number)
            : base(owner, coverType, firstId, item, number)
        {
        }

        /// <summary>
        /// The current button, or an empty string before any.
        /// </summary>
        public string Current
        {
            get { return this._current; }
        }

        /// <summary>
        /// Makes mode the current button; a mode that names no button of the list is ignored.
        /// </summary>
        public void setMode(string mode)
        {
            if (this._buttons.Contains(mode))
                this._current = mode;
        }
    }
}
