/*
 * Checks controller behaviour that needs no pad interaction. It covers loading device modules by
 * name, version and response-code strings, and the static helpers for device names, checksums,
 * frame checks, hex text, command timeout and parsing of the device GUID block. setDeviceType
 * switches the active device without any reader attached.
 */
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
            // Registers the recording callback only; no reader is attached in this test.
            new Sdk();
            ZALNORIA_Device.setDeviceType(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_KIOSKIII, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG);
            byte[] tlv = null;

            // With no Kiosk III connected, the contactless call reports a disconnect, while the
            // EMV call reports a missing module; the next test lists only a contactless Kiosk III
            // module and an L100 pin module.
            Assert.Equal(RETURN_CODE.RETURN_CODE_ERR_DISCONNECT, ZALNORIA_Device.SharedController.ctls_retrieveTerminalData(ref tlv));
            Assert.Equal(RETURN_CODE.RETURN_CODE_MISSING_DLL, ZALNORIA_Device.SharedController.emv_retrieveTerminalData(ref tlv));
        }
    
        [Fact]
        public void versionsAndCodes()
        {
            Assert.Equal(new[] { "KioskIII_ctls_UWP, Version 1.0.0.0\r\n", "L100_pin_UWP, Version 1.0.0.0\r\n" }, ZALNORIA_Device.getDLLVersions());
            Assert.Equal("GardaTia, Version 1.0.0.0\r\n", ZALNORIA_Device.SDK_Version());

            // Every RETURN_CODE value must map to a non-empty text, and no two values may share
            // one.
            string[] texts = Enum.GetValues<RETURN_CODE>().Select(ZALNORIA_Device.SharedController.device_getResponseCodeString).ToArray();
            Assert.All(texts, text => Assert.False(string.IsNullOrEmpty(text)));
            Assert.Equal(texts.Length, texts.Distinct().Count());
            Assert.Equal("Reader status 0x05", ZALNORIA_Device.SharedController.device_getResponseCodeString(Common.getIDGError(0, 5)));
        }

        [Fact]
        public void publicHelpers()
        {
            ZALNORIA_Device device = ZALNORIA_Device.SharedController;
            // Before a Kiosk III is attached, the name helper returns the not-connected text;
            // after connecting, it returns the device name.
            Assert.Equal("Device No Connected", Profile.ZALNORIA_DEVICE_String(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_KIOSKIII, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB));
            new Sdk().connect(Sdk.kiosk());
            Assert.Equal("Kiosk III (USB)", Profile.ZALNORIA_DEVICE_String(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_KIOSKIII, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB));
            // The expected values fit an XOR of the bytes (1^2^3 = 0) and a byte-truncated sum
            // (0xFF + 2 = 0x101, kept as 0x01).
            Assert.Equal(0x00, ZALNORIA_Device.computeLRC(new byte[] { 1, 2, 3 }));
            Assert.Equal(0x01, ZALNORIA_Device.computeSUM(new byte[] { 0xFF, 2 }));

            byte[] frame = StandInReader.ngaFrame(new byte[] { 0x75, 0x46, 0x07 });
            Assert.True(ZALNORIA_Device.IsEligible(frame));
            Assert.False(ZALNORIA_Device.IsEligible(frame.Take(frame.Length - 1).ToArray()));
            // The frame becomes ineligible when its last byte is dropped, when a bit flips in
            // either of the two bytes before the last, or when the final byte is replaced.
            foreach (int index in new[] { frame.Length - 3, frame.Length - 2 })
            {
                byte[] broken = (byte[])frame.Clone();
                broken[index] ^= 0x01;
                Assert.False(ZALNORIA_Device.IsEligible(broken));
            }
            byte[] unframed = (byte[])frame.Clone();
            unframed[unframed.Length - 1] = 0x04;
            Assert.False(ZALNORIA_Device.IsEligible(unframed));

            ZALNORIA_Device.setDeviceType(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_L100, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA);
            // With a null frame the answer follows the current device's protocol: true for the
            // L100 on NGA and false for the Kiosk III on IDG.
            Assert.True(ZALNORIA_Device.IsNGAFormat(null));
            ZALNORIA_Device.setDeviceType(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_KIOSKIII, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG);
            Assert.False(ZALNORIA_Device.IsNGAFormat(null));

            Assert.Equal("4142", device.asciiToHex("AB"));
            // The limits are 0 and 61 refused and 60 accepted, and the accepted value is stored in
            // milliseconds (60 becomes 60000).
            Assert.False(device.setCmdTimeOutDuration(0));
            Assert.False(device.setCmdTimeOutDuration(61));
            Assert.True(device.setCmdTimeOutDuration(60));
            Assert.Equal(60000, ZALNORIA_Device.timeout);

            // After six leading bytes, each value is preceded by two bytes: 0200 before the two
            // UID bytes and 0300 before each three-character string.
            byte[] guid = Sdk.hex("000000000000" + "0200AABB" + "0300" + "465731" + "0300" + "415032" + "0300" + "485733" + "0300" + "4D5334" + "0300" + "534E35" + "010002");
            SpectrumInfo info = null;
            ZALNORIA_Device.processSpectrumGUID(guid, ref info);
            Assert.Equal(new byte[] { 0xAA, 0xBB }, ZALNORIA_Device._spectrumUID);
            Assert.Equal(("FW1", "AP2", "HW3", "MS4", "SN5", 2), (info.firmwareVersion, info.applicationVersion, info.hardwareVersion, info.msrHead, info.serialNumber, info.keyType));
            // Fifteen bytes are the 6 leading bytes, 4 for the UID field and 5 for the first
            // string, so only the firmware version is parsed; the other fields come back empty
            // rather than keeping values from the first call.
            ZALNORIA_Device.processSpectrumGUID(guid.Take(15).ToArray(), ref info);
            Assert.Equal("FW1", info.firmwareVersion);
            Assert.Equal((null, null, 0), (info.applicationVersion, info.serialNumber, info.keyType));

        }
}
}
