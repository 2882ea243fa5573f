/*
 * Holds what is known of one device: its name, address, id, number, maker and availability, plus
 * the callbacks that report its log text and exceptions.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECBaseDevice
    {
    #region Subscriptions
        public Action<string> onConsole;

        public Action<string, Exception> onException;
    #endregion

    #region Properties
        public string Name { get; set; } = string.Empty;

        public string URL { get; set; } = string.Empty;

        public string ID { get; set; } = string.Empty;

        public int Number { get; set; }

        public string Manufacturer { get; set; } = string.Empty;

        public bool isAvailable { get; set; } = true;
    #endregion
    }
}
