/*
 * Helpers for an extension's configuration. isTesting reports whether a debugger is attached,
 * fillIn gives each item with a null or empty Description its Label, and the invalid methods put
 * an error text into an error dictionary keyed by attribute name. Every invalid method goes
 * through the private invalid, which writes only for keys present in the node's Attributes, so
 * errors land just on the items the node registered through addString.
 */
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;

namespace SOLNOTEC.SDK.Host
{
    public static class CPLLCIO
    {
        /// <summary>
        /// Testing (debug on from the start) while a debugger is attached.
        /// </summary>
        public static bool isTesting()
        {
            return System.Diagnostics.Debugger.IsAttached;
        }

        /// <summary>
        /// An item without a description shows its label.
        /// </summary>
        public static void fillIn(List<ConfigurationItem> items)
        {
            // The list is changed in place; a null list throws and an empty list changes nothing.
            foreach (ConfigurationItem item in items)
            {
                if (string.IsNullOrEmpty(item.Description))
                {
                    // When the Label is also null, the Description stays null.
                    item.Description = item.Label;
                }
            }
        }

        public static void invalidIPAddress(Dictionary<string, string> eDict, CPLLCSDKNode nd)
        {
            invalid(eDict, nd, CPLLCSDKConstants.attributeIPAddress, CPLLCSDKConstants.propertyErrorInvalidIPAddress);
        }

        public static void invalidUsernamePassword(Dictionary<string, string> eDict, CPLLCSDKNode nd)
        {
            // Both credential items get the same message, each only if the node has that
            // attribute.
            invalid(eDict, nd, CPLLCSDKConstants.attributeUsername, CPLLCSDKConstants.propertyErrorInvalidUsernamePassword);
            invalid(eDict, nd, CPLLCSDKConstants.attributePassword, CPLLCSDKConstants.propertyErrorInvalidUsernamePassword);
        }

        public static void invalidToken(Dictionary<string, string> eDict, CPLLCSDKNode nd)
        {
            invalid(eDict, nd, CPLLCSDKConstants.attributeToken, CPLLCSDKConstants.propertyErrorInvalidToken);
        }

        public static void invalidURL(Dictionary<string, string> eDict, CPLLCSDKNode nd)
        {
            invalid(eDict, nd, CPLLCSDKConstants.attributeURL, CPLLCSDKConstants.propertyErrorInvalidURL);
        }

        /// <summary>
        /// The error is given to the attribute only when the extension has it.
        /// </summary>
        private static void invalid(Dictionary<string, string> eDict, CPLLCSDKNode nd, string key, string error)
        {
            if (nd.Attributes.ContainsKey(key))
            {
                // The indexer overwrites an earlier error for the same key, so the last call for a
                // key wins.
                eDict[key] = error;
            }
        }
    }
}
