/*
 * Whether a DecimalDeviceSetting's device text drops the decimal point, so that an offset of
 * 12.5 with one decimal is sent as 00125.
 */
namespace CytaRix.Devices
{
    public enum FlattenDecimalToInt
    {
        FormatAsInt
    }
}
