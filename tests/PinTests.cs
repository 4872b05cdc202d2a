/*
 * Tests the pin pad commands of the shared controller against an L100 reader attached over USB
 * with the NGA protocol. Each test registers a fresh recorder through Sdk, connects the reader and
 * calls commands on the static controller. It then checks the return codes, the payloads the
 * reader captured, and the static pinpadEvent flag that marks a pending pad entry. Because the
 * controller, its callback and that flag are process-wide, tests run one at a time, as the
 * assembly attribute in Sdk.cs requires.
 */
using System;
using System.Linq;
using System.Text;
using GardaTia;
using Stubs;
using Xunit;

namespace Tests
{
    public class PinTests
    {
        /// <summary>
        /// Every command goes through the SharedController instance, held once for the whole class.
        /// </summary>
        static ZALNORIA_Device sdk = ZALNORIA_Device.SharedController;

        /// <summary>
        /// Returns the payload of the reader's frame at the given index as uppercase hex, after
        /// Sdk.ngaPayload drops three bytes at each end, so expected payloads can be written as hex
        /// literals.
        /// </summary>
        static string payload(StandInReader reader, int index)
        {
            return Convert.ToHexString(Sdk.ngaPayload(reader.frames[index]));
        }

        [Fact]
        public void discoveryAndRemoval()
        {
            // Keeps the recorder so the Connected and Disconnected callbacks can be looked up
            // later; waitFor polls them for up to five seconds.
            Sdk events = new Sdk();
            StandInReader reader = events.connect(Sdk.l100());

            Assert.Equal(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_L100, events.waitFor(DeviceState.Connected).sender);
            Assert.Equal(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_L100, ZALNORIA_Device.getDeviceType());
            Assert.Equal(DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, ZALNORIA_Device.getConnectionType());
            Assert.Equal(DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA, ZALNORIA_Device.getProtocolType());

            reader.remove();
            Assert.Equal(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_L100, events.waitFor(DeviceState.Disconnected).sender);
            // After removal the controller reports no device rather than the last one it saw.
            Assert.Equal(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE, ZALNORIA_Device.getDeviceType());
        }

        [Fact]
        public void encryptedPinAckMakesThePadBusy()
        {
            StandInReader reader = new Sdk().connect(Sdk.l100());

            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, sdk.pin_getEncryptedPIN(1, "4111111111111111", "ENTER PIN", 30));
            // The PAN and the prompt text appear in the payload as the hex of their ASCII bytes.
            Assert.Equal("75460701" + Convert.ToHexString(Encoding.ASCII.GetBytes("4111111111111111")) + "09" + Convert.ToHexString(Encoding.ASCII.GetBytes("ENTER PIN")), payload(reader, 0));
            // The accepted PIN request leaves the pad awaiting entry, so the beep is refused with
            // the busy code, and the single captured frame shows it never reached the reader.
            Assert.Equal(RETURN_CODE.RETURN_CODE_SDK_BUSY_PINPAD, sdk.pin_sendBeep(1000, 200));
            Assert.Single(reader.frames);
        }

        [Fact]
        public void nakReplies()
        {
            StandInReader reader = new Sdk().connect(Sdk.l100());
            // Each reply is paired with the code it must produce: 0x15 followed by two bytes gives
            // those bytes as the code, with any extra bytes ignored (150304000000 gives 0x0304). A
            // single byte after 0x15 is placed under 0xBB (1505 gives 0xBB05). A bare 0x15, or a
            // reply led by 0x16, gives SEND_COUNT_ERROR.
            foreach ((string nak, RETURN_CODE code) in new[] {
                ("150102", (RETURN_CODE)0x0102), ("150304000000", (RETURN_CODE)0x0304),
                ("1505", (RETURN_CODE)0xBB05), ("15", RETURN_CODE.SEND_COUNT_ERROR), ("16000000", RETURN_CODE.SEND_COUNT_ERROR) })
            {
                // Every request in this loop is answered with the same NAK frame.
                reader.answer = frame => StandInReader.ngaFrame(Sdk.hex(nak));
                Assert.Equal(code, sdk.pin_getEncryptedPIN(1, "4111111111111111", "PIN", 30));
                // A refused request must not leave the pad marked busy; otherwise the next
                // iteration would return the busy code instead of its NAK code.
                Assert.False(ZALNORIA_Device.pinpadEvent);
            }
        }

        [Fact]
        public void promptsCheckRangesThenSend()
        {
            StandInReader reader = new Sdk().connect(Sdk.l100());
            // Each out-of-range call is refused before anything is sent, which the empty frame
            // list afterwards confirms; the accepted calls below sit just inside the limits (90
            // against 91, 16 against 17).
            Assert.Equal(RETURN_CODE.PARAMETER_ERROR, sdk.pin_promptForKeyInput(0, 1, true, 4, 12, 5));
            Assert.Equal(RETURN_CODE.PARAMETER_ERROR, sdk.pin_promptForKeyInput(91, 1, true, 4, 12, 5));
            Assert.Equal(RETURN_CODE.PARAMETER_ERROR, sdk.pin_promptForKeyInput(5, 5, true, 4, 12, 5));
            Assert.Equal(RETURN_CODE.PARAMETER_ERROR, sdk.pin_promptForAmountInput(5, -1, 4, 12, 5));
            Assert.Equal(RETURN_CODE.PARAMETER_ERROR, sdk.pin_promptForAmountInput(5, 1, 13, 12, 5));
            Assert.Equal(RETURN_CODE.PARAMETER_ERROR, sdk.pin_promptForAmountInput(5, 1, 4, 17, 5));
            Assert.Equal(RETURN_CODE.PARAMETER_ERROR, sdk.pin_promptForAmountInput(5, 1, 0, 12, 5));
            Assert.Empty(reader.frames);

            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, sdk.pin_promptForKeyInput(5, 1, true, 4, 12, 5));
            Assert.Equal("754622010C040501", payload(reader, 0));
            // Waits until the listener started by the prompt is reading, so the cancel reaches it
            // instead of racing it.
            Sdk.listening();
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, sdk.pin_cancelPINEntry());
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, sdk.pin_promptForAmountInput(90, 4, 1, 16, 5));
            // The amount prompt is frame 2 because the cancel was captured as frame 1.
            Assert.Equal("7546230010015A04", payload(reader, 2));
        }

        [Fact]
        public void beepCancelAndFunctionKey()
        {
            StandInReader reader = new Sdk().connect(Sdk.l100());
            // Only the function-key command, whose payload ends in 0B, gets an empty reply.
            reader.answer = frame => Sdk.ngaPayload(frame)[2] == 0x0B ? new byte[0] : null;
            // Frequency 199 and duration 15 are refused without sending a frame, while 1000 and
            // 200 below are accepted.
            Assert.Equal(RETURN_CODE.PARAMETER_ERROR, sdk.pin_sendBeep(199, 200));
            Assert.Equal(RETURN_CODE.PARAMETER_ERROR, sdk.pin_sendBeep(1000, 15));
            Assert.Empty(reader.frames);

            // One beep produces two frames, captured as frames 0 and 1.
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, sdk.pin_sendBeep(1000, 200));
            Assert.Equal("7546010101", payload(reader, 0));
            Assert.Equal("75460102" + "45383033" + "43383030", payload(reader, 1));

            // Marks an entry as pending by hand, so the cancel has a flag to clear.
            ZALNORIA_Device.pinpadEvent = true;
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, sdk.pin_cancelPINEntry());
            Assert.Equal("754609", payload(reader, 2));
            Assert.False(ZALNORIA_Device.pinpadEvent);

            // Unlike the beep, the function-key request leaves the pad marked as awaiting entry.
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, sdk.pin_getFunctionKey(5));
            Assert.Equal("75460B", payload(reader, 3));
            Assert.True(ZALNORIA_Device.pinpadEvent);
        }

        [Fact]
        public void listenerReportsWhatThePadSendsLater()
        {
            Sdk events = new Sdk();
            StandInReader reader = events.connect(Sdk.l100());
            Common.mutexEnabled = true;
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, sdk.pin_getEncryptedPIN(1, "4111111111111111", "PIN", 30));
            Sdk.listening();

            // A frame the pad sends on its own after the request is decoded into an LCD callback;
            // for example, 0x1E in it becomes the 30-second entry timeout checked below.
            reader.send(StandInReader.ngaFrame(Sdk.hex("4972010000" + "03" + "01001E" + "010045" + "0300001A00" + "010005")));
            EMV_Callback lcd = events.waitFor(DeviceState.EMVCallback).emv;
            Assert.Equal(EMV_CALLBACK_TYPE.EMV_CALLBACK_TYPE_LCD, lcd.callbackType);
            Assert.Equal(EMV_LCD_DISPLAY_MODE.EMV_LCD_DISPLAY_MODE_MESSAGE, lcd.lcd_displayMode);
            Assert.Equal(30, lcd.lcd_entryTimeout);
            Assert.Equal(new byte[] { 0x45 }, lcd.language);
            Assert.Equal(new byte[] { 0x00, 0x1A, 0x00 }, lcd.lcd_messages);
            Assert.Equal(5, lcd.lcd_backlightTimeout);

            // A keypress frame and then a 02 frame raise a keypress callback and a card-seated
            // notification, and neither clears the pending-entry flag.
            reader.send(StandInReader.ngaFrame(Sdk.hex("00570050")));
            events.waitFor(DeviceState.PINpadKeypress);
            reader.send(StandInReader.ngaFrame(Sdk.hex("02")));
            Assert.Equal(EVENT_NOTIFICATION_Types.EVENT_NOTIFICATION_ICC_Card_Seated, events.waitFor(DeviceState.Notification).card.Notification);
            Assert.True(ZALNORIA_Device.pinpadEvent);

            // This frame ends the entry as cancelled and raises no DeviceTimeout.
            reader.send(StandInReader.ngaFrame(Sdk.hex("06001200")));
            events.waitFor(DeviceState.TransactionCancelled);
            Assert.DoesNotContain(DeviceState.DeviceTimeout, events.states());
            // Cancelling once the listener has ended must return within five seconds instead of
            // blocking.
            Assert.True(Sdk.endsSoon(() => sdk.pin_cancelPINEntry()));

            MilaRexComm comm = Profile.getComm(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_L100, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB);
            RETURN_CODE inserted = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            byte[] response = null;
            // Inserting a command after the listener has ended must also return promptly, and it
            // reports RETURN_CODE_FAILED.
            Assert.True(Sdk.endsSoon(() => inserted = comm.insertCommand(Sdk.hex("754609"), ref response, true)));
            Assert.Equal(RETURN_CODE.RETURN_CODE_FAILED, inserted);
        }

        [Fact]
        public void listenTimeoutCancelsPinEntry()
        {
            Sdk events = new Sdk();
            StandInReader reader = events.connect(Sdk.l100());
            // With a timeout argument of 1 instead of 30, the listener expires on its own.
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, sdk.pin_getEncryptedPIN(1, "4111111111111111", "PIN", 1));
            Assert.True(ZALNORIA_Device.pinpadEvent);

            // After the timeout callback, the flag is cleared and the last frame the controller
            // sent is the cancel payload 754609.
            events.waitFor(DeviceState.DeviceTimeout, 10000);
            Assert.False(ZALNORIA_Device.pinpadEvent);
            Assert.Equal("754609", payload(reader, reader.frames.Count - 1));
        }
    }
}
