// Stand-in for the Crestron SDK (Crestron.DeviceDrivers.*): the types that the host hands to an extension
// driver and the configuration controller through which it applies the driver's configuration.
using System.Collections.Generic;

namespace Crestron.DeviceDrivers.EntityModel
{
    public class ConfigurationItem
    {
        public string Id;
        public string Label;
        public string Description;
        public string Value;
        public bool IsRequired;
        public bool IsSecret;
    }

    public class DriverDefinition
    {
        public List<ConfigurationItem> Items { get; } = new List<ConfigurationItem>();
    }

    public class DriverControllerCreationArgs
    {
        public string DriverDataDirectoryPath { get; set; }
        public DriverDefinition Definition { get; } = new DriverDefinition();
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    public struct DriverEntityValue
    {
        public DriverEntityValue(object value) { Value = value; }

        public object Value { get; }
    }
}

namespace Crestron.DeviceDrivers.SDK
{
    public class DriverImplementationResources
    {
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    using Crestron.DeviceDrivers.EntityModel;
    using Crestron.DeviceDrivers.EntityModel.Data;

    /// <summary>
    /// The errors of a configuration, by configuration item id.
    /// </summary>
    public class ConfigurationItemErrors : Dictionary<string, string>
    {
    }

    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction { Apply }

        /// <summary>
        /// Called by the host with the values entered for the driver's configuration items.
        /// </summary>
        public abstract ConfigurationItemErrors ApplyConfigurationItems(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);
    }

    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        public delegate ConfigurationItemErrors ApplyConfigurationItemValuesFunc(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);

        private readonly ApplyConfigurationItemValuesFunc mApply;

        public DelegateDataDrivenConfigurationController(DriverControllerCreationArgs args, ApplyConfigurationItemValuesFunc apply, object validate, object steps)
        {
            mApply = apply;
        }

        public override ConfigurationItemErrors ApplyConfigurationItems(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return mApply(action, stepId, values);
        }
    }
}
