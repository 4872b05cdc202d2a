/*
 * Plain container of five public string fields and one int, with no logic or validation; unset
 * fields stay null and zero.
 */
namespace GardaTia
{
    public class SpectrumInfo
    {
        public string firmwareVersion;
        public string applicationVersion;
        public string msrHead;
        public string hardwareVersion;
        public string serialNumber;
        public int keyType;
    }
}
