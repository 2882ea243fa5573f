using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// The device behind a button list: the names of its buttons, in order.
    /// </summary>
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        public List<string> Buttons { get; } = new List<string>();
    }
}
