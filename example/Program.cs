using System;
using GardaTia;
using Stubs;

namespace Example
{
    class Program
    {
        static void Main(string[] args)
        {
            ZALNORIA_Device.setCallback((sender, state, data, card, emv, code) =>
                Console.WriteLine("event: {0} {1} {2}", sender, state, data == null ? "" : Convert.ToHexString(data)));

            // The one step a real machine does not need: plug in the stand-in Kiosk III.
            StandInReader reader = StandInReader.usb(0x0ACD, 0x3710, 0xFF00, 0x0001, ReaderProtocol.IDG);
            reader.attach();

            ZALNORIA_Device.startUSBMonitoring();
            ZALNORIA_Device device = ZALNORIA_Device.SharedController;

            RETURN_CODE code = device.ctls_setApplicationData(Convert.FromHexString("9F0607A00000000310105F2A020840"));
            Console.WriteLine("ctls_setApplicationData: " + device.device_getResponseCodeString(code));

            byte[] tlv = null;
            code = device.ctls_retrieveTerminalData(ref tlv);
            Console.WriteLine("ctls_retrieveTerminalData: " + device.device_getResponseCodeString(code) + " " + Convert.ToHexString(tlv ?? new byte[0]));

            reader.remove();
        }
    }
}
