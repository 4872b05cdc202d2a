using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GardaTia;
using Stubs;
using Xunit;

namespace Tests
{
    public class KioskTests
    {
        static ZALNORIA_Device sdk = ZALNORIA_Device.SharedController;

        /// <summary>
        /// Answers the frame with this command and sub-command with the given data.
        /// </summary>
        static byte[] reply(byte[] frame, byte command, byte subCommand, string data)
        {
            return frame[10] == command && frame[11] == subCommand ? StandInReader.idgFrame(command, 0, Sdk.hex(data)) : null;
        }

        static void assertFrame(byte[] frame, byte command, byte subCommand, string data)
        {
            Assert.Equal(new[] { command, subCommand }, frame.Skip(10).Take(2));
            Assert.Equal(data, Convert.ToHexString(Sdk.idgData(frame)));
        }

        [Fact]
        public void discoveryAndRemoval()
        {
            Sdk events = new Sdk();
            StandInReader reader = Sdk.kiosk();
            // Monitoring starts before attach, so this covers a reader that arrives while
            // monitoring runs.
            ZALNORIA_Device.startUSBMonitoring();
            reader.attach();

            // The default device type change is reported before Connected.
            Assert.Equal(new[] { DeviceState.DefaultDeviceTypeChange, DeviceState.Connected }, events.states());
            Assert.Equal(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_KIOSKIII, events.events[1].sender);
            Assert.Equal(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_KIOSKIII, ZALNORIA_Device.getDeviceType());
            Assert.Equal(DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, ZALNORIA_Device.getConnectionType());
            Assert.Equal(DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, ZALNORIA_Device.getProtocolType());

            reader.remove();
            Assert.Equal(DeviceState.Disconnected, events.events[2].state);
            Assert.Equal(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE, ZALNORIA_Device.getDeviceType());

            ZALNORIA_Device.stopUSBMonitoring();
            // Once monitoring stops, a newly attached reader must not be picked up: no Connected
            // after the first two events.
            reader.attach();
            Assert.Equal(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE, ZALNORIA_Device.getDeviceType());
            Assert.DoesNotContain(DeviceState.Connected, events.states().Skip(2));
        }

        class PostingContext : SynchronizationContext
        {
            public int posts;

            public override void Post(SendOrPostCallback callback, object state)
            {
                Interlocked.Increment(ref posts);
                // Runs the callback inline, so the events are in the list when the SDK call
                // returns.
                callback(state);
            }
        }

        [Fact]
        public void callbacksCarryFramesThroughTheCapturedContext()
        {
            PostingContext context = new PostingContext();
            // The callback keeps the context current when it is set; clearing it right after shows
            // later events still go through that one.
            SynchronizationContext.SetSynchronizationContext(context);
            List<(DeviceState state, byte[] data)> events = new List<(DeviceState, byte[])>();
            ZALNORIA_Device.setCallback((sender, state, data, card, emv, code) => events.Add((state, data)));
            SynchronizationContext.SetSynchronizationContext(null);
            StandInReader reader = Sdk.kiosk();
            byte[] answer = StandInReader.idgFrame(0x03, 0, Sdk.hex("9F1A020840"));
            reader.answer = frame => answer;
            reader.attach();
            // Here the reader is attached first, so monitoring must find a reader already present.
            ZALNORIA_Device.startUSBMonitoring();

            byte[] tlv = null;
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, sdk.ctls_retrieveTerminalData(ref tlv));

            // DataSent carries the exact frame written and DataReceived the exact reply frame.
            Assert.Equal(reader.frames[0], events.Single(e => e.state == DeviceState.DataSent).data);
            Assert.Equal(answer, events.Single(e => e.state == DeviceState.DataReceived).data);
            // Every callback went through Post, none directly.
            Assert.Equal(events.Count, context.posts);
        }

        [Fact]
        public void applicationData()
        {
            StandInReader reader = new Sdk().connect(Sdk.kiosk());
            // Four entries in groups 01, 09, 0A and 02; the AID list keeps only those of groups 01
            // and 02.
            string list = "FFE401019F0607A0000000031010" + "FFE401099F0607A0000000041010" + "FFE4010A9F0605A000000099" + "FFE401029F0605A000000025";
            reader.answer = frame => reply(frame, 0x03, 0x05, list);

            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, sdk.ctls_setApplicationData(Sdk.hex("9F0607A00000000310105F2A020840")));
            assertFrame(reader.frames[0], 0x04, 0x02, "9F0607A00000000310105F2A020840");

            byte[][] aids = null;
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, sdk.ctls_retrieveAIDList(ref aids));
            Assert.Equal(new[] { "A0000000031010", "A000000025" }, aids.Select(Convert.ToHexString));

            byte[] tlv = null;
            // Lowercase input still finds the entry.
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, sdk.ctls_retrieveApplicationData(Sdk.hex("a000000025"), ref tlv));
            Assert.Equal("FFE401029F0605A000000025", Convert.ToHexString(tlv));

            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, sdk.ctls_removeApplicationData(Sdk.hex("A0000000031010")));
            // Frames 1 and 2 were the two reads above, so the removal is frame 3.
            assertFrame(reader.frames[3], 0x04, 0x04, "9F0607A0000000031010");

            reader.frames.Clear();
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, sdk.ctls_removeAllApplicationData());
            // One list request, then one removal per AID the list reports: 1 + 2 frames.
            Assert.Equal(3, reader.frames.Count);
            assertFrame(reader.frames[1], 0x04, 0x04, "9F0607A0000000031010");
            assertFrame(reader.frames[2], 0x04, 0x04, "9F0605A000000025");

            reader.answer = null;
            reader.frames.Clear();
            // With no scripted reply nothing gets removed; only the list request goes out.
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, sdk.ctls_removeAllApplicationData());
            assertFrame(reader.frames.Single(), 0x03, 0x05, "");
        }

        [Fact]
        public void publicKeys()
        {
            StandInReader reader = new Sdk().connect(Sdk.kiosk());
            string stored = string.Concat(Enumerable.Range(0, 30).Select(i => i.ToString("X2")));
            // For D0 07 the reply echoes the sent data and appends the key indexes: 09 and 92 when
            // frame byte 18 is 3, else 05.
            reader.answer = frame => reply(frame, 0xD0, 0x01, stored) ?? reply(frame, 0xD0, 0x06, "A000000003A000000004")
                ?? (frame[10] == 0xD0 && frame[11] == 0x07 ? StandInReader.idgFrame(0xD0, 0, Sdk.idgData(frame).Concat(Sdk.hex(frame[18] == 3 ? "0992" : "05")).ToArray()) : null);

            byte[] key = Enumerable.Range(0, 40).Select(i => (byte)i).ToArray();
            // A copy is passed so key can be turned into the expected frame.
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, sdk.ctls_setCAPK((byte[])key.Clone()));
            // The SDK swaps bytes 32 and 33 before sending: values 32, 33 go out as 33, 32.
            key[32] = 33;
            key[33] = 32;
            assertFrame(reader.frames[0], 0xD0, 0x03, Convert.ToHexString(key));

            byte[] read = null;
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, sdk.ctls_retrieveCAPK(Sdk.hex("A00000000392"), ref read));
            assertFrame(reader.frames[1], 0xD0, 0x01, "A00000000392");
            // Bytes 26 and 27 of the reply (values 26, 27) come back swapped as 27, 26.
            Assert.Equal(new byte[] { 27, 26 }, read.Skip(26).Take(2));

            byte[] keys = null;
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, sdk.ctls_retrieveCAPKList(ref keys));
            // One D0 06 request for the RIDs, then one D0 07 per RID, joined as RID plus index:
            // A000000003 with 09 and 92, A000000004 with 05.
            Assert.Equal("A00000000309A00000000392A00000000405", Convert.ToHexString(keys));

            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, sdk.ctls_removeCAPK(Sdk.hex("A00000000392")));
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, sdk.ctls_removeAllCAPK());
            // Frames 2 to 4 were the list requests, so the removal is frame 5 and remove-all frame
            // 6.
            assertFrame(reader.frames[5], 0xD0, 0x04, "A00000000392");
            assertFrame(reader.frames[6], 0xD0, 0x05, "");
        }

        [Fact]
        public void configurationGroups()
        {
            Sdk events = new Sdk();
            StandInReader reader = events.connect(Sdk.kiosk());
            reader.answer = frame => reply(frame, 0x03, 0x06, "FFE401059F1A020124") ?? reply(frame, 0x03, 0x07, "FFE401009F1A020840FFE401059F1A020124");

            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, sdk.ctls_setConfigurationGroup(Sdk.hex("FFE401059F1A020124")));
            assertFrame(reader.frames[0], 0x04, 0x03, "FFE401059F1A020124");

            byte[] tlv = null;
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, sdk.ctls_getConfigurationGroup(5, ref tlv));
            // Group number 5 goes out as the TLV FFE40105.
            assertFrame(reader.frames[1], 0x03, 0x06, "FFE40105");
            Assert.Equal("FFE401059F1A020124", Convert.ToHexString(tlv));

            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, sdk.ctls_getAllConfigurationGroups());
            // Each group in the reply is reported as its own ConfigurationGroup event, in order.
            Assert.Equal(new[] { "FFE401009F1A020840", "FFE401059F1A020124" },
                events.events.Where(e => e.state == DeviceState.ConfigurationGroup).Select(e => Convert.ToHexString(e.data)));

            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, sdk.ctls_removeConfigurationGroup(5));
            assertFrame(reader.frames[3], 0x04, 0x05, "FFE40105");
        }

        [Fact]
        public void terminalData()
        {
            StandInReader reader = new Sdk().connect(Sdk.kiosk());
            reader.answer = frame => reply(frame, 0x03, 0x02, "9F1A0208405F2A020840");

            // A tag with no length or value is refused before any frame is sent.
            Assert.Equal(RETURN_CODE.INVALID_PARAMETER, sdk.ctls_setTerminalData(Sdk.hex("9F1A")));
            Assert.Empty(reader.frames);
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, sdk.ctls_setTerminalData(Sdk.hex("9F1A020840")));
            assertFrame(reader.frames[0], 0x04, 0x00, "9F1A020840");

            byte[] tlv = null;
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, sdk.ctls_retrieveTerminalData(ref tlv));
            assertFrame(reader.frames[1], 0x03, 0x02, "");
            Assert.Equal("9F1A0208405F2A020840", Convert.ToHexString(tlv));
        }

        [Fact]
        public void startAndCancelTransaction()
        {
            Sdk events = new Sdk();
            StandInReader reader = events.connect(Sdk.kiosk());

            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, sdk.ctls_startTransaction(12.34, 1, 2, 0, 30, Sdk.hex("9C0109"), false));
            string sent = Convert.ToHexString(Sdk.idgData(reader.frames[0]));
            // Command 02 40 starts the transaction.
            Assert.Equal(new byte[] { 0x02, 0x40 }, reader.frames[0].Skip(10).Take(2));
            // Timeout 30 leads as 1E, then the extra tags, amount 12.34 as 9F02 000000001234,
            // other amount 1 as 9F03 000000000100, then date and time.
            Assert.StartsWith("1E9C01099F02060000000012349F03060000000001009A03" + DateTime.Now.ToString("yyMMdd") + "9F2103", sent);
            // 66 hex digits are 33 bytes: 1 + 3 + 9 + 9 + 5 for 9A date + 6 for 9F21 time.
            Assert.Equal(66, sent.Length);
            byte[] tlv = null;
            // While a transaction runs, other contactless calls get BUSY_EMV; cancelling clears
            // it.
            Assert.Equal(RETURN_CODE.RETURN_CODE_SDK_BUSY_EMV, sdk.ctls_retrieveTerminalData(ref tlv));

            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, sdk.ctls_cancelTransaction());
            assertFrame(reader.frames[1], 0x05, 0x01, "");
            Assert.Contains(DeviceState.TransactionCancelled, events.states());
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, sdk.ctls_retrieveTerminalData(ref tlv));

            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, sdk.ctls_startTransaction(0.29, 0, 2, 0, 30, null, false));
            // 0.29 times 100 is 28.999999999999996 as a double, so this catches an amount
            // truncated to 28 cents.
            Assert.Contains("9F0206000000000029", Convert.ToHexString(Sdk.idgData(reader.frames.Last())));
        }

        [Fact]
        public void busyFlagsAndMissingModules()
        {
            StandInReader reader = new Sdk().connect(Sdk.kiosk());
            byte[] tlv = null;
            // With all four flags set, the checks come in the order MSR, PINpad, EMV, firmware
            // update, and nothing is sent while busy.
            ZALNORIA_Device.cardSwiped = ZALNORIA_Device.pinpadEvent = ZALNORIA_Device.emvEvent = ZALNORIA_Device.firmwareUpdate = true;

            Assert.Equal(RETURN_CODE.RETURN_CODE_SDK_BUSY_MSR, sdk.ctls_retrieveTerminalData(ref tlv));
            ZALNORIA_Device.cardSwiped = false;
            Assert.Equal(RETURN_CODE.RETURN_CODE_SDK_BUSY_PINPAD, sdk.ctls_retrieveTerminalData(ref tlv));
            ZALNORIA_Device.pinpadEvent = false;
            Assert.Equal(RETURN_CODE.RETURN_CODE_SDK_BUSY_EMV, sdk.ctls_retrieveTerminalData(ref tlv));
            ZALNORIA_Device.emvEvent = false;
            Assert.Equal(RETURN_CODE.RETURN_CODE_SDK_BUSY_FIRMWARE_UPDATE, sdk.ctls_retrieveTerminalData(ref tlv));
            Assert.Empty(reader.frames);

            // bypassCheck lets one call through; the next one is busy again.
            ZALNORIA_Device.bypassCheck = true;
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, sdk.ctls_retrieveTerminalData(ref tlv));
            Assert.Equal(RETURN_CODE.RETURN_CODE_SDK_BUSY_FIRMWARE_UPDATE, sdk.ctls_retrieveTerminalData(ref tlv));
            // resetSDKStatus clears the remaining firmware flag.
            ZALNORIA_Device.resetSDKStatus();
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, sdk.ctls_retrieveTerminalData(ref tlv));

            byte[] atr = null;
            // The kiosk answers EMV, ICC and device calls with MISSING_DLL without sending; the 2
            // frames are the two successful calls above.
            Assert.Equal(RETURN_CODE.RETURN_CODE_MISSING_DLL, sdk.emv_retrieveTerminalData(ref tlv));
            Assert.Equal(RETURN_CODE.RETURN_CODE_MISSING_DLL, sdk.icc_powerOnICC(ref atr));
            Assert.Equal(RETURN_CODE.RETURN_CODE_MISSING_DLL, sdk.device_pingDevice());
            Assert.Equal(2, reader.frames.Count);
        }

        [Fact]
        public void parameterAndReaderErrors()
        {
            StandInReader reader = new Sdk().connect(Sdk.kiosk());
            byte[] tlv = null;
            Assert.Equal(RETURN_CODE.INVALID_PARAMETER, sdk.ctls_setApplicationData(null));
            Assert.Equal(RETURN_CODE.INVALID_PARAMETER, sdk.ctls_removeApplicationData(new byte[0]));
            Assert.Equal(RETURN_CODE.INVALID_PARAMETER, sdk.ctls_retrieveCAPK(null, ref tlv));
            Assert.Equal(RETURN_CODE.INVALID_PARAMETER, sdk.ctls_setCAPK(new byte[33]));
            // Refused arguments send nothing; a 33-byte key is refused too.
            Assert.Empty(reader.frames);

            byte[] status = StandInReader.idgFrame(0x03, 0x05, new byte[0]);
            reader.answer = frame => status;
            // Byte 9 of the reply is mapped through getIDGError and must not count as success.
            Assert.Equal(Common.getIDGError(status[9], 0x05), sdk.ctls_retrieveTerminalData(ref tlv));
            Assert.NotEqual(RETURN_CODE.RETURN_CODE_DO_SUCCESS, Common.getIDGError(status[9], 0x05));

            reader.answer = frame => new byte[0];
            // An empty reply counts as timed out.
            Assert.Equal(RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT, sdk.ctls_retrieveTerminalData(ref tlv));

            byte[] broken = StandInReader.idgFrame(0x03, 0, Sdk.hex("9F1A020840"));
            // A reply with its last byte changed gives FAILED instead of data.
            broken[broken.Length - 1] ^= 0xFF;
            reader.answer = frame => broken;
            Assert.Equal(RETURN_CODE.RETURN_CODE_FAILED, sdk.ctls_retrieveTerminalData(ref tlv));
        }
    }
}
