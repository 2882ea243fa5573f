/*
 * Carries an extension's node, settings and device, and turns the host's configuration into
 * attribute values and errors. ApplyConfigurationItems copies each known value into its attribute
 * as text and flags it Changed. It then lists, in eDict, each required attribute left blank, and
 * handleApplyConfigurationItemsReturn turns that list into the errors handed back, or null when
 * there are none. onEnd marks the device available and, on a reset, clears the Changed flags,
 * while onInvalid marks it unavailable. getSDK and getComms let devices reach the settings and the
 * node with this object as their owner.
 */
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;
using SOLNOTEC.SDK.Host;
using SOLNOTEC.Support;
using static SOLNOTEC.BaseClass.SOLNOTECDeviceSuite;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// What the host sees of an extension: its node (configuration and host values), the errors of
    /// the configuration, and the hooks that the host and the licence call.
    /// </summary>
    public class CPLLCSDKExtensionBase : CPLLCSDKConstants, ICPLLCOwner, System.IDisposable
    {
        #region "Public data"

        public object Entity;
        public CPLLCSDKExtensionBase Base;
        public SOLNOTEC.BaseClass.SOLNOTECBaseDevice Device;
        public CPLLCSDKDeviceSettings Settings;
        public DriverControllerCreationArgs Args;

        public CPLLCSDKNode nd;
        /// <summary>
        /// Maps an attribute key to its error text for the latest apply only, because it is cleared
        /// at the start of each one.
        /// </summary>
        public Dictionary<string, string> eDict = new Dictionary<string, string>();

        public bool isTesting;
        public bool isLicensed;

        public System.Action<string> onConsole;

        /// <summary>
        /// Prefixes every console line and is the key under which the definition-changed event is
        /// raised.
        /// </summary>
        protected string _module = string.Empty;
        protected string _licenseKey = string.Empty;
        #endregion

        #region "Public properties"

        public Dictionary<string, CPLLCSDKNode.Attribute> Attributes => nd.Attributes;

        public DataDrivenConfigurationController ConfigurationController
        {
            get { return nd.ConfigurationController; }
            set { nd.ConfigurationController = value; }
        }
        #endregion

        #region "Constructors/Destructors"

        /// <summary>
        /// Only Args and the node are set here, so Settings and Device stay null until something
        /// else assigns them.
        /// </summary>
        public CPLLCSDKExtensionBase(DriverControllerCreationArgs args, DriverImplementationResources resources, string type)
        {
            Args = args;
            nd = new CPLLCSDKNode(args);
        }

        public virtual void Dispose()
        {
            onConsole?.Invoke("CPLLCSDKExtensionBase.Dispose()");
            nd.remove(string.Empty);
        }
        #endregion

        #region "Console"

        public void toConsole(string message)
        {
            CrestronConsole.PrintLine($"{_module} -> {message}");
        }

        public void onException(string method, System.Exception e)
        {
            CrestronConsole.PrintLine($"{_module} -> {method} -> Exception: {e}");
        }
        #endregion

        #region "Configuration"

        /// <summary>
        /// Stores the values the host applies, marks the attributes whose value changed and
        /// records an error for each required attribute left empty.
        /// </summary>
        protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"CPLLCSDKExtensionBase.ApplyConfigurationItems( action = '{action}', stepId = '{stepId}' )");
            eDict.Clear();

            // A null set of values is treated as empty, so only the required-attribute check below
            // runs.
            foreach (KeyValuePair<string, DriverEntityValue?> value in values ?? new Dictionary<string, DriverEntityValue?>())
            {
                if (Attributes.TryGetValue(value.Key, out CPLLCSDKNode.Attribute attribute))
                {
                    // A null value becomes empty text. Changed is or-ed, so once set it stays set
                    // until onEnd(true). For example, applying "abd" over "abc" sets it, while
                    // applying "abc" again leaves it as it was.
                    string text = value.Value?.Value?.ToString() ?? string.Empty;
                    attribute.Changed |= text != attribute.Value;
                    attribute.Value = text;
                }
            }

            foreach (KeyValuePair<string, CPLLCSDKNode.Attribute> attribute in Attributes)
            {
                // This runs over every attribute, not only the applied ones, so a required
                // attribute that was never sent is still reported. Text made only of whitespace
                // counts as empty.
                if (attribute.Value.Required && string.IsNullOrWhiteSpace(attribute.Value.Value))
                {
                    eDict[attribute.Key] = kLanguage._required;
                }
            }

            return handleApplyConfigurationItemsReturn();
        }

        /// <summary>
        /// The errors of the configuration for the host; null when there are none.
        /// </summary>
        protected ConfigurationItemErrors handleApplyConfigurationItemsReturn()
        {
            // Returns null rather than an empty collection, so callers must treat null as "no
            // errors".
            if (eDict.Count == 0)
            {
                return null;
            }

            ConfigurationItemErrors errors = new ConfigurationItemErrors();
            foreach (KeyValuePair<string, string> error in eDict)
            {
                errors.Add(error.Key, error.Value);
            }
            return errors;
        }

        /// <summary>
        /// Ends a configuration; a reset takes the changes as handled.
        /// </summary>
        public virtual void onEnd(bool reset)
        {
            onConsole?.Invoke($"CPLLCSDKExtensionBase.onEnd( reset = '{reset}' )");
            // Device must already be assigned before this runs, and before onInvalid runs, because
            // both dereference it.
            Device.isAvailable = true;

            foreach (CPLLCSDKNode.Attribute attribute in Attributes.Values)
            {
                // A reset (true) clears every Changed flag. Without a reset the flags are kept, so
                // the changes still count as pending.
                attribute.Changed &= !reset;
            }
        }

        public void onEnd()
        {
            // The parameterless form always resets.
            onEnd(true);
        }

        public void onInvalid()
        {
            onConsole?.Invoke("CPLLCSDKExtensionBase.onInvalid()");
            Device.isAvailable = false;
        }

        protected void removePropertiesUI()
        {
            onConsole?.Invoke("CPLLCSDKExtensionBase.removePropertiesUI()");
            Args.Definition.Items.Clear();
        }
        #endregion

        #region "Host"

        public CPLLCSDKDeviceSettings getSDK()
        {
            return Settings;
        }

        public CPLLCSDKNode getComms()
        {
            return nd;
        }

        /// <summary>
        /// A change of the device's status is shown through the host's update.
        /// </summary>
        public void checkStatus()
        {
            onConsole?.Invoke("CPLLCSDKExtensionBase.checkStatus()");
            // Only forwards to onUpdate, which does nothing in this class unless a derived class
            // overrides it.
            onUpdate();
        }

        public void RaiseDefinitionChangedEvent()
        {
            nd.raise(_module, kLanguage._definitionChanged);
        }

        public virtual void onInitialize() { }

        public virtual void onUpdate() { }
        #endregion

        #region "Licensing"

        public virtual void onLicenseExpired()
        {
            toConsole(kLanguage._licenseExpired);
            // The expired text is written into the licence key's own value, so it appears in that
            // field in place of the key.
            nd.setValue(attributeLicenseKey, kLanguage._licenseExpired);
        }

        public virtual void onIsLicensed()
        {
            nd.setValue(attributeLicenseKey, kLanguage._licensed);
        }

        /// <summary>
        /// Does nothing here, so a licence change has no effect unless a derived class overrides
        /// this.
        /// </summary>
        public virtual void licenseStateChanged(bool licensed) { }
        #endregion
    }
}
