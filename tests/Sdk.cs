using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using GardaTia;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The callbacks an application receives, and the readers the tests attach.
    /// </summary>
    public class Sdk
    {
        public readonly List<(ZALNORIA_DEVICE_Types sender, DeviceState state, byte[] data, ZALNORIATransactionData card, EMV_Callback emv)> events = new List<(ZALNORIA_DEVICE_Types, DeviceState, byte[], ZALNORIATransactionData, EMV_Callback)>();

        public static StandInReader kiosk()
        {
            return StandInReader.usb(0x0ACD, 0x3710, 0xFF00, 0x0001, ReaderProtocol.IDG);
        }

        public static StandInReader l100()
        {
            return StandInReader.usb(0x0ACD, 0x1050, 0x0002, 0x0026, ReaderProtocol.NGA);
        }

        /// <summary>
        /// Registers the callback with no SynchronizationContext, so callbacks come directly.
        /// </summary>
        public Sdk()
        {
            SynchronizationContext.SetSynchronizationContext(null);
            ZALNORIA_Device.setCallback(record);
        }

        public void record(ZALNORIA_DEVICE_Types sender, DeviceState state, byte[] data, ZALNORIATransactionData card, EMV_Callback emv, RETURN_CODE code)
        {
            lock (events) events.Add((sender, state, data, card, emv));
        }

        /// <summary>
        /// Attaches the reader and starts USB monitoring, as an application finds its reader.
        /// </summary>
        public StandInReader connect(StandInReader reader)
        {
            reader.attach();
            ZALNORIA_Device.startUSBMonitoring();
            return reader;
        }

        public List<DeviceState> states()
        {
            lock (events) return events.Select(e => e.state).ToList();
        }

        public (ZALNORIA_DEVICE_Types sender, DeviceState state, byte[] data, ZALNORIATransactionData card, EMV_Callback emv) waitFor(DeviceState state, int milliseconds = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds)
            {
                lock (events)
                {
                    foreach (var e in events) if (e.state == state) return e;
                }
                Thread.Sleep(20);
            }
            throw new TimeoutException("no " + state + " callback");
        }

        /// <summary>
        /// Waits until the listener that a command started is reading, so that a cancel reaches it.
        /// </summary>
        public static void listening()
        {
            MilaRexComm comm = Profile.getComm(ZALNORIA_Device.getDeviceType(), ZALNORIA_Device.getConnectionType());
            Stopwatch watch = Stopwatch.StartNew();
            while (!comm.isListeningForEMV() && watch.ElapsedMilliseconds < 5000) Thread.Sleep(20);
        }

        /// <summary>
        /// Runs the action on a thread of its own; false when it has not ended within five seconds.
        /// </summary>
        public static bool endsSoon(Action action)
        {
            Thread thread = new Thread(() => action()) { IsBackground = true };
            thread.Start();
            return thread.Join(5000);
        }

        /// <summary>
        /// The data of an IDG frame: after the 14-byte header, before the CRC.
        /// </summary>
        public static byte[] idgData(byte[] frame)
        {
            return frame.Skip(14).Take(frame.Length - 16).ToArray();
        }

        /// <summary>
        /// The payload of an NGA frame.
        /// </summary>
        public static byte[] ngaPayload(byte[] frame)
        {
            return frame.Skip(3).Take(frame.Length - 6).ToArray();
        }

        public static byte[] hex(string hex)
        {
            return Convert.FromHexString(hex);
        }
    }
}
