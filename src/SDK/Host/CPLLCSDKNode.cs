using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Host
{
    /// <summary>
    /// The host side of an extension: its configuration items and the values entered for them,
    /// the values the host shows (by key), the commands the host sends and the events it hears.
    /// </summary>
    public class CPLLCSDKNode
    {
        /// <summary>
        /// A configuration value; Changed is set when the host applies another value.
        /// </summary>
        public class Attribute
        {
            public string Value = string.Empty;
            public bool Required;
            public bool Changed;
        }

        #region "Public data"
        public Action<string> onConsole;

        /// <summary>
        /// Raised with the key of the entry and the name of the event.
        /// </summary>
        public Action<string, string> onEvent;

        public DriverControllerCreationArgs Args;
        public DataDrivenConfigurationController ConfigurationController;
        public readonly Dictionary<string, Attribute> Attributes = new Dictionary<string, Attribute>();
        #endregion

        #region "Private data"
        private readonly ConcurrentDictionary<string, string> mValues = new ConcurrentDictionary<string, string>();
        private readonly ConcurrentDictionary<string, Action<string>> mCommands = new ConcurrentDictionary<string, Action<string>>();
        #endregion

        public CPLLCSDKNode(DriverControllerCreationArgs args)
        {
            Args = args;
        }

        #region "Configuration"
        public void addString(string key, string label, string description, string value, bool required, bool secret)
        {
            onConsole?.Invoke($"CPLLCSDKNode.addString( key = '{key}' )");
            Args.Definition.Items.Add(new ConfigurationItem() { Id = key, Label = label, Description = description, Value = value, IsRequired = required, IsSecret = secret });
            Attributes[key] = new Attribute() { Value = value ?? string.Empty, Required = required };
        }

        public string getString(string key)
        {
            return Attributes.TryGetValue(key, out Attribute attribute) ? attribute.Value : null;
        }

        public bool getBool(string key)
        {
            bool.TryParse(getString(key), out bool value);
            return value;
        }

        public long getLong(string key)
        {
            long.TryParse(getString(key), out long value);
            return value;
        }
        #endregion

        #region "Host"
        /// <summary>
        /// The value the host shows for the key; null when it shows none.
        /// </summary>
        public string getValue(string key)
        {
            return mValues.TryGetValue(key, out string value) ? value : null;
        }

        public void setValue(string key, string value)
        {
            if (value == null)
            {
                mValues.TryRemove(key, out _);
            }
            else
            {
                mValues[key] = value;
            }
        }

        public void raise(string key, string name)
        {
            onConsole?.Invoke($"CPLLCSDKNode.raise( key = '{key}', name = '{name}' )");
            onEvent?.Invoke(key, name);
        }

        public void on(string key, Action<string> handler)
        {
            mCommands[key] = handler;
        }

        /// <summary>
        /// A command from the host; false when nothing takes the key.
        /// </summary>
        public bool command(string key, string value)
        {
            onConsole?.Invoke($"CPLLCSDKNode.command( key = '{key}', value = '{value}' )");
            if (!mCommands.TryGetValue(key, out Action<string> handler))
            {
                return false;
            }

            handler(value);
            return true;
        }

        /// <summary>
        /// Drops the values and commands whose keys start with the prefix.
        /// </summary>
        public void remove(string prefix)
        {
            foreach (string key in mValues.Keys.Concat(mCommands.Keys).Where(k => k.StartsWith(prefix)).ToList())
            {
                mValues.TryRemove(key, out _);
                mCommands.TryRemove(key, out _);
            }
        }
        #endregion
    }
}
