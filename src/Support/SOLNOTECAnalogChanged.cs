/*
 * Declares a callback that receives a ushort analog value.
 */
namespace SOLNOTEC.Support
{
    public delegate void SOLNOTECAnalogChanged(ushort analog);
}
