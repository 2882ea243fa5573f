using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    public partial class SOLNOTECHydrawise
    {
    #region Methods
        /// <summary>
        /// Picks the account's controller whose id or name is given, or the current one when none
        /// is given. An account with no controller leaves the id 0.
        /// </summary>
        private bool initController(string controller)
        {
            onConsole?.Invoke(string.Format("SOLNOTECHydrawise.initController({0})", controller));

            JObject details = zHttp.getJSON<JObject>(string.Format("?api_key={0}&action=customerdetails", Uri.EscapeDataString(zApiKey)), 3);
            if (!isCompletedResponse("initController") || details == null) { return false; }

            if (controller == string.Empty)
            {
                setControllerId((long?)details["controller_id"] ?? 0);
                setName((string)details["current_controller"] ?? string.Empty);
                return true;
            }

            JToken found = (details["controllers"] as JArray)?.FirstOrDefault(c => (string)c["controller_id"] == controller || (string)c["name"] == controller);
            if (found == null)
            {
                onDeviceNotFound?.Invoke(); return false;
            }

            setControllerId((long?)found["controller_id"] ?? 0);
            setName((string)found["name"] ?? string.Empty);
            return true;
        }
    #endregion
    }
}
