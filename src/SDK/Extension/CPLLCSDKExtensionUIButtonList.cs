using SOLNOTEC.SDK.Host;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A list of named entries as the host shows it; entry i goes under the key "item.(join + i)".
    /// </summary>
    public class CPLLCSDKExtensionUIButtonList
    {
        #region "Public data"
        public readonly string Item;
        public readonly int Join;

        /// <summary>
        /// The entries' names; a null name hides the entry.
        /// </summary>
        public readonly string[] Names;
        #endregion

        protected readonly CPLLCSDKNode mComms;

        public CPLLCSDKExtensionUIButtonList(CPLLCSDKNode comms, string coverType, int join, string item, int number)
        {
            mComms = comms;
            Join = join;
            Item = item;
            Names = new string[number];
        }

        public string key(int index)
        {
            return $"{Item}.{Join + index}";
        }
    }
}
