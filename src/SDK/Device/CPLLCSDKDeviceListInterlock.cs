/*
 * Wraps a button-list device so that its list is an interlocked UI list. The base class builds the
 * list through newList, and Current and setMode forward to that list only when it is the
 * interlocked type.
 */
using SOLNOTEC.SDK.Extension;
using static SOLNOTEC.BaseClass.SOLNOTECDeviceSuite;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Device. Provides an interlocked button list of the device.
    /// </summary>
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        /// <summary>
        /// Default constructor of the class.
        /// </summary>
        /// <param name="owner">The owner of the device (endpoint).</param>
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner,
                                           SOLNOTEC.BaseClass.SOLNOTECListButtonsDevice device,
                                           string item,
                                           int number = 10) : base(owner, device, item, number)
        {
        }

        /// <summary>
        /// Supplies the base class with an interlocked list built from this device's comms and the
        /// SDK cover type, so later casts of _list succeed.
        /// </summary>
        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke($"Create $device list : {getDevice().Name}, {item} ({number})");
            return new CPLLCSDKExtensionUIListInterlock(getComms(),
                                                        getSDK().coverType,
                                                        100,
                                                        item,
                                                        number);
        }
        /// <summary>
        /// Yields an empty string rather than null when _list is null or is not an interlocked
        /// list.
        /// </summary>
        public string Current => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;

        /// <summary>
        /// Logs the request first; the mode reaches the list only if _list is an interlocked list,
        /// otherwise nothing changes.
        /// </summary>
        public void setMode(string mode)
        {
            onConsole?.Invoke($"Create $device setMode : {getDevice().Name} ({mode}");
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
