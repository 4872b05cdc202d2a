using System;
using System.Linq;
using GardaTia;
using Stubs;
using Xunit;

namespace Tests
{
    public class SdkTests
    {
        [Fact]
        public void modulesLoadByName()
        {
            new Sdk();
            ZALNORIA_Device.setDeviceType(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_KIOSKIII, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG);
            byte[] tlv = null;

            Assert.Equal(RETURN_CODE.RETURN_CODE_ERR_DISCONNECT, ZALNORIA_Device.SharedController.ctls_retrieveTerminalData(ref tlv));
            Assert.Equal(RETURN_CODE.RETURN_CODE_MISSING_DLL, ZALNORIA_Device.SharedController.emv_retrieveTerminalData(ref tlv));
        }
    }
}
