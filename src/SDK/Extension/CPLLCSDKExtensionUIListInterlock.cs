using SOLNOTEC.SDK.Host;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A list of which one entry at most is current.
    /// </summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        private string mCurrent;

        public CPLLCSDKExtensionUIListInterlock(CPLLCSDKNode comms, string coverType, int join, string item, int number) : base(comms, coverType, join, item, number)
        {
        }

        public string Current => mCurrent;

        /// <summary>
        /// A name that is not an entry leaves none current.
        /// </summary>
        public void setMode(string name)
        {
            mCurrent = (name != null) && (System.Array.IndexOf(Names, name) >= 0) ? name : null;
            mComms.setValue($"{Item}.current", mCurrent);
        }
    }
}
