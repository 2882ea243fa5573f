using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Host;
using static SOLNOTEC.BaseClass.SOLNOTECDeviceSuite;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Device. Joins a device to the button list that the host shows for it.
    /// </summary>
    public class CPLLCSDKDeviceButtonList : System.IDisposable
    {
        #region "Public delegates"
        public System.Action<string> onConsole;
        public System.Action<string, System.Exception> onException;
        #endregion

        #region "Private data"
        protected CPLLCSDKExtensionUIButtonList _list;

        private readonly ICPLLCOwner mOwner;
        private readonly SOLNOTECBaseDevice mDevice;
        #endregion

        /// <summary>
        /// The entries of a button device are named after its buttons.
        /// </summary>
        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECBaseDevice device, string item, int number)
        {
            mOwner = owner;
            mDevice = device;
            _list = newList(item, number);

            System.Collections.Generic.List<string> buttons = (device as SOLNOTECListButtonsDevice)?.Buttons;
            for (int i = 0; (buttons != null) && (i < System.Math.Min(number, buttons.Count)); i++)
            {
                _list.Names[i] = buttons[i];
            }
        }

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(getComms(), getSDK().coverType, 1, item, number);
        }

        public SOLNOTECBaseDevice getDevice()
        {
            return mDevice;
        }

        public CPLLCSDKNode getComms()
        {
            return mOwner.getComms();
        }

        public CPLLCSDKDeviceSettings getSDK()
        {
            return mOwner.getSDK();
        }

        /// <summary>
        /// The host no longer shows the list nor takes its commands.
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke($"CPLLCSDKDeviceButtonList.Dispose() -> {_list.Item}");
            getComms().remove(_list.Item + ".");
        }
    }
}
