using System;
using System.Linq;
using GardaTia;
using Stubs;
using Xunit;

namespace Tests
{
    public class KioskTests
    {
        [Fact]
        public void discoveryAndRemoval()
        {
            Sdk sdk = new Sdk();
            StandInReader reader = Sdk.kiosk();
            ZALNORIA_Device.startUSBMonitoring();
            reader.attach();

            Assert.Equal(new[] { DeviceState.DefaultDeviceTypeChange, DeviceState.Connected }, sdk.states());
            Assert.Equal(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_KIOSKIII, sdk.events[1].sender);
            Assert.Equal(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_KIOSKIII, ZALNORIA_Device.getDeviceType());
            Assert.Equal(DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, ZALNORIA_Device.getConnectionType());
            Assert.Equal(DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, ZALNORIA_Device.getProtocolType());

            reader.remove();
            Assert.Equal(DeviceState.Disconnected, sdk.events[2].state);
            Assert.Equal(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE, ZALNORIA_Device.getDeviceType());

            ZALNORIA_Device.stopUSBMonitoring();
            reader.attach();
            Assert.Equal(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE, ZALNORIA_Device.getDeviceType());
            Assert.DoesNotContain(DeviceState.Connected, sdk.states().Skip(2));
        }
    }
}
