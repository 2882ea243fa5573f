namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A device that is on while closed.
    /// </summary>
    public class SOLNOTECRelayDevice : SOLNOTECBaseDevice
    {
    #region Properties
        public bool isOn { get; set; }

        public bool hasTransition { get; set; }
    #endregion

    #region Methods
        public virtual void setClose() { isOn = true; }

        public virtual void setOpen() { isOn = false; }
    #endregion
    }
}
