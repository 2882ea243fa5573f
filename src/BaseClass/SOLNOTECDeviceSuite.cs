using SOLNOTEC.SDK.Host;

namespace SOLNOTEC.BaseClass
{
    public static class SOLNOTECDeviceSuite
    {
        /// <summary>
        /// The owner of a device list (the extension): its settings and its host node.
        /// </summary>
        public interface ICPLLCOwner
        {
            CPLLCSDKDeviceSettings getSDK();

            CPLLCSDKNode getComms();
        }
    }
}
