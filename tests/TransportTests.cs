/*
 * Tests the transports beneath the controller: serial ports, BLE, and a native callback given as a
 * function pointer. The serial tests attach readers on COM ports, bind a profile with
 * Profile.initializeDevice and setCOM, and check that replies split into pieces or run together
 * still give complete responses and events. The BLE tests check matching by advertised name or by
 * address, and the last test checks the event sequence and pinned memory seen through the native
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using GardaTia;
using Stubs;
using Windows.Devices.SerialCommunication;
using Xunit;

namespace Tests
{
    public class TransportTests
    {
        static ZALNORIA_Device sdk = ZALNORIA_Device.SharedController;

        [Fact]
        public void serialPortCarriesCommands()
        {
            new Sdk();
            StandInReader reader = StandInReader.serial("COM3", ReaderProtocol.IDG);
            reader.attach();
            StandInReader.serial("COM4", ReaderProtocol.NGA).attach();
            List<ZALNORIA_Device.DEVICE_INFO> ports = new List<ZALNORIA_Device.DEVICE_INFO>();
            // Detection at 9600 reports both ports, whatever protocol each reader speaks.
            Assert.True(ZALNORIA_Device.detectSerialDevice(9600, ports));
            Assert.Equal(new[] { "COM3", "COM4" }, ports.Select(p => p.portName));

            Profile.initializeDevice(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_KIOSKIII, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_SERIAL, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG);
            Profile.getComm(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_KIOSKIII, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_SERIAL).setCOM(3);
            string data = string.Concat(Enumerable.Repeat("9F1A020840", 6));
            reader.answer = frame => StandInReader.idgFrame(0x03, 0, Sdk.hex(data));
            // With pieceSize 7, the 30-byte data reply, plus the 14-byte header and 2-byte CRC
            // that Sdk.idgData strips, arrives over several reads and must be reassembled.
            reader.pieceSize = 7;

            byte[] tlv = null;
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, sdk.ctls_retrieveTerminalData(ref tlv));
            Assert.Equal(data, Convert.ToHexString(tlv));
            Assert.Equal(new byte[] { 0x03, 0x02 }, reader.frames[0].Skip(10).Take(2));
            // Although detection probed at 9600, the port used for commands is set to 19200 with 8
            // data bits, no parity, one stop bit and no handshake.
            Assert.Equal(19200u, reader.port.BaudRate);
            Assert.Equal((SerialParity.None, (ushort)8, SerialStopBitCount.One, SerialHandshake.None), (reader.port.Parity, reader.port.DataBits, reader.port.StopBits, reader.port.Handshake));
        }

        [Fact]
        public void serialPinPadFramesInPiecesOrTogether()
        {
            Sdk events = new Sdk();
            StandInReader reader = StandInReader.serial("COM4", ReaderProtocol.NGA);
            reader.attach();
            Profile.initializeDevice(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_L100, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_SERIAL, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA);
            Profile.getComm(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_L100, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_SERIAL).setCOM(4);
            // A reply cut to its first four bytes is not accepted as an answer; the request
            // returns 0x0003.
            reader.answer = frame => StandInReader.ngaFrame(new byte[] { 0x06 }).Take(4).ToArray();
            Assert.Equal((RETURN_CODE)0x0003, sdk.pin_getEncryptedPIN(1, "4111111111111111", "PIN", 30));

            reader.answer = null;
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, sdk.pin_getEncryptedPIN(1, "4111111111111111", "PIN", 30));
            string key = Convert.ToHexString(StandInReader.ngaFrame(Sdk.hex("00570050")));
            // Sends each piece as raw bytes, then waits up to five seconds for the running total
            // of keypress callbacks to reach count.
            void keypresses(int count, params string[] data)
            {
                foreach (string piece in data) reader.send(Sdk.hex(piece));
                Stopwatch watch = Stopwatch.StartNew();
                while (events.states().Count(s => s == DeviceState.PINpadKeypress) < count && watch.ElapsedMilliseconds < 5000) Thread.Sleep(20);
                Assert.Equal(count, events.states().Count(s => s == DeviceState.PINpadKeypress));
            }
            // Counts are cumulative. Two frames in one read must give two callbacks, and each
            // later call adds exactly one, so leftover partial bytes such as 0002 or 02 then
            // 021400 must neither add a keypress nor swallow the next one.
            keypresses(2, key + key);
            keypresses(3, key + "0002");
            keypresses(4, key);
            keypresses(5, key + "02", "021400");
            keypresses(6, key);
        }

        [Fact]
        public void useSerialPortProbesWithTheMissingDeviceModule()
        {
            new Sdk();
            StandInReader reader = StandInReader.serial("COM4", ReaderProtocol.IDG);
            reader.attach();

            // The call fails, and the port object is created but not left open. Nothing is sent,
            // no device type is set, and no serial profile remains.
            Assert.False(ZALNORIA_Device.useSerialPort(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_KIOSKIII, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, 4));
            Assert.NotNull(reader.port);
            Assert.False(reader.portOpen);
            Assert.Empty(reader.frames);
            Assert.Equal(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE, ZALNORIA_Device.getDeviceType());
            Assert.Null(Profile.getComm(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_KIOSKIII, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_SERIAL));
        }

        [Fact]
        public void bleReaderFoundByName()
        {
            Sdk events = new Sdk();
            StandInReader reader = StandInReader.ble("Enzytek SPS_S", "11:22:33:44:55:66");
            reader.attach();
            // The advertised name alone is enough for monitoring to connect the reader as a UniPay
            // III over BLE.
            ZALNORIA_Device.startBTMonitoring();

            Assert.Equal(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAYIII, events.waitFor(DeviceState.Connected).sender);
            Assert.Equal(DEVICE_INTERFACE_Types.DEVICE_INTERFACE_BLE, ZALNORIA_Device.getConnectionType());
            byte[] command = StandInReader.idgFrame(0x04, 0x00, Enumerable.Range(0, 30).Select(i => (byte)i).ToArray());
            byte[] answer = StandInReader.idgFrame(0x04, 0, Enumerable.Range(0, 45).Select(i => (byte)i).ToArray());
            reader.answer = frame => answer;

            byte[] response = null;
            // The 30-byte command reaches the reader unchanged as a single frame, and the response
            // is the 45-byte-data answer minus its last two bytes.
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, MilaRexComm.sendCommand(command, ref response, false));
            Assert.Equal(command, reader.frames.Single());
            Assert.Equal(answer.Take(answer.Length - 2), response);

            reader.remove();
            events.waitFor(DeviceState.Disconnected);
            Assert.Equal(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE, ZALNORIA_Device.getDeviceType());

            // After monitoring stops, a new reader with the same name is not connected, so
            // Connected is recorded only once.
            ZALNORIA_Device.stopBTMonitoring();
            StandInReader.ble("Enzytek SPS_S", "11:22:33:44:55:77").attach();
            Assert.Single(events.states(), DeviceState.Connected);
        }

        [Fact]
        public void bleReaderFoundByAddress()
        {
            Sdk events = new Sdk();
            StandInReader named = StandInReader.ble("Enzytek SPS_S", "11:22:33:44:55:66");
            StandInReader addressed = StandInReader.ble("Other reader", "AA:BB:CC:DD:EE:FF");
            named.attach();
            addressed.attach();
            // Monitoring for an address picks the reader with that address even though the other
            // one has the matching name, so only it receives the command.
            ZALNORIA_Device.startBTMonitoring("AA:BB:CC:DD:EE:FF");

            events.waitFor(DeviceState.Connected);
            byte[] response = null;
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, MilaRexComm.sendCommand(StandInReader.idgFrame(0x03, 0x02, new byte[0]), ref response, false));
            Assert.Single(addressed.frames);
            Assert.Empty(named.frames);
        }

        [Fact]
        public void nativeCallbackReceivesParameters()
        {
            List<Parameters> calls = new List<Parameters>();
            MFCCallBack callback = param => calls.Add(param);
            // The native callback replaces the managed recorder; only the function pointer reaches
            // the controller.
            ZALNORIA_Device.setCallback(Marshal.GetFunctionPointerForDelegate(callback), null);
            StandInReader reader = Sdk.kiosk();
            reader.attach();
            ZALNORIA_Device.startUSBMonitoring();
            byte[] tlv = null;
            sdk.ctls_retrieveTerminalData(ref tlv);
            reader.remove();

            Assert.Equal(new[] { DeviceState.DefaultDeviceTypeChange, DeviceState.Connected, DeviceState.DataSent, DeviceState.DataReceived, DeviceState.Disconnected },
                calls.Take(5).Select(p => (DeviceState)p.state));
            Assert.All(calls.Take(5), p => Assert.Equal((int)ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_KIOSKIII, p.sender));
            // The event's data pointer and dataSize give the exact bytes of the frame the reader
            // captured.
            byte[] sent = new byte[calls[2].dataSize];
            Marshal.Copy(calls[2].data, sent, 0, sent.Length);
            Assert.Equal(reader.frames[0], sent);

            reader.attach();
            GC.Collect();
            long pinned = GC.GetGCMemoryInfo().PinnedObjectsCount;
            // Twenty further commands may raise the pinned-object count by at most 10.
            for (int i = 0; i < 20; i++) sdk.ctls_retrieveTerminalData(ref tlv);
            GC.Collect();
            Assert.InRange(GC.GetGCMemoryInfo().PinnedObjectsCount, 0, pinned + 10);
            // Keeps the delegate reachable until here, because the controller holds only its
            // function pointer; a collected delegate would leave that pointer invalid.
            GC.KeepAlive(callback);
        }
    }
}
