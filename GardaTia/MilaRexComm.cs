/*
 * Moves command and response bytes between the host and a payment device over serial, USB HID or
 * Bluetooth LE, keeping the open handles, receive buffers and watchers in static fields, so every
 * instance shares one physical link. Device watchers notice arrival and removal and hand off to
 * Profile, which chooses the active instance that getCurrentComm returns to the static entry
 * points. A caller sends through _sendCommand, which opens the link, pauses the background
 * listener, writes a frame, rebuilds the reply from chunks by its length header and checks it with
 * IsEligible. When more frames are expected, listenForData runs listenOnThread on a worker, which
 * dispatches EMV callbacks and notifications until it passes a final result to
 * ZALNORIA_Device.processReceivedData. The HID and BLE event handlers fill shared buffers and
 * raise flags that the polling wait methods spin on and then clear.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Devices.HumanInterfaceDevice;
using Windows.Devices.SerialCommunication;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI.Core;

namespace GardaTia
{
    /// <summary>
    /// Per-instance fields steer how commands and listeners behave, while port handles, buffers and
    /// watchers are static, so all instances read and write the same device connection and receive
    /// buffers.
    /// </summary>
    public class MilaRexComm
    {

        private int appVersion;

        
        /// <summary>
        /// Shared by all instances and set through persistConnection; when false, the USB, BLE and
        /// KB paths call Close after each exchange unless more data is still expected.
        /// </summary>
        private static bool keepConnectionOpen = true;
        private bool __transactionCancelled;


        /// <summary>
        /// Each key is a HID usage page and each value a usage id; initializeDeviceWatchers creates
        /// one watcher per entry, and findAllAttachedDevicesWithinUsageTable tries the pairs in
        /// enumeration order and keeps the first that finds a device.
        /// </summary>
        static Dictionary<ushort, ushort> usageTable = new Dictionary<ushort, ushort>() { { 1, 0 }, { 2, 38 }, { 65280, 1 } };
        static DeviceWatcher[] watchers = new DeviceWatcher[usageTable.Count];

        private static DeviceWatcher BLEDeviceWatcher = null;
        private static DeviceWatcher GATTServiceWatcher = null;

        private static SerialDevice myPort = null;
        private static HidDevice USBConnection = null;
        private static BluetoothLEDevice BLEDevice = null;
        private static GattDeviceService BLEDeviceService = null;
        private static GattCharacteristic BLEDeviceCharacteristic = null;

        /// <summary>
        /// Handshake between inputReportReceivedEvent and waitForInputReport: the handler fills
        /// inputReportData and its length and then sets inputReportReceived, and the waiter copies
        /// the bytes and clears the flag. Only one report is held, so a report that arrives before
        /// the previous one is consumed replaces it.
        /// </summary>
        private static uint inputReportDataLength = 0;
        /// <summary>
        /// BLE counterpart of the HID handshake: BLEResponseCounter counts bytes of the frame in
        /// progress, currentBLEResponseDataLength builds its expected size from header bytes, and
        /// setBLEResponseReceived blocks the notification handler until waitForBLEResponse clears
        /// BLEResponseReceived.
        /// </summary>
        private static uint BLEResponseDataLength = 0;
        private static byte[] inputReportData = new byte[4096];
        private static byte[] BLEResponseData = new byte[4096];
        /// <summary>
        /// Bytes still expected for a HID message that spans several reports: checkSameInputReport
        /// sets it from the first report and setInputReportContinue lowers it for each
        /// continuation. sameInputReport stays true until setInputReport finishes the message.
        /// </summary>
        private static int currentInputReportDataLength = 0;
        private static int currentBLEResponseDataLength = 0;
        private static int BLEResponseCounter = 0;
        private static bool sameInputReport = false;
        private static bool inputReportReceived = false;
        private static bool BLEResponseReceived = false;
        /// <summary>
        /// Serializes watcher_USBAdded callbacks, because each usage-table watcher can fire for the
        /// same device and only one discovery should run at a time.
        /// </summary>
        private static volatile object discoverDeviceLock = new Object();
        /// <summary>
        /// Static, so the public _sendCommand sets it for one call and puts it back to 1000
        /// afterwards; the sendCommand overload without a timeout passes whatever value is current.
        /// </summary>
        private static int _commandTimeout = 1000;
        private static bool _usbWatchStarted = false;
        private static bool _btWatchStarted = false;

        private DEVICE_INTERFACE_Types _connection;
        private DEVICE_PROTOCOL_Types _protocol;
        private bool _isSRED;
        private bool _isAlternate;
        private bool _autoPoll;
        private bool _burstMode;
        private bool _processingEMV;
        private int _baudRate = 0;

        /// <summary>
        /// Plain static flags, not locks: they keep a second BLE Added or ConnectionStatusChanged
        /// event from pairing or handling state while one is already in progress.
        /// </summary>
        static private bool isBusyBLE = false;
        static private bool isConnectedBLE = false;
        static private bool isBusyConnectionStatusChange = false;
        private bool btServerStarted;
        private bool btServerConnected;


        private bool __DataFrame;
        private bool __possibleResponse;
        private bool __noResponse;
        /// <summary>
        /// True for the whole of one public _sendCommand; a second caller gets RETURN_CODE_BUSY,
        /// and deviceConnected does not start the background listener meanwhile.
        /// </summary>
        private bool _inSendCommand;


        /// <summary>
        /// Copy of the last non-null response handed back by the public _sendCommand, kept as a
        /// separate array so later changes to the caller's array do not alter it.
        /// </summary>
        public static byte[] _lastResponse;
        private bool __waitForAdditionalDataCM100;
        private bool __inListen;
        private bool __waitForAdditionalData_BufferMode;
        private bool __waitForAdditionalData;
        private bool __inListenForData;
        private bool __cancelListenForDataLoop;
        private bool pausedEMV;
        /// <summary>
        /// Set by parserEMVCallback for menus, prompts, language selection, PIN and MSR callbacks;
        /// while set, the USB/BLE EMV loop in listenOnThread keeps going on empty reads.
        /// emvCallbackCommitted clears it.
        /// </summary>
        private static bool emvCallbackWaiting = false;
        /// <summary>
        /// Bytes read past the end of one frame on serial or BT; the next listener pass uses them
        /// before it reads the port again, so a second frame that arrived in the same read is not
        /// dropped.
        /// </summary>
        private byte[] combinedBuffer = null;
        /// <summary>
        /// Start time for listenTimedOut; static, so resetWaitingTime on any instance restarts the
        /// window for all of them.
        /// </summary>
        static DateTime TimeBegin = DateTime.Now;
        /// <summary>
        /// Handoff for insertCommand: the caller stores a command here, the running USB/BLE EMV
        /// listener sends it between reads, stores the reply in injectCommandResponse and then sets
        /// commandExecuted for the waiting caller.
        /// </summary>
        static byte[] injectCommand = null;
        static byte[] injectCommandResponse = null;
        bool commandExecuted = false;






        /// <summary>
        /// When set, IsEligible passes any frame longer than 10 bytes through unchecked, and
        /// usb_GetResponseIDGParse returns at once for a first chunk starting with byte 2.
        /// </summary>
        public static bool inRKI = false;

        private bool __portIsOpened;
        private bool _inSerialRead;
        /// <summary>
        /// Default listen window in milliseconds, read by listenTimedOut and used to set the
        /// listenOnThreadLoop deadline; setListenTimeout changes it.
        /// </summary>
        private uint __listenTimeout = 1000;
        /// <summary>
        /// The background loop in listenForDataOnThread runs while this is true; pauseListen clears
        /// it to stop that loop after its current pass.
        /// </summary>
        private bool __listenForData = true;
        private bool __listenForEMVData = true;










        /// <summary>
        /// Stores only device type, interface and protocol; no port or handle is opened until Open
        /// runs.
        /// </summary>
        public MilaRexComm(ZALNORIA_DEVICE_Types type, DEVICE_INTERFACE_Types conn, DEVICE_PROTOCOL_Types prot) 
        {
            deviceType = type;
            connection = conn;
            protocol = prot;
        }





        protected bool _transactionCancelled
        {
            get => __transactionCancelled;
            set => __transactionCancelled = value;
        }

        private ZALNORIA_DEVICE_Types _deviceType = ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE;
        protected ZALNORIA_DEVICE_Types deviceType
        {
            get => _deviceType;
            set => _deviceType = value;
        }

        protected DEVICE_INTERFACE_Types connection
        {
            get => _connection;
            set => _connection = value;
        }

        protected DEVICE_PROTOCOL_Types protocol
        {
            get => _protocol;
            set => _protocol = value;
        }

        /// <summary>
        /// Reads true only when SRED is set and Alternate is not, and isAlternateSRED covers both
        /// set, so at most one of isSRED, isAlternate and isAlternateSRED reads true at once. Open
        /// and the VID/PID lookups use the raw _isSRED and _isAlternate fields instead.
        /// </summary>
        public bool isSRED
        {
            get => (_isSRED && !_isAlternate);
            set => _isSRED = value;
        }

        public bool isAlternate
        {
            get => (_isAlternate && !_isSRED);
            set => _isAlternate = value;
        }

        public bool isAlternateSRED
        {
            get => (_isAlternate && _isSRED);
        }

        public bool autoPoll
        {
            get => _autoPoll;
            set => _autoPoll = value;
        }

        public bool burstMode
        {
            get => _burstMode;
            set => _burstMode = value;
        }

        public bool processingEMV
        {
            get => _processingEMV;
            set => _processingEMV = value;
        }

        public int baudRate
        {
            get => _baudRate;
            set => _baudRate = value;
        }

        public ZALNORIA_DEVICE_Types getDeviceType()
        {
            return deviceType;
        }

        public DEVICE_INTERFACE_Types getDeviceConnection()
        {
            return connection;
        }

        public DEVICE_PROTOCOL_Types getDeviceProtocol()
        {
            return protocol;
        }

        private int COM = 1;

        /// <summary>
        /// Static entry points forward to the instance Profile returns for the current device type
        /// and connection, and do nothing when that lookup gives null.
        /// </summary>
        static private MilaRexComm getCurrentComm()
        {
            return Profile.getComm(ZALNORIA_Device.getDeviceType(), ZALNORIA_Device.getConnectionType());
        }

        public static void transactionCancel()
        {
            MilaRexComm comm = getCurrentComm();
            if (comm == null) return;
            comm.transactionCancelled();
        }

        /// <summary>
        /// Raises the cancel flag and then waits 300 ms plus up to six 200 ms steps, 1.5 s at most,
        /// for listenOnThread to see it and clear _inListenOnThread; it returns after that wait
        /// even if the listener is still running.
        /// </summary>
        private void transactionCancelled()
        {
            _transactionCancelled = true;
            Common.pause(300);
            int count = 0;
            while (_inListenOnThread)
            {
                Common.pause(200);
                count++;
                if (count >= 6) break;
            }
        }




        #region Bluetooth

        /// <summary>
        /// Runs while BLE watching is on and the device is known but not connected, writing the
        /// notify descriptor again every 2 seconds; Common.pause blocks the thread between writes.
        /// Any exception, including one from a null characteristic, ends the loop without a report.
        /// </summary>
        static private async void waitForBLEConnection()
        {
            try
            {
                while (_btWatchStarted && (BLEDevice != null && BLEDevice.ConnectionStatus != BluetoothConnectionStatus.Connected))
                {
                    await BLEDeviceCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
                    Common.pause(2000);
                }
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Returns when the watcher is missing or already started, so handlers are not attached a
        /// second time to a running watcher.
        /// </summary>
        static private void attachEventHandlersToAndStartBLEDeviceWatcher()
        {
            if (BLEDeviceWatcher == null || BLEDeviceWatcher.Status == DeviceWatcherStatus.Started) return;
            BLEDeviceWatcher.Added += BLEDeviceWatcher_Added;
            BLEDeviceWatcher.Updated += BLEDeviceWatcher_Updated;
            BLEDeviceWatcher.Removed += BLEDeviceWatcher_Removed;

            BLEDeviceWatcher.Start();
        }

        static private void attachEventHandlersToAndStartServiceWatcher()
        {
            if (GATTServiceWatcher == null || GATTServiceWatcher.Status == DeviceWatcherStatus.Started) return;
            GATTServiceWatcher.Added += GattServiceWatcher_Added;
            GATTServiceWatcher.Updated += GattServiceWatcher_Updated;
            GATTServiceWatcher.Removed += GattServiceWatcher_Removed;

            GATTServiceWatcher.Start();
        }

        /// <summary>
        /// A device matches by its address property when ZALNORIA_Device.MACAddress is set,
        /// otherwise by a fixed advertised name. isBusyBLE and isConnectedBLE stop a second match
        /// from pairing while one attempt is in progress or a device is already connected.
        /// </summary>
        static async private void BLEDeviceWatcher_Added(DeviceWatcher sender, DeviceInformation args)
        {
            bool match = false;
            if (ZALNORIA_Device.MACAddress != null)
            {
                object address;
                args.Properties.TryGetValue("System.Devices.Aep.DeviceAddress", out address);
                if (address.ToString() == ZALNORIA_Device.MACAddress) 
                    match = true;
            }
            else
                if (args.Name == "Enzytek SPS_S")
                    match = true;
            if (!match) return;
            if (isBusyBLE || isConnectedBLE) return;
            isBusyBLE = true;

            // RunAsync takes a void delegate, so this async lambda returns at its first await and
            // RunAsync completes then; the GATT service watcher below can therefore start before
            // pairing and FromIdAsync have finished.
            await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
            {
                DevicePairingResult pairingResult = await args.Pairing.PairAsync();
                // Pairing that ends in any status other than Paired or AlreadyPaired releases the
                // busy flag so a later Added event can try again.
                if (pairingResult.Status != DevicePairingResultStatus.AlreadyPaired && pairingResult.Status != DevicePairingResultStatus.Paired)
                {
                    isBusyBLE = false;
                    return;
                }
                try
                {
                    BLEDevice = await BluetoothLEDevice.FromIdAsync(args.Id);
                }
                catch (Exception ex) when (ex.HResult == -2147020577)
                {
                    isBusyBLE = false;
                    return;
                }
                BLEDevice.ConnectionStatusChanged += BLEDevice_ConnectionStatusChanged;
                isBusyBLE = false;
            });

            // The service watcher looks for one GATT service by UUID; GattServiceWatcher_Added
            // then fetches the characteristic that both reads and writes use.
            GATTServiceWatcher = DeviceInformation.CreateWatcher(GattDeviceService.GetDeviceSelectorFromUuid(new Guid("00001820-0000-1000-8000-00805f9b34fb")));
            attachEventHandlersToAndStartServiceWatcher();
        }

        /// <summary>
        /// Overlapping status events are dropped through isBusyConnectionStatusChange. The handler
        /// spins in 100 ms steps until GattServiceWatcher_Added has set the characteristic,
        /// blocking its thread meanwhile. On connect it re-enables notifications and asks Profile
        /// to discover the device; on disconnect it reports the removal and starts the reconnect
        /// loop on a pool thread.
        /// </summary>
        static async private void BLEDevice_ConnectionStatusChanged(Windows.Devices.Bluetooth.BluetoothLEDevice sender, object args)
        {
            if (isBusyConnectionStatusChange) return;
            isBusyConnectionStatusChange = true;
            while (BLEDeviceCharacteristic == null)
                Common.pause(100);
            if (BLEDevice.ConnectionStatus == BluetoothConnectionStatus.Connected)
            {
                isConnectedBLE = true;
                await BLEDeviceCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
                btAttached_EventArrived();
            }
            else if (BLEDevice.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
            {
                isBusyBLE = false;
                isConnectedBLE = false;
                btRemoved_EventArrived();
                Task.Run(async () =>
                {
                    isBusyBLE = true;
                    waitForBLEConnection();
                    isBusyBLE = false;
                });
            }
            isBusyConnectionStatusChange = false;
        }

        static private void BLEDeviceWatcher_Updated(DeviceWatcher sender, DeviceInformationUpdate args)
        {

        }

        static private void BLEDeviceWatcher_Removed(DeviceWatcher sender, DeviceInformationUpdate args)
        {

        }

        /// <summary>
        /// Takes the first characteristic with the given UUID, subscribes to ValueChanged only when
        /// it supports Notify, and then starts waitForBLEConnection, which keeps writing the
        /// descriptor until the device connects.
        /// </summary>
        static async private void GattServiceWatcher_Added(DeviceWatcher sender, DeviceInformation args)
        {
            MilaRexComm.BLEDeviceService = await GattDeviceService.FromIdAsync(args.Id);
            if (MilaRexComm.BLEDeviceService != null)
            {
                MilaRexComm.BLEDeviceCharacteristic = MilaRexComm.BLEDeviceService.GetCharacteristics(new Guid("00002A80-0000-1000-8000-00805f9b34fb"))[0];
                if (MilaRexComm.BLEDeviceCharacteristic != null)
                {
                    if (MilaRexComm.BLEDeviceCharacteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
                    {
                        MilaRexComm.BLEDeviceCharacteristic.ValueChanged += BLEDeviceCharacteristic_ValueChanged;
                        await MilaRexComm.BLEDeviceCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
                    }
                    waitForBLEConnection();
                }
            }
        }

        static private void GattServiceWatcher_Updated(DeviceWatcher sender, DeviceInformationUpdate args)
        {

        }

        static private void GattServiceWatcher_Removed(DeviceWatcher sender, DeviceInformationUpdate args)
        {

        }

        /// <summary>
        /// BLEResponseCounter is raised before this call, so counts 13 and 14 mean frame bytes 12
        /// and 13; the expected size is byte12*256 + byte13 + 16, matching isCompleteIDG. Example:
        /// bytes 0 and 5 give 0 + 5 + 16 = 21 bytes.
        /// </summary>
        static private void determineBLEResponseLength(int BLEResponseCounter, byte value)
        {
            if (BLEResponseCounter == 13) currentBLEResponseDataLength += value * 256;
            else if (BLEResponseCounter == 14) currentBLEResponseDataLength += value + 16;
        }

        /// <summary>
        /// Publishes the length and blocks in 10 ms steps until waitForBLEResponse has copied the
        /// data and cleared the flag, so the next notification cannot overwrite BLEResponseData
        /// first.
        /// </summary>
        static private void setBLEResponseReceived(int _BLEResponseDataLength)
        {
            BLEResponseDataLength = (uint)_BLEResponseDataLength;
            BLEResponseReceived = true;
            while (BLEResponseReceived) Common.pause(10);
        }

        /// <summary>
        /// Moves the bytes left over after a finished frame to the start of the buffer and starts
        /// the next frame's count at their length, so they are published as the first chunk of the
        /// following response.
        /// </summary>
        static private void sendTrailingBLEResponseData(byte[] fullResponse, int trailingResponseIndex, int trailingResponseLength)
        {
            Array.Copy(fullResponse, trailingResponseIndex, BLEResponseData, 0, trailingResponseLength);
            BLEResponseCounter = trailingResponseLength;
            setBLEResponseReceived(trailingResponseLength);
        }

        /// <summary>
        /// Each notification is copied to the start of BLEResponseData and published even when its
        /// frame is incomplete, so readers must join chunks. When the count reaches the expected
        /// size part way through, the counters reset and the rest is sent as a second response.
        /// Example: 25 bytes for a 21-byte frame publish 21 bytes, then 4 trailing bytes.
        /// </summary>
        static private void BLEDeviceCharacteristic_ValueChanged(Windows.Devices.Bluetooth.GenericAttributeProfile.GattCharacteristic sender, Windows.Devices.Bluetooth.GenericAttributeProfile.GattValueChangedEventArgs args)
        {
            byte[] responseBytes = args.CharacteristicValue.ToArray();
            int index = 0;
            bool trailing = false;
            foreach (byte b in responseBytes)
            {
                BLEResponseData[index++] = b;
                BLEResponseCounter++;
                determineBLEResponseLength(BLEResponseCounter, b);
                if (BLEResponseCounter != 0 && BLEResponseCounter == currentBLEResponseDataLength)
                {
                    currentBLEResponseDataLength = 0;
                    BLEResponseCounter = 0;
                    if (index != responseBytes.Length)
                    {
                        trailing = true;
                        break;
                    }
                }
            }
            setBLEResponseReceived(index);
            if (trailing)
            {
                sendTrailingBLEResponseData(responseBytes, index, responseBytes.Length - index);
                trailing = false;
            }
        }

        /// <summary>
        /// Creates an association-endpoint watcher filtered by a protocol id and asks for the
        /// address and connected properties that BLEDeviceWatcher_Added reads. If creation fails,
        /// the flag stays false and a later call tries again.
        /// </summary>
        static public void startWatchingBT()
        {
            if (_btWatchStarted) return;

            try
            {

                string[] requestedProperties = { "System.Devices.Aep.DeviceAddress", "System.Devices.Aep.IsConnected" };
                BLEDeviceWatcher = DeviceInformation.CreateWatcher("(System.Devices.Aep.ProtocolId:=\"{bb7bb05e-5972-42b5-94fc-76eaa7084d49}\")", requestedProperties, DeviceInformationKind.AssociationEndpoint);
                attachEventHandlersToAndStartBLEDeviceWatcher();
                _btWatchStarted = true;

            }
            catch (Exception exception)
            {
                _btWatchStarted = false;
            }
        }


        /// <summary>
        /// Stops the device watcher and, if one was created, the service watcher; handlers stay
        /// attached to those objects.
        /// </summary>
        static public void stopWatchingBT()
        {
            if (!_btWatchStarted) return;
            BLEDeviceWatcher.Stop();
            if (GATTServiceWatcher != null) GATTServiceWatcher.Stop();
            _btWatchStarted = false;
        }

        #endregion

        #region USB


        /// <summary>
        /// Creates one HID watcher per usage-table entry, attaches the handlers and starts them
        /// all; startDeviceWatchers sets the flag only after every Start call. Any exception leaves
        /// the flag false, so the next call builds fresh watchers.
        /// </summary>
        static public void startWatchingUSB()
        {
            if (_usbWatchStarted) return;

            try
            {
                initializeDeviceWatchers();
                attachEventHandlersToDeviceWatchers();
                startDeviceWatchers();

            }
            catch (Exception exception)
            {
                _usbWatchStarted = false;
            }
        }

        static public void stopWatchingUSB()
        {
            if (!_usbWatchStarted) return;
            stopDeviceWatchers();
        }

        static private void btAttached_EventArrived()
        {
            Profile.discoverDeviceBT();

        }

        static private void btRemoved_EventArrived()
        {
            Profile.checkForDisconnectBT();
        }

        /// <summary>
        /// i follows the dictionary's enumeration order and fills the array, whose length was taken
        /// from the same table's count.
        /// </summary>
        static private void initializeDeviceWatchers()
        {
            int i = 0;
            foreach (KeyValuePair<ushort, ushort> entry in usageTable)
            {
                watchers[i++] = DeviceInformation.CreateWatcher(HidDevice.GetDeviceSelector(entry.Key, entry.Value));
            }
        }

        static private void attachEventHandlersToDeviceWatchers()
        {
            foreach (DeviceWatcher watcher in watchers)
            {
                watcher.Added += new TypedEventHandler<DeviceWatcher, DeviceInformation>(watcher_USBAdded);
                watcher.Removed += new TypedEventHandler<DeviceWatcher, DeviceInformationUpdate>(watcher_USBRemoved);
                watcher.Updated += new TypedEventHandler<DeviceWatcher, DeviceInformationUpdate>(watcher_USBUpdated);
            }
        }

        static private void startDeviceWatchers()
        {
            foreach (DeviceWatcher watcher in watchers)
            {
                watcher.Start();
            }
            _usbWatchStarted = true;
        }

        static private void stopDeviceWatchers()
        {
            foreach (DeviceWatcher watcher in watchers)
            {
                watcher.Stop();
            }
            _usbWatchStarted = false;
        }

        /// <summary>
        /// Discovery runs only while no device type is set, so further HID interfaces of an already
        /// found device do not start discovery again.
        /// </summary>
        static private void watcher_USBAdded(DeviceWatcher sender, DeviceInformation deviceInformation)
        {
            lock (discoverDeviceLock)
            {
                if (ZALNORIA_Device.getDeviceType() == ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE) Profile.discoverDevice();

            }
        }

        /// <summary>
        /// Any HID removal makes Profile check whether the current device is gone, since the event
        /// does not say which device left.
        /// </summary>
        static private void watcher_USBRemoved(DeviceWatcher sender, DeviceInformationUpdate updatedDeviceInformation)
        {
            Profile.checkForDisconnect();

        }

        static private void watcher_USBUpdated(DeviceWatcher sender, DeviceInformationUpdate updatedDeviceInformation)
        {

        }

        #endregion

        #region USB & Bluetooth

        static private void inputReportReceivedEvent(HidDevice sender, HidInputReportReceivedEventArgs eventArgs)
        {
            var report = eventArgs.Report;
            if (report != null)
            {
                byte[] inputReportDataBytes = new byte[report.Data.Length];
                readDataFromInputReportBuffer(inputReportDataBytes, report.Data);
                storeInputReportDataAndLength(inputReportDataBytes);
            }
        }

        static private void readDataFromInputReportBuffer(byte[] inputReportDataBytes, IBuffer inputReportBuffer)
        {
            DataReader myDataReader = DataReader.FromBuffer(inputReportBuffer);
            myDataReader.ReadBytes(inputReportDataBytes);
            myDataReader.Dispose();
        }

        /// <summary>
        /// Runs only for the first report of a message and computes the total bytes expected. NGA:
        /// report bytes 3 and 4 hold a little-endian length L and the count is L + 7. IDG: report
        /// bytes 13 and 14 hold a big-endian length and the count is that + 16. Example: NGA bytes
        /// 10 and 0 give 17.
        /// </summary>
        static private void checkSameInputReport(byte[] inputReportDataBytes)
        {
            if (!sameInputReport)
            {
                switch (ZALNORIA_Device.getProtocolType())
                {
                    case DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA:
                        currentInputReportDataLength = inputReportDataBytes[3] + inputReportDataBytes[4] * 256 + 6 + 1;
                        break;
                    case DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG:
                        currentInputReportDataLength = inputReportDataBytes[13] * 256 + inputReportDataBytes[14] + 16;
                        break;
                    default:
                        break;
                }
                sameInputReport = true;
            }
        }

        /// <summary>
        /// Limits a copy to the bytes after offset and to the receive buffer size, never going
        /// below zero. Example: a 64-byte report, offset 2 and 100 requested give min(100, 62) =
        /// 62.
        /// </summary>
        static private int boundedCopyLength(byte[] source, int offset, int requested)
        {
            int available = Math.Min(source.Length - offset, inputReportData.Length);
            return Math.Max(0, Math.Min(requested, available));
        }

        /// <summary>
        /// For a report that does not end the message, copies the whole payload after the report
        /// header (2 bytes for NGA, 1 for IDG) and lowers the remaining count by that payload size.
        /// Each piece is published on its own, and the parse methods join them. Example: 100
        /// expected in 64-byte NGA reports leaves 38 after the first.
        /// </summary>
        static private void setInputReportContinue(byte[] inputReportDataBytes)
        {
            int count;
            switch (ZALNORIA_Device.getProtocolType())
            {
                case DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA:
                    count = boundedCopyLength(inputReportDataBytes, 2, inputReportDataBytes.Length - 2);
                    Array.Copy(inputReportDataBytes, 2, inputReportData, 0, count);
                    inputReportDataLength = (uint)count;
                    currentInputReportDataLength -= inputReportDataBytes.Length - 2;
                    break;
                case DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG:
                    count = boundedCopyLength(inputReportDataBytes, 1, inputReportDataBytes.Length - 1);
                    Array.Copy(inputReportDataBytes, 1, inputReportData, 0, count);
                    inputReportDataLength = (uint)count;
                    currentInputReportDataLength -= inputReportDataBytes.Length - 1;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// For the last or only report, copies only the remaining count, so report padding is
        /// dropped. NGA publishes count - 1: a single-report frame counted as L + 7 comes out as L
        /// + 6 bytes. Clearing sameInputReport makes the next report start a new message.
        /// </summary>
        static private void setInputReport(byte[] inputReportDataBytes)
        {
            int count;
            switch (ZALNORIA_Device.getProtocolType())
            {
                case DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA:
                    count = boundedCopyLength(inputReportDataBytes, 2, currentInputReportDataLength);
                    Array.Copy(inputReportDataBytes, 2, inputReportData, 0, count);
                    inputReportDataLength = (uint)Math.Max(0, Math.Min(currentInputReportDataLength - 1, count));
                    sameInputReport = false;
                    break;
                case DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG:
                    count = boundedCopyLength(inputReportDataBytes, 1, currentInputReportDataLength);
                    Array.Copy(inputReportDataBytes, 1, inputReportData, 0, count);
                    inputReportDataLength = (uint)count;
                    sameInputReport = false;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The 100 ms pause blocks the event thread before publishing, and the buffer is replaced
        /// with a zeroed array so bytes from a longer earlier report do not show up after a shorter
        /// one. The remaining count is compared with the whole report length, header included.
        /// </summary>
        static private void storeInputReportDataAndLength(byte[] inputReportDataBytes)
        {
            checkSameInputReport(inputReportDataBytes);
            Common.pause(100);
            inputReportData = new byte[inputReportData.Length];
            if (currentInputReportDataLength > inputReportDataBytes.Length) setInputReportContinue(inputReportDataBytes);
            else setInputReport(inputReportDataBytes);
            inputReportReceived = true;
        }

        /// <summary>
        /// Disposes any existing HID connection before opening the first device found, so each
        /// successful call reopens the connection.
        /// </summary>
        static private bool usb_LookDevice(uint auiVid, uint auiPid)
        {
            DeviceInformationCollection devices = findAllAttachedDevicesWithinUsageTable(auiVid, auiPid);
            if (devices != null)
            {
                closeUSBConnection();
                establishUSBConnectionWithDevice(devices[0]);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Fills one full report and returns the payload bytes used in position. NGA leaves byte 0
        /// zero and puts the count in byte 1 with data from byte 2; IDG puts the report id in byte
        /// 0 with data from byte 1. Example: a 64-byte NGA report carries 62 bytes.
        /// </summary>
        static private void prepareDataToSendContinue(ref int position, int outputReportID, byte[] dataToSend, byte[] allData)
        {
            switch (ZALNORIA_Device.getProtocolType())
            {
                case DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA:
                    position = dataToSend.Length - 2;
                    dataToSend[1] = (byte)position;
                    Array.Copy(allData, 0, dataToSend, 2, position);
                    break;
                case DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG:
                    position = dataToSend.Length - 1;
                    dataToSend[0] = (byte)outputReportID;
                    for (int b = 0; b < position; b++) dataToSend[b + 1] = allData[b];
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Writes the final chunk; the report bytes after the data stay zero. For NGA the length
        /// byte is allData.Length cast to a byte.
        /// </summary>
        static private void prepareDataToSend(int outputReportID, byte[] dataToSend, byte[] allData)
        {
            switch (ZALNORIA_Device.getProtocolType())
            {
                case DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA:
                    dataToSend[1] = (byte)allData.Length;
                    for (int b = 0; b < allData.Length; b++) dataToSend[b + 2] = allData[b];
                    break;
                case DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG:
                    dataToSend[0] = (byte)outputReportID;
                    for (int b = 0; b < allData.Length; b++) dataToSend[b + 1] = allData[b];
                    break;
                default:
                    break;
            }
        }

        static private void removeSentData(ref byte[] data, int position)
        {
            byte[] dataRemainder = new byte[data.Length - position];
            Array.Copy(data, position, dataRemainder, 0, dataRemainder.Length);
            data = dataRemainder;
        }

        /// <summary>
        /// Uses output report id 1 and splits data into report-sized chunks, sending full reports
        /// first. Example: 150 bytes in 64-byte NGA reports go as 62, 62 and 26. Returns 0 after
        /// the last chunk, and 1 on a send failure or when the input is empty.
        /// </summary>
        static private uint beginSendingDataUSB(byte[] aucmpData)
        {
            HidOutputReport hidOutputReport = USBConnection.CreateOutputReport(1);
            while (aucmpData.Length != 0)
            {
                byte[] dataToSend = new byte[(int)hidOutputReport.Data.Length];
                int sentDataLength = 0;
                int headerPadding = ZALNORIA_Device.getProtocolType() == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA ? 2 : 1;
                if (aucmpData.Length > dataToSend.Length - headerPadding)
                {
                    prepareDataToSendContinue(ref sentDataLength, hidOutputReport.Id, dataToSend, aucmpData);
                    if (sendOutputReport(hidOutputReport, dataToSend) == 1) return 1; //failure
                    removeSentData(ref aucmpData, sentDataLength);
                    continue;
                }
                prepareDataToSend(hidOutputReport.Id, dataToSend, aucmpData);
                if (sendOutputReport(hidOutputReport, dataToSend) == 1) return 1; //failure
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// Splits data into writes of at most 20 bytes without response and waits on each. Example:
        /// 45 bytes go as 20, 20 and 5. Returns 0 after the last chunk, and 1 when not connected,
        /// when a write fails, or when the input is empty.
        /// </summary>
        static private uint beginSendingDataBLE(byte[] aucmpData)
        {
            if (BLEDevice.ConnectionStatus == BluetoothConnectionStatus.Connected)
            {
                while (aucmpData.Length != 0)
                {
                    byte[] packet = new byte[(aucmpData.Length > 20 ? 20 : aucmpData.Length)];
                    Array.Copy(aucmpData, 0, packet, 0, packet.Length);
                    Task<GattCommunicationStatus> writeResult = BLEDeviceCharacteristic.WriteValueAsync(packet.AsBuffer(), GattWriteOption.WriteWithoutResponse).AsTask();
                    writeResult.Wait();
                    if (writeResult.Result != GattCommunicationStatus.Success) return 1;
                    if (aucmpData.Length - packet.Length < 1) return 0;
                    byte[] dataRemainder = new byte[aucmpData.Length - packet.Length];
                    Array.Copy(aucmpData, packet.Length, dataRemainder, 0, aucmpData.Length - packet.Length);
                    aucmpData = dataRemainder;
                }
            }
            return 1;
        }

        static private uint sendOutputReport(HidOutputReport outputReport, byte[] data)
        {
            outputReport.Data = getDataBufferFromBytes(data);
            return sendOutputReportSync(outputReport);
        }

        /// <summary>
        /// Runs the async send on a pool thread and blocks until it ends; any exception becomes
        /// result 1, otherwise 0.
        /// </summary>
        static private uint sendOutputReportSync(HidOutputReport outputReport)
        {
            uint outputReportSent = 0;
            Task task = Task.Run(async () =>
            {
                try
                {
                    await USBConnection.SendOutputReportAsync(outputReport);
                }
                catch (Exception e)
                {
                    outputReportSent = 1;
                }
            });
            task.Wait();
            return outputReportSent;
        }

        static private uint usb_GetResponseNGA(byte[] aucmpData, uint len, uint auiWaitMs)
        {
            return waitForInputReport(aucmpData, auiWaitMs);
        }

        /// <summary>
        /// Picks the HID or BLE receive buffer by interface; other interfaces return 0, which
        /// callers treat as no data.
        /// </summary>
        static private uint usb_GetResponseIDG(byte[] aucmpData, uint auiWaitMs)
        {
            switch (ZALNORIA_Device.getConnectionType())
            {
                case DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB:
                    return waitForInputReport(aucmpData, auiWaitMs);
                case DEVICE_INTERFACE_Types.DEVICE_INTERFACE_BLE:
                    return waitForBLEResponse(aucmpData, auiWaitMs);
                default:
                    return 0;
            }
        }

        static private uint usb_Write(byte[] aucmpData, int auiWaitMs)
        {
            return beginSendingDataUSB(aucmpData);
        }

        static private uint usb_WriteIDG(byte[] aucmpData, int auiWaitMs)
        {
            switch (ZALNORIA_Device.getConnectionType())
            {
                case DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB:
                    return beginSendingDataUSB(aucmpData);
                case DEVICE_INTERFACE_Types.DEVICE_INTERFACE_BLE:
                    return beginSendingDataBLE(aucmpData);
                default:
                    return 1;
            }
        }

        static public void usb_Close()
        {
            closeUSBConnection();
        }

        /// <summary>
        /// VID and PID are cut to 16 bits; returns the first non-empty collection over the usage
        /// pairs, or null when none match.
        /// </summary>
        static private DeviceInformationCollection findAllAttachedDevicesWithinUsageTable(uint auiVid, uint auiPid)
        {
            foreach (KeyValuePair<ushort, ushort> entry in usageTable)
            {
                DeviceInformationCollection devices = findAllAttachedDevicesByUsagePageAndID(entry.Key, entry.Value, (ushort)auiVid, (ushort)auiPid);
                if (devices != null) return devices;
            }
            return null;
        }

        /// <summary>
        /// Blocks on FindAllAsync and returns null instead of an empty collection, so callers only
        /// test for null.
        /// </summary>
        static private DeviceInformationCollection findAllAttachedDevicesByUsagePageAndID(ushort usagePage, ushort usageID, ushort VID, ushort PID)
        {
            DeviceInformationCollection devices = null;
            DeviceInformation.FindAllAsync(HidDevice.GetDeviceSelector(usagePage, usageID, VID, PID)).AsTask().ContinueWith((findDevices) =>
            {
                devices = findDevices.Result;
            }).Wait();
            if (devices.Count > 0) return devices;
            return null;
        }

        static private void closeUSBConnection()
        {
            if (USBConnection != null) USBConnection.Dispose();
        }

        /// <summary>
        /// Blocks until the device opens, then subscribes to input reports, which are not received
        /// until this handler is attached.
        /// </summary>
        static private void establishUSBConnectionWithDevice(DeviceInformation device)
        {
            HidDevice.FromIdAsync(device.Id, FileAccessMode.ReadWrite).AsTask().ContinueWith((openConnection) =>
            {
                USBConnection = openConnection.Result;
            }).Wait();
            attachEventHandlersToUSBConnection();
        }

        static private void attachEventHandlersToUSBConnection()
        {
            USBConnection.InputReportReceived += inputReportReceivedEvent;
        }

        /// <summary>
        /// Busy-spins without sleeping until a report is flagged or the time is up, and returns 0
        /// on timeout. The caller's array must hold the published length (callers pass 4096 bytes).
        /// Clearing the flag lets the next report be accepted.
        /// </summary>
        static private uint waitForInputReport(byte[] aucmpData, uint auiWaitMs)
        {
            Stopwatch watch = new Stopwatch();
            watch.Start();
            do { } while (!inputReportReceived && watch.ElapsedMilliseconds < auiWaitMs);
            watch.Stop();
            if (!inputReportReceived) return 0;
            Array.Copy(inputReportData, aucmpData, inputReportDataLength);
            inputReportReceived = false;
            return inputReportDataLength;
        }

        /// <summary>
        /// Same wait for BLE; clearing BLEResponseReceived also releases the notification handler
        /// that setBLEResponseReceived is holding.
        /// </summary>
        static private uint waitForBLEResponse(byte[] aucmpData, uint auiWaitMs)
        {
            Stopwatch watch = new Stopwatch();
            watch.Start();
            do { } while (!BLEResponseReceived && watch.ElapsedMilliseconds < auiWaitMs);
            watch.Stop();
            if (!BLEResponseReceived) return 0;
            Array.Copy(BLEResponseData, aucmpData, BLEResponseDataLength);
            BLEResponseReceived = false;
            return BLEResponseDataLength;
        }

        /// <summary>
        /// DetachBuffer gives the written bytes as an IBuffer that stays usable after the writer is
        /// disposed.
        /// </summary>
        static private IBuffer getDataBufferFromBytes(byte[] data)
        {
            IBuffer dataBuffer = null;
            DataWriter writer = new DataWriter();
            writer.WriteBytes(data);
            dataBuffer = writer.DetachBuffer();
            writer.Dispose();
            return dataBuffer;
        }

        /// <summary>
        /// Removes the leading run of bytes equal to 204 and lowers rc by its length; the loop
        /// stops at the first other byte by setting i to the end. Example: 10 bytes starting 204,
        /// 204 leave 8 and rc 8. Null becomes an empty array with rc unchanged.
        /// </summary>
        private void filterCC(ref byte[] results, ref int rc)
        {
            if (results == null) { results = new byte[0]; return; }
            if (results.Length == 0) return;
            if (results[0] != 204) return;
            int length = 0;
            for (int i = 0; i < results.Length; i++)
            {
                if (results[i] == 204) length++;
                else i = results.Length;
            }
            byte[] temp = new byte[results.Length - length];
            Array.Copy(results, length, temp, 0, temp.Length);
            results = new byte[temp.Length];
            Array.Copy(temp, results, temp.Length);
            rc = rc - length;
        }



        /// <summary>
        /// One read into a 4096-byte scratch buffer, trimmed to the count and filtered; on 0 the
        /// caller's array is left as it was.
        /// </summary>
        public uint usb_GetResponseITPParse(ref byte[] aucmpData, uint len, uint auiWaitMs)
        {
            byte[] aucmpData_2 = new byte[4096];
            int rc = (int)usb_GetResponseNGA(aucmpData_2, len, auiWaitMs);
            if (rc > 0)
            {
                aucmpData = new byte[rc];
                for (int i = 0; i < rc; i++) aucmpData[i] = aucmpData_2[i];
                filterCC(ref aucmpData, ref rc);

            }

            return (uint)rc;

        }



        /// <summary>
        /// Joins chunks until an NGA frame is whole: at least 4 bytes and 6 + the little-endian
        /// length in bytes 1 and 2. Example: bytes 1 and 2 of 100 and 0 need 106; a 62-byte chunk
        /// and then a 44-byte chunk finish it. A read that times out returns the partial count.
        /// </summary>
        public uint usb_GetResponseNGAParse(ref byte[] aucmpData, uint len, uint auiWaitMs)
        {
            byte[] aucmpData_2 = new byte[4096];
            int rc = (int)usb_GetResponseNGA(aucmpData_2, len, auiWaitMs);
            if (rc > 0)
            {
                aucmpData = new byte[rc];
                for (int i = 0; i < rc; i++) aucmpData[i] = aucmpData_2[i];
                filterCC(ref aucmpData, ref rc);
            }
            while (rc != 0 && (rc < 4 || (rc > 3 && rc < 6 + aucmpData[1] + aucmpData[2] * 256)))
            {
                byte[] rest = new byte[1000];
                aucmpData_2 = new byte[4096];
                int rc2 = (int)usb_GetResponseNGA(aucmpData_2, len, auiWaitMs);
                if (rc2 == 0) return (uint)rc;
                if (rc > 0)
                {
                    rest = new byte[rc2];
                    for (int i = 0; i < rc2; i++) rest[i] = aucmpData_2[i];
                    filterCC(ref rest, ref rc2);
                }

                if (rc2 > 0)
                {
                    byte[] temp = new byte[rc + rc2];
                    Array.Copy(aucmpData, temp, rc);
                    Array.Copy(rest, 0, temp, rc, rc2);
                    rc += rc2;
                    aucmpData = new byte[rc];
                    Array.Copy(temp, aucmpData, rc);
                }
            }
            return (uint)rc;
        }

        /// <summary>
        /// The first chunk decides: 0 returns 0, and in RKI mode a first byte of 2 returns at once.
        /// The header test returns 0 only when every listed condition holds, so a chunk is kept
        /// when byte 0 is 86, 1 or 3, byte 1 is 105 or 0, or byte 2 is 86.
        /// </summary>
        public uint usb_GetResponseIDGParse(ref byte[] aucmpData, uint auiWaitMs)
        {
            byte[] aucmpData_2 = new byte[4096];
            int rc = (int)usb_GetResponseIDG(aucmpData_2, auiWaitMs);
            if (rc == 0)
            {
                return (uint)rc;
            }
            if (rc > 0)
            {
                aucmpData = new byte[rc];
                Array.Copy(aucmpData_2, aucmpData, rc);
                filterCC(ref aucmpData, ref rc);
            }

            if (aucmpData_2[0] == 2 && inRKI)
            {
                return (uint)aucmpData.Length;
            }

            if (aucmpData_2[0] != 86 && aucmpData_2[1] != 105 && aucmpData_2[2] != 86 && aucmpData_2[0] != 1 && aucmpData_2[0] != 3 && aucmpData_2[1] != 0)
            {

                return 0;
            }
            // A frame is whole at 16 bytes with byte 8 zero, or with byte 8 equal to 50 and at
            // least 16 + the big-endian length in bytes 12 and 13. Otherwise it reads another
            // chunk, and a timed-out read returns what was joined; a frame with any other byte 8
            // keeps reading until a read times out.
            while (true)
            {
                if (rc == 16 && aucmpData[8] == 0)
                {
                    return (uint)rc;
                }
                if (rc > 13 && aucmpData[8] == 50)
                {
                    if (rc >= 16 + aucmpData[13] + aucmpData[12] * 256)
                    {
                        return (uint)rc;
                    }
                    else if (rc == 16 + aucmpData_2[13] + aucmpData_2[12] * 256 - 1)
                    {
                        rc++;
                        aucmpData = new byte[rc];
                        Array.Copy(aucmpData_2, aucmpData, rc);
                        return (uint)rc;
                    }
                    else if (rc == 16 + aucmpData_2[13] + aucmpData_2[12] * 256 - 2)
                    {
                        rc++;
                        rc++;
                        aucmpData = new byte[rc];
                        Array.Copy(aucmpData_2, aucmpData, rc);
                        return (uint)rc;
                    }

                }


                byte[] rest = new byte[1000];
                int rc2 = (int)usb_GetResponseIDG(aucmpData_2, auiWaitMs);
                if (rc2 == 0)
                {
                    return (uint)rc;
                }
                if (rc2 > 0)
                {
                    rest = new byte[rc2];
                    for (int i = 0; i < rc2; i++) rest[i] = aucmpData_2[i];
                    filterCC(ref rest, ref rc2);
                }

                if (rc2 > 0)
                {
                    byte[] temp = new byte[rc + rc2];
                    Array.Copy(aucmpData, temp, rc);
                    Array.Copy(rest, 0, temp, rc, rc2);
                    rc += rc2;
                    aucmpData = new byte[rc];
                    Array.Copy(temp, aucmpData, rc);
                }
            }
        }


        /// <summary>
        /// Reports the outgoing bytes, writes and then reads by protocol; the NGA path waits 100 ms
        /// before reading. The caller's aucmpResp must not be null, because its length is read
        /// below even when nothing arrived.
        /// </summary>
        public uint usb_SendCommand(uint auiVid, uint auiPid, byte[] aucmpSource, ref byte[] aucmpResp, int len, int auiWaitMs)
        {
            ZALNORIA_Device.sendDataSentCallback(deviceType, aucmpSource);
            byte[] aucmpData_2 = new byte[4096];
            int rc = 0;
            if (protocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG)
            {
                usb_WriteIDG(aucmpSource, aucmpSource.Length);
                rc = (int)usb_GetResponseIDGParse(ref aucmpData_2, (uint)auiWaitMs);


            }
            else if (protocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_KB)
            {
                rc = (int)usbkb_SendCommandITPRaw(auiVid, auiPid, aucmpSource, aucmpSource.Length, aucmpData_2, len, auiWaitMs);
                if (aucmpData_2[0] == 24) rc = 1;
            }
            else
            {
                usb_Write(aucmpSource, aucmpSource.Length);
                Common.pause(100);
                rc = (int)usb_GetResponseNGAParse(ref aucmpData_2, (uint)len, (uint)auiWaitMs);

            }
            // Any negative count returns 0 at this point.
            if (rc == -1 || rc == -7 || rc < 0)
            {
                return 0;
            }
            if (rc > 0)
            {
                aucmpResp = new byte[rc];
                Buffer.BlockCopy(aucmpData_2, 0, aucmpResp, 0, rc);
                filterCC(ref aucmpResp, ref rc);
            }
            // When awaitDataFrame was called and the first reply is a 16-byte frame with byte 11
            // zero, that reply is reported and a second IDG read replaces it. The flag is cleared
            // after every call, so each awaitDataFrame covers one exchange.
            if (_DataFrame && aucmpResp.Length == 16 && aucmpResp[11] == 0)
            {
                ZALNORIA_Device.sendDataReceiveCallback(deviceType, aucmpResp);
                aucmpData_2 = new byte[4096];
                rc = (int)usb_GetResponseIDGParse(ref aucmpData_2, (uint)auiWaitMs);
                if (rc > 0)
                {
                    aucmpResp = new byte[rc];
                    for (int i = 0; i < rc; i++) aucmpResp[i] = aucmpData_2[i];
                    filterCC(ref aucmpResp, ref rc);
                }
            }
            _DataFrame = false;
            return (uint)rc;
        }

        public bool usb_LookForDevice(uint auiVid, uint auiPid)
        {
            if (protocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_KB) return usbkb_Open(auiVid, auiPid);
            return usb_LookDevice(auiVid, auiPid);
        }

        #endregion

        #region Serial

        protected bool _portIsOpened
        {
            get => __portIsOpened;
            set => __portIsOpened = value;
        }

        public bool serial_IsOpened()
        {
            return _portIsOpened;
        }

        static private DeviceInformationCollection findAllAttachedSerialDevices()
        {
            Task<DeviceInformationCollection> findAttachedSerialDevices = DeviceInformation.FindAllAsync(SerialDevice.GetDeviceSelector()).AsTask();
            findAttachedSerialDevices.Wait();
            return findAttachedSerialDevices.Result;
        }

        static private SerialDevice getEstablishedSerialConnectionWithDevice(DeviceInformation device)
        {
            Task<SerialDevice> openConnectionWithDevice = SerialDevice.FromIdAsync(device.Id).AsTask();
            openConnectionWithDevice.Wait();
            return openConnectionWithDevice.Result;
        }

        static private void addDeviceInformationToList(SerialDevice device, List<ZALNORIA_Device.DEVICE_INFO> deviceInfoList)
        {
            ZALNORIA_Device.DEVICE_INFO info = default(ZALNORIA_Device.DEVICE_INFO);
            info.portName = device.PortName;
            deviceInfoList.Add(info);
        }

        /// <summary>
        /// Opens a port only to see that it can be opened, records its name and disposes it at
        /// once; _available is only ever set to true.
        /// </summary>
        static private void testSerialPortConnection(DeviceInformation serialPort, List<ZALNORIA_Device.DEVICE_INFO> deviceInfoList, ref bool _available)
        {
            SerialDevice port = getEstablishedSerialConnectionWithDevice(serialPort);
            if (port != null) 
            {
                addDeviceInformationToList(port, deviceInfoList);
                _available = true;
                port.Dispose();
            }
        }

        /// <summary>
        /// A nonzero baudRate overrides the Profile default for the device type; parity, data bits
        /// and stop bits always come from Profile.
        /// </summary>
        private void configureSerialPortSettings()
        {
            myPort.BaudRate = (uint)(baudRate != 0 ? baudRate : Profile.serialBaudRate(deviceType));
            myPort.Parity = Profile.serialParity(deviceType);
            myPort.DataBits = (ushort)Profile.serialBits(deviceType);
            myPort.StopBits = Profile.serialStopBits(deviceType);
            myPort.Handshake = SerialHandshake.None;
        }

        /// <summary>
        /// Builds a selector for "COM" plus the number given and returns the collection, which may
        /// be empty.
        /// </summary>
        private DeviceInformationCollection findAttachedSerialDevicesByCOMPort(string COMPort)
        {
            DeviceInformationCollection devices = null;
            DeviceInformation.FindAllAsync(SerialDevice.GetDeviceSelector("COM" + COMPort)).AsTask().ContinueWith((findDevices) =>
            {
                devices = findDevices.Result;
            }).Wait();
            return devices;
        }

        private void establishSerialConnectionWithDevice(DeviceInformation device)
        {
            SerialDevice.FromIdAsync(device.Id).AsTask().ContinueWith((deviceConnection) =>
            {
                myPort = deviceConnection.Result;
            }).Wait();
        }

        /// <summary>
        /// DetachStream before Dispose keeps the port's output stream open, since disposing an
        /// attached DataWriter also closes its stream.
        /// </summary>
        static private void sendDataViaSerialPort(IOutputStream outputStream, byte[] data)
        {
            DataWriter writer = new DataWriter(outputStream);
            writer.WriteBytes(data);
            writer.StoreAsync().AsTask().Wait();
            writer.DetachStream();
            writer.Dispose();
        }

        /// <summary>
        /// Does nothing when the port is not open, and reports the bytes as sent only after the
        /// write has been stored.
        /// </summary>
        public void serial_Write(byte[] command, int timeout)
        {
            if (myPort == null || !serial_IsOpened()) return;

            sendDataViaSerialPort(myPort.OutputStream, command);

            ZALNORIA_Device.sendDataSentCallback(deviceType, command);
        }

        /// <summary>
        /// Partial mode lets LoadAsync finish with whatever bytes are ready, up to 1024. The wait
        /// is synchronous, so the call blocks until the load completes, and DetachStream keeps the
        /// input stream usable for the next read.
        /// </summary>
        static private byte[] readDataViaSerialPort(IInputStream inputStream)
        {
            DataReader reader = new DataReader(inputStream);
            reader.InputStreamOptions = InputStreamOptions.Partial;
            Task<uint> loadResult = reader.LoadAsync(1024).AsTask();
            loadResult.Wait();
            byte[] data = new byte[loadResult.Result];
            reader.ReadBytes(data);
            reader.DetachStream();
            reader.Dispose();
            return data;
        }

        /// <summary>
        /// The first read always happens; further reads run only while nothing has arrived and the
        /// time is under timeout, checked between blocking reads. The response is replaced with an
        /// array of the exact size.
        /// </summary>
        static private uint waitForSerialInput(ref byte[] response, int timeout)
        {
            byte[] data = readDataViaSerialPort(myPort.InputStream);
            Stopwatch watch = new Stopwatch();
            watch.Start();
            while (data.Length == 0 && watch.ElapsedMilliseconds < timeout) data = readDataViaSerialPort(myPort.InputStream);
            watch.Stop();
            if (data.Length == 0) return 0;
            response = new byte[data.Length];
            Array.Copy(data, response, data.Length);
            return (uint)response.Length;
        }

        public uint serial_Read(ref byte[] response, int timeout)
        {
            if (myPort == null || !serial_IsOpened()) return 0;
            return waitForSerialInput(ref response, timeout);
        }

        /// <summary>
        /// Returns true when at least one enumerated serial port could be opened; each opened
        /// port's name is added to the list.
        /// </summary>
        public static bool detectSerialDevice(int baud, List<ZALNORIA_Device.DEVICE_INFO> arrayDeviceInfo)
        {
            bool _available = false;
            DeviceInformationCollection devices = findAllAttachedSerialDevices();
            foreach (DeviceInformation serialPort in devices) testSerialPortConnection(serialPort, arrayDeviceInfo, ref _available);
            return _available;
        }

        /// <summary>
        /// Only for SPECTRUM_PRO, and the value is cached once nonzero. The reply must start with 6
        /// and be over 60 bytes: a block sized by bytes 6 and 7 is skipped from offset 8, then one
        /// little-endian length-prefixed field, and the next field is the version text. The digits
        /// after its last dot are parsed, e.g. "1.2.15" gives 15; non-digits make Convert.ToInt32
        /// throw.
        /// </summary>
        public int getAppVersion()
        {
            if (deviceType == ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_SPECTRUM_PRO && appVersion == 0)
            {
                byte[] response = new byte[0];
                byte[] package = new byte[] { 35 };
                ZALNORIA_Device.SharedController.device_sendMacDataCommand(118, package, null, false, ref response);
                if (response == null || response.Length == 0) return appVersion;
                if (response.Length > 60 && response[0] == 6)
                {
                    int position = 8 + response[6] + response[7] * 256;
                    int length = response[position++];
                    length += response[position++] * 256;
                    position += length;
                    length = response[position++];
                    length += response[position++] * 256;
                    byte[] appVersionInfo = new byte[length];
                    Array.Copy(response, position, appVersionInfo, 0, appVersionInfo.Length);
                    for (int i = 0; i < appVersionInfo.Length; i++)
                    {
                        if (appVersionInfo[i] == 46)  // "."
                            position = i;
                    }
                    byte[] ver = new byte[appVersionInfo.Length - position - 1];
                    Array.Copy(appVersionInfo, position + 1, ver, 0, ver.Length);
                    string verStr = Encoding.UTF8.GetString(ver);
                    if (verStr.Length > 0) 
                        appVersion = Convert.ToInt32(verStr);
                }

            }
            return appVersion;
        }


        #endregion

        #region Connection & Commands

        /// <summary>
        /// Writes a static field, so the choice applies to every instance.
        /// </summary>
        public void persistConnection(bool persist)
        {
            keepConnectionOpen = persist;
        }

        public bool noMAC()
        {
            return true;
        }

        /// <summary>
        /// Sets the number Open appends to "COM" when it looks up the serial port; the default is
        /// 1.
        /// </summary>
        public void setCOM(int com)
        {
            COM = com;
        }

        public int getCOM(ref bool isOpen)
        {
            return 0;
        }

        public void ServerConnectThread()
        {

        }

        /// <summary>
        /// BLE returns true only when already connected, since nothing below opens BLE. Serial
        /// reuses an open port, or opens and configures the first match for COM. USB looks up VID
        /// and PID from Profile and, through usb_LookDevice, reopens the HID handle on every call;
        /// on failure the global device type is cleared and Disconnected is reported.
        /// </summary>
        public bool Open()
        {
            if (connection == DEVICE_INTERFACE_Types.DEVICE_INTERFACE_BLE && BLEDevice != null && BLEDevice.ConnectionStatus == BluetoothConnectionStatus.Connected)
                return true;
            if (connection == DEVICE_INTERFACE_Types.DEVICE_INTERFACE_SERIAL)
            {
                if (_portIsOpened) return true;
                DeviceInformationCollection devices = findAttachedSerialDevicesByCOMPort(COM.ToString());
                if (devices == null || devices.Count == 0) return false;
                establishSerialConnectionWithDevice(devices[0]);
                configureSerialPortSettings();
                _portIsOpened = true;
                return true;
            }
            if (connection == DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB)
            {
                bool found;
                if (protocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_KB)
                    found = usbkb_Open(Profile.getVID(deviceType, protocol, _isSRED, _isAlternate), Profile.getPID(deviceType, protocol, _isSRED, _isAlternate));
                else
                    found = usb_LookDevice(Profile.getVID(deviceType, protocol, _isSRED, _isAlternate), Profile.getPID(deviceType, protocol, _isSRED, _isAlternate));
                if (!found)
                {
                    ZALNORIA_Device.setDeviceType(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_UNKNOWN, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN);
                    ZALNORIA_Device.sendCallback(DeviceState.Disconnected, null, null, null, RETURN_CODE.RETURN_CODE_DO_SUCCESS);
                }
                return found;
            }
            return false;
        }

        /// <summary>
        /// Pauses the background listener before releasing the port; BLE needs no step here because
        /// its handles stay with the watchers.
        /// </summary>
        public void Close()
        {
            pauseListen();
            if (connection == DEVICE_INTERFACE_Types.DEVICE_INTERFACE_SERIAL)
            {
                if (serial_IsOpened())
                {
                    myPort.Dispose();
                    _portIsOpened = false;
                }
                return;
            }
            if (connection == DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB)
            {
                if (protocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_KB) usbkb_Close();
                else usb_Close();
            }
        }

        protected bool _DataFrame
        {
            get => __DataFrame;
            set => __DataFrame = value;
        }

        /// <summary>
        /// One-shot flag read and cleared by the next usb_SendCommand.
        /// </summary>
        public void awaitDataFrame()
        {
            _DataFrame = true;
        }

        protected bool _possibleResponse
        {
            get => __possibleResponse;
            set => __possibleResponse = value;
        }

        /// <summary>
        /// Makes the next _sendCommand treat an empty reply as success and start listenOnThread so
        /// a late reply is still caught.
        /// </summary>
        public static void possibleResponse()
        {
            MilaRexComm comm = getCurrentComm();
            if (comm == null) return;
            comm.c_possibleResponse();
        }

        public void c_possibleResponse()
        {
            _possibleResponse = true;
        }

        protected bool _noResponse
        {
            get => __noResponse;
            set => __noResponse = value;
        }

        /// <summary>
        /// The next command is only written: on serial the pending bytes are read into
        /// combinedBuffer for the listener, and on USB/BLE no read happens at all.
        /// </summary>
        public static void noResponse()
        {
            MilaRexComm comm = getCurrentComm();
            if (comm == null) return;
            comm.c_noResponse();
        }

        public void c_noResponse()
        {
            _noResponse = true;
        }

        public static void emvCallbackCommitted()
        {
            emvCallbackWaiting = false;
        }

        public static void emvCallbackContinueWhenNoResponse()
        {
            emvCallbackWaiting = true;
        }

        public static RETURN_CODE sendCommand(byte[] command, ref byte[] response, bool wrapNGA, int timeout)
        {
            MilaRexComm comm = getCurrentComm();
            if (comm == null) return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT;
            return comm._sendCommand(command, ref response, wrapNGA, timeout);
        }

        /// <summary>
        /// Rejects a second call while one runs, pauses Profile's listener, and always puts back
        /// the default timeout, clears the busy flag and resumes listening afterwards, whatever the
        /// result.
        /// </summary>
        public RETURN_CODE _sendCommand(byte[] command, ref byte[] response, bool wrapNGA, int timeout)
        {
            if (_inSendCommand) return RETURN_CODE.RETURN_CODE_BUSY;
            _commandTimeout = timeout;
            Profile.pauseListen();
            _inSendCommand = true;
            RETURN_CODE rt = _sendCommand(command, ref response, wrapNGA);
            if (response != null)
            {
                _lastResponse = new byte[response.Length];
                Array.Copy(response, _lastResponse, response.Length);
            }
            _commandTimeout = 1000;
            _inSendCommand = false;
            Profile.resumeListen();
            return rt;
        }

        public static RETURN_CODE sendCommand(byte[] command, ref byte[] response, bool wrapNGA)
        {
            MilaRexComm comm = getCurrentComm();
            if (comm == null) return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT;
            return comm._sendCommand(command, ref response, wrapNGA, _commandTimeout);
        }

        /// <summary>
        /// length counts the valid bytes in data; anything in data after length is dropped.
        /// Example: 5 valid bytes plus 3 extra give an 8-byte array and length 8.
        /// </summary>
        static private void appendData(ref byte[] data, ref int length, byte[] extra, int extraLength)
        {
            byte[] combined = new byte[length + extraLength];
            Array.Copy(data, combined, length);
            Array.Copy(extra, 0, combined, length, extraLength);
            length += extraLength;
            data = combined;
        }

        /// <summary>
        /// Empty input counts as complete so read loops stop when nothing arrived. Otherwise: 16
        /// bytes with byte 8 zero, or byte 8 equal to 50 and at least 16 + big-endian bytes 12 and
        /// 13. Example: bytes 12 and 13 of 0 and 20 need 36.
        /// </summary>
        static private bool isCompleteIDG(byte[] data, int length)
        {
            return length == 0 || length == 16 && data[8] == 0 || length > 13 && data[8] == 50 && length >= 16 + data[13] + data[12] * 256;
        }

        /// <summary>
        /// Empty input is not incomplete; a frame needs 4 bytes for its header and then data[1] +
        /// data[2]*256 + 6 in all. Example: bytes 1 and 2 of 10 and 0 need 16.
        /// </summary>
        static private bool isIncompleteNGA(byte[] data, int length)
        {
            return length != 0 && (length < 4 || length > 3 && length < data[1] + data[2] * 256 + 6);
        }

        /// <summary>
        /// Put in place of a frame when a read times out mid-frame; its bytes 1 and 2 give length
        /// 3, so 3 + 6 = 9 and isIncompleteNGA accepts it, ending the NGA loops. isCompleteIDG
        /// never accepts it, so IDG loops must break out on their own.
        /// </summary>
        static private byte[] createNAKResponse()
        {
            return new byte[] { 2, 3, 0, 21, 0, 3, 22, 24, 3 };
        }

        /// <summary>
        /// Both listeners can start when both wait flags are set.
        /// </summary>
        private RETURN_CODE startAdditionalListeners()
        {
            if (_waitForAdditionalData) listenForData();
            if (_waitForAdditionalDataCM100) listenForDataLoop();
            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }

        /// <summary>
        /// With no follow-up data expected, Profile's background listener is resumed for devices
        /// that listen in the background; otherwise the follow-up listeners start instead, so the
        /// two do not compete for the port.
        /// </summary>
        private RETURN_CODE finishCommand()
        {
            if (!_waitForAdditionalData && !_waitForAdditionalDataCM100)
            {
                if (Profile.listenOnBackground(deviceType)) Profile.resumeListen();
                return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            }
            return startAdditionalListeners();
        }

        private RETURN_CODE finishWithTimeout()
        {
            if (Profile.listenOnBackground(deviceType)) Profile.resumeListen();
            return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
        }

        /// <summary>
        /// The first step reopens the link; for USB, Open reopens the HID handle on every command.
        /// </summary>
        private RETURN_CODE _sendCommand(byte[] command, ref byte[] response, bool wrapNGA)
        {
            if (!Open()) return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT;
            byte[] received = new byte[0];
            int rc = 0;
            if (connection == DEVICE_INTERFACE_Types.DEVICE_INTERFACE_SERIAL || connection == DEVICE_INTERFACE_Types.DEVICE_INTERFACE_BT)
            {
                if (wrapNGA)
                {
                    if (protocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_KB) serial_Write(Common.makeCommandITP(command), _commandTimeout);
                    else serial_Write(Common.makeCommand(command), _commandTimeout);
                }
                else serial_Write(command, _commandTimeout);

                // Reads once so a reply to this command does not reach the listener unframed;
                // anything received is handed to listeners through combinedBuffer.
                if (_noResponse)
                {
                    byte[] pending = new byte[1000];
                    int pendingLength = (int)serial_Read(ref pending, _commandTimeout);
                    if (pendingLength > 0)
                    {
                        combinedBuffer = new byte[pendingLength];
                        Array.Copy(pending, combinedBuffer, pendingLength);
                    }
                    _noResponse = false;
                    return finishCommand();
                }

                rc = (int)serial_Read(ref received, _commandTimeout);
                Common.pause(200);
                // A command longer than 8 bytes that starts with 86 and 105 is read with IDG
                // framing even when the protocol is not IDG.
                bool isIDGCommand = command.Length > 8 && command[0] == 86 && command[1] == 105;
                if (_protocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG | isIDGCommand)
                {
                    // Two empty 1.5 s reads in a row end the loop at the start, but after data
                    // arrives attempt goes back to 0 and the increment makes it 1, so one further
                    // empty read ends it.
                    for (int attempt = 0; attempt < 2; attempt++)
                    {
                        if (isCompleteIDG(received, rc)) break;
                        byte[] more = new byte[1000];
                        int moreLength = (int)serial_Read(ref more, 1500);
                        if (moreLength > 0)
                        {
                            appendData(ref received, ref rc, more, moreLength);
                            attempt = 0;
                        }
                    }
                }
                else if (_protocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA)
                {
                    // A timed-out read mid-frame swaps in the NAK frame, which the length test
                    // accepts, so the loop always ends.
                    while (isIncompleteNGA(received, rc))
                    {
                        byte[] more = new byte[1000];
                        int moreLength = (int)serial_Read(ref more, 1500);
                        if (moreLength > 0) appendData(ref received, ref rc, more, moreLength);
                        else
                        {
                            received = createNAKResponse();
                            rc = 9;
                        }
                    }
                }

                // Success with no data when a late reply was announced; listenOnThread then waits
                // for it.
                if (rc == 0 && _possibleResponse)
                {
                    _possibleResponse = false;
                    waitForAdditionalData(false);
                    listenForData();
                    return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
                }
                _possibleResponse = false;
                if (rc > 0 || _noResponse)
                {
                    if (protocol != DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_KB)
                    {
                        // Bytes beyond the expected frame size are kept in combinedBuffer for the
                        // next listener pass. Example: 30 bytes read for a 20-byte frame leave 10
                        // there; a read of 20 or fewer clears the buffer.
                        int expected = received[1] + received[2] * 256 + 6;
                        if (isIDGCommand) expected = received[13] + received[12] * 256 + 16;
                        if (rc != expected && rc > expected)
                        {
                            combinedBuffer = new byte[rc - expected];
                            Array.Copy(received, expected, combinedBuffer, 0, combinedBuffer.Length);
                            rc = expected;
                            byte[] trimmed = new byte[rc];
                            Array.Copy(received, trimmed, rc);
                            received = trimmed;
                        }
                        else combinedBuffer = null;
                    }
                    if (!_noResponse)
                    {
                        ZALNORIA_Device.sendDataReceiveCallback(deviceType, received);
                        // KB replies are unwrapped by hand: a frame starting with 6 loses two
                        // leading and two trailing bytes, and one starting with 2 loses one
                        // leading and two trailing bytes.
                        if (protocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_KB && received.Length > 4 && received[0] == 6)
                        {
                            response = new byte[received.Length - 4];
                            Array.Copy(received, 2, response, 0, response.Length);
                        }
                        else if (protocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_KB && received.Length > 3 && received[0] == 2)
                        {
                            response = new byte[received.Length - 3];
                            Array.Copy(received, 1, response, 0, response.Length);
                        }
                        else
                        {
                            // A failed check returns FAILED; a frame that fails the wait check
                            // clears _waitForAdditionalData, so finishCommand resumes the
                            // background listener instead of starting listenOnThread.
                            if (!IsEligible(received, ref response)) return RETURN_CODE.RETURN_CODE_FAILED;
                            if (!IsEligibleToWaitAdditionalData(received, ref response)) _waitForAdditionalData = false;
                        }
                    }
                    _noResponse = false;
                    return finishCommand();
                }
                return finishWithTimeout();
            }

            if ((connection == DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB || connection == DEVICE_INTERFACE_Types.DEVICE_INTERFACE_BLE) && protocol != DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_KB)
            {
                if (_noResponse)
                {
                    try
                    {
                        // When enabled, Common.mutex keeps other users of the HID or BLE pipe out
                        // during the write; the catch releases it on the error path as well.
                        if (Common.mutexEnabled) Common.mutex.WaitOne();
                        byte[] outgoing = wrapNGA ? Common.makeCommand(command) : command;
                        ZALNORIA_Device.sendDataSentCallback(deviceType, outgoing);
                        if (protocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG) rc = (int)usb_WriteIDG(outgoing, outgoing.Length);
                        else rc = (int)usb_Write(outgoing, outgoing.Length);
                        if (Common.mutexEnabled) Common.mutex.ReleaseMutex();
                    }
                    catch (Exception)
                    {
                        if (Common.mutexEnabled) Common.mutex.ReleaseMutex();
                        _noResponse = false;
                        rc = 1;
                    }
                    _noResponse = false;
                    if (rc != 0) return RETURN_CODE.RETURN_CODE_FAILED;
                    return finishCommand();
                }

                if (Common.mutexEnabled) Common.mutex.WaitOne();
                rc = (int)usb_SendCommand(Profile.getVID(deviceType, protocol, _isSRED, _isAlternate), Profile.getPID(deviceType, protocol, _isSRED, _isAlternate), wrapNGA ? Common.makeCommand(command) : command, ref received, 1024, _commandTimeout);
                if (Common.mutexEnabled) Common.mutex.ReleaseMutex();

                if (rc == 0 && _possibleResponse)
                {
                    _possibleResponse = false;
                    waitForAdditionalData(false);
                    listenForData();
                    return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
                }
                _possibleResponse = false;
                // The connection is closed before the reply is checked when connections are not
                // kept and nothing more is expected.
                if (!keepConnectionOpen && !_waitForAdditionalData) Close();
                if (rc > 0 || _noResponse)
                {
                    if (!_noResponse)
                    {
                        ZALNORIA_Device.sendDataReceiveCallback(deviceType, received);
                        if (!IsEligible(received, ref response)) return RETURN_CODE.RETURN_CODE_FAILED;
                        if (!IsEligibleToWaitAdditionalData(received, ref response)) _waitForAdditionalData = false;
                    }
                    _noResponse = false;
                    // Some status values in bytes 10 and 11 of frames longer than 12 bytes also
                    // clear the wait flag, so finishCommand resumes background listening.
                    if (rc > 0 && received.Length > 12)
                    {
                        if (received[10] == 96 && received[11] != 0 && received[11] != 99) _waitForAdditionalData = false;
                        if (received[10] == 2 && received[11] != 0) _waitForAdditionalData = false;
                    }
                    return finishCommand();
                }
                // When no reply came but the command's bytes 10 and 11 match, the follow-up
                // listeners still start so a reply that comes later is caught.
                if (command.Length > 11 && command[10] == 2 && (command[11] == 64 || command[11] == 1))
                    return startAdditionalListeners();
                return finishWithTimeout();
            }

            if (protocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_KB)
            {
                if (!_noResponse)
                {
                    if (Common.mutexEnabled) Common.mutex.WaitOne();
                    rc = (int)usb_SendCommand(Profile.getVID(deviceType, protocol, _isSRED, _isAlternate), Profile.getPID(deviceType, protocol, _isSRED, _isAlternate), wrapNGA ? Common.makeCommandITP(command) : command, ref received, 1024, _commandTimeout);
                    if (Common.mutexEnabled) Common.mutex.ReleaseMutex();
                }
                if (!keepConnectionOpen && !_waitForAdditionalData) Close();
                if (rc > 0 || _noResponse)
                {
                    if (!_noResponse)
                    {
                        // Replies over 100 bytes are cut down: 6,0 or 21,0 become that single
                        // byte, and 6,2 frames end one byte after the first 3. Example:
                        // 6,2,A,3,X,… keeps 6,2,A,3,X.
                        if (received.Length > 100)
                        {
                            if (received[0] == 6 && received[1] == 0) received = new byte[] { 6 };
                            else if (received[0] == 21 && received[1] == 0) received = new byte[] { 21 };
                            else if (received[0] == 6 && received[1] == 2)
                            {
                                int end = 2;
                                while (end < received.Length)
                                {
                                    if (received[end++] == 3) break;
                                }
                                byte[] frame = new byte[end + 1];
                                Array.Copy(received, frame, frame.Length);
                                received = frame;
                            }
                        }
                        ZALNORIA_Device.sendDataReceiveCallback(deviceType, received);
                        if (!IsEligibleITP(received, ref response)) return RETURN_CODE.RETURN_CODE_FAILED;
                    }
                    _noResponse = false;
                    return finishCommand();
                }
                return finishWithTimeout();
            }
            _noResponse = false;
            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }

        protected bool _waitForAdditionalDataCM100
        {
            get => __waitForAdditionalDataCM100;
            set => __waitForAdditionalDataCM100 = value;
        }

        protected bool _inListenOnThread
        {
            get => __inListen;
            set => __inListen = value;
        }

        protected bool _waitForAdditionalData_BufferMode
        {
            get => __waitForAdditionalData_BufferMode;
            set => __waitForAdditionalData_BufferMode = value;
        }

        protected bool _waitForAdditionalData
        {
            get => __waitForAdditionalData;
            set => __waitForAdditionalData = value;
        }

        /// <summary>
        /// Callers set this before a command whose reply is followed by more frames; it also clears
        /// any earlier cancellation.
        /// </summary>
        public static void waitForAdditionalData(bool _bufferMode = false)
        {
            MilaRexComm comm = getCurrentComm();
            if (comm == null) return;
            comm.c_waitForAdditionalData(_bufferMode);
        }

        public static void waitForAdditionalDataCM100()
        {
            MilaRexComm comm = getCurrentComm();
            if (comm == null) return;
            comm.c_waitForAdditionalDataCM100();
        }

        public static void cancelWaitForAdditionalData()
        {
            MilaRexComm comm = getCurrentComm();
            if (comm == null) return;
            comm.c_cancelWaitForAdditionalData();
        }

        public void c_waitForAdditionalData(bool _bufferMode = false)
        {
            _waitForAdditionalData = true;
            _waitForAdditionalData_BufferMode = _bufferMode;
            _transactionCancelled = false;
        }

        public void c_waitForAdditionalDataCM100()
        {
            _waitForAdditionalDataCM100 = true;
            _transactionCancelled = false;
        }

        public void c_cancelWaitForAdditionalData()
        {
            _waitForAdditionalData = false;
        }

        protected uint _listenTimeout
        {
            get => __listenTimeout;
            set => __listenTimeout = value;
        }

        /// <summary>
        /// Starts the background listener on a pool thread unless a command is in flight, in which
        /// case the command's own resumeListen restarts it later.
        /// </summary>
        public void deviceConnected()
        {
            if (Profile.listenOnBackground(deviceType) && !_inSendCommand)
                Task.Factory.StartNew(() => listenForDataOnThread(), CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
        }

        public static void setListenTimeout(int milliseconds)
        {
            MilaRexComm comm = getCurrentComm();
            if (comm == null) return;
            comm._setListenTimeout(milliseconds);
        }

        public void _setListenTimeout(int milliseconds)
        {
            _listenTimeout = (uint)milliseconds;
        }

        protected bool _listenForData
        {
            get => __listenForData;
            set => __listenForData = value;
        }

        protected bool _listenForEMVData
        {
            get => __listenForEMVData;
            set => __listenForEMVData = value;
        }

        protected bool _inListenForData
        {
            get => __inListenForData;
            set => __inListenForData = value;
        }

        /// <summary>
        /// Ends the polling in listenOnThreadLoop at its next check and turns off buffer mode for
        /// listenOnThread.
        /// </summary>
        public static void cancelListenForDataLoop()
        {
            MilaRexComm comm = getCurrentComm();
            if (comm == null) return;
            comm._cancelListenForDataLoop = true;
            comm._waitForAdditionalData_BufferMode = false;
        }

        protected bool _cancelListenForDataLoop
        {
            get => __cancelListenForDataLoop;
            set => __cancelListenForDataLoop = value;
        }

        /// <summary>
        /// Skips work when nothing listens or the device does not listen in the background. After
        /// clearing the run flag it waits 300 ms plus up to 1.8 s for each loop, then forces both
        /// flags false even if a loop is still running, which also ends the USB loop that tests
        /// _inListenOnThread.
        /// </summary>
        public void pauseListen()
        {
            if (!_listenForData && !_inListenOnThread) return;
            if (!Profile.listenOnBackground(deviceType)) return;
            _listenForData = false;
            Common.pause(300);
            for (int count = 0; _inListenForData && count < 6; count++) Common.pause(300);
            for (int count = 0; _inListenOnThread && count < 6; count++) Common.pause(300);
            _inListenForData = false;
            _inListenOnThread = false;
        }

        /// <summary>
        /// Starts only when not already running, background listening is on, burst mode and auto
        /// poll are both set, and no EMV processing is under way.
        /// </summary>
        public void resumeListen()
        {
            if (_listenForData) return;
            if (!Profile.listenOnBackground(deviceType)) return;
            if (!_burstMode || !_autoPoll || _processingEMV) return;
            Task.Factory.StartNew(() => listenForDataOnThread(), CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
        }

        /// <summary>
        /// Clears the EMV flag and waits with no time limit until listenOnThread exits; it returns
        /// false without waiting when no listener runs. The listener then returns without passing
        /// on a final result, and pausedEMV lets resumeEMVListen start it again.
        /// </summary>
        public bool pauseEMVListen()
        {
            if (!_inListenOnThread) return false;
            _listenForEMVData = false;
            Common.pause(300);
            while (_inListenOnThread) Common.pause(300);
            pausedEMV = true;
            return true;
        }

        /// <summary>
        /// Restarts through listenForData, which on serial also closes and reopens the port.
        /// </summary>
        public void resumeEMVListen()
        {
            if (_inListenOnThread) return;
            if (!pausedEMV) return;
            pausedEMV = false;
            Task.Factory.StartNew(() => listenForData(), CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
        }

        /// <summary>
        /// Runs until pauseListen clears _listenForData, passing each whole frame to the
        /// received-data callback and to processReceivedData. _inListenForData is cleared after
        /// each pass so pauseListen can see when a pass has finished.
        /// </summary>
        private void listenForDataOnThread()
        {
            if (_inListenForData) return;
            byte[] data = null;
            int length = 0;
            if (!Profile.listenOnBackground(deviceType)) return;
            _listenForData = true;
            while (_listenForData)
            {
                _inListenForData = true;
                if (connection == DEVICE_INTERFACE_Types.DEVICE_INTERFACE_SERIAL || connection == DEVICE_INTERFACE_Types.DEVICE_INTERFACE_BT)
                {
                    if (combinedBuffer != null && combinedBuffer.Length != 0)
                    {
                        length = combinedBuffer.Length;
                        data = new byte[length];
                        Array.Copy(combinedBuffer, data, length);
                        combinedBuffer = null;
                    }
                    else length = (int)serial_Read(ref data, 1500);

                    if (_protocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA)
                    {
                        // Unlike _sendCommand there is no NAK here: an incomplete NGA frame keeps
                        // this loop reading until enough bytes arrive.
                        while (isIncompleteNGA(data, length))
                        {
                            byte[] more = new byte[1000];
                            int moreLength = (int)serial_Read(ref more, 1500);
                            if (moreLength > 0) appendData(ref data, ref length, more, moreLength);
                        }
                    }
                    if (_protocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG)
                    {
                        // IDG also stops on chunks starting 1,0 or 3,0, and on an empty read,
                        // since isCompleteIDG accepts length 0.
                        while (!(isCompleteIDG(data, length) || data[0] == 1 && data[1] == 0 || data[0] == 3 && data[1] == 0))
                        {
                            byte[] more = new byte[1000];
                            int moreLength = (int)serial_Read(ref more, 1500);
                            if (moreLength > 0) appendData(ref data, ref length, more, moreLength);
                        }
                    }
                    if (length > 0)
                    {
                        ZALNORIA_Device.sendDataReceiveCallback(deviceType, data);
                        ZALNORIA_Device.processReceivedData(deviceType, data);
                    }
                }
                else if (connection == DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB)
                {
                    // USB reads wait 200 ms, and an empty read sleeps 300 ms before the next pass.
                    byte[] buffer = new byte[4096];
                    if (protocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG)
                    {
                        length = (int)usb_GetResponseIDGParse(ref buffer, 200);
                        filterCC(ref buffer, ref length);
                        if (length > 0)
                        {
                            data = new byte[length];
                            Buffer.BlockCopy(buffer, 0, data, 0, length);
                            filterIDGExtraData(ref data);
                            ZALNORIA_Device.sendDataReceiveCallback(deviceType, data);
                            ZALNORIA_Device.processReceivedData(deviceType, data);
                        }
                        else Common.pause(300);
                    }
                    else
                    {
                        length = (int)usb_GetResponseNGAParse(ref buffer, 1024, 200);
                        filterCC(ref buffer, ref length);
                        if (length > 0)
                        {
                            data = new byte[length];
                            Buffer.BlockCopy(buffer, 0, data, 0, length);
                            ZALNORIA_Device.sendDataReceiveCallback(deviceType, data);
                            ZALNORIA_Device.processReceivedData(deviceType, data);
                        }
                        else Common.pause(300);
                    }
                }
                _inListenForData = false;
            }
        }

        /// <summary>
        /// Removes each 63-byte block whose bytes at offsets 0, 10, 20, 30, 40 and 62 are all 204,
        /// then scans the shorter array again until none is found. Only start positions below
        /// Length - 64 are checked, so a block must be followed by at least one byte to be found.
        /// </summary>
        private void filterIDGExtraData(ref byte[] results)
        {
            bool done = false;
            while (!done)
            {
                done = true;
                for (int i = 0; i < results.Length - 64; i++)
                {
                    int length = results.Length;
                    if (results[i] == 204 && results[i + 10] == 204 && results[i + 20] == 204 && results[i + 30] == 204 && results[i + 40] == 204 && results[i + 62] == 204)
                    {
                        done = false;
                        byte[] remaining = new byte[length - 63];
                        if (i == 0)
                        {
                            if (length == 63)
                            {
                                results = new byte[0];
                                return;
                            }
                            Buffer.BlockCopy(results, 63, remaining, 0, length - 63);
                        }
                        else
                        {
                            Buffer.BlockCopy(results, 0, remaining, 0, i);
                            Buffer.BlockCopy(results, i + 63, remaining, i, length - i - 63);
                        }
                        i = length;
                        results = new byte[length - 63];
                        Buffer.BlockCopy(remaining, 0, results, 0, results.Length);
                    }
                }
            }
        }

        public static void resetWaitingTime()
        {
            TimeBegin = DateTime.Now;
        }

        /// <summary>
        /// Milliseconds since the shared TimeBegin are compared with this instance's
        /// _listenTimeout.
        /// </summary>
        private bool listenTimedOut()
        {
            return Common.getTimeLastMillSeconds(TimeBegin, DateTime.Now) > _listenTimeout;
        }

        /// <summary>
        /// Callers check that the frame has at least 7 bytes first; true for the three frame shapes
        /// that parserEMVCallback and the keypress handling work on.
        /// </summary>
        static private bool isEMVCallbackFrame(byte[] data)
        {
            return data[3] == 73 && data[4] == 114 || (data[3] == 37 || data[3] == 39) && data[5] == 176 || data[4] == 87 && data[6] == 80;
        }

        /// <summary>
        /// One follow-up listener at a time. Serial/BT reads frames and splits out callbacks;
        /// USB/BLE waits for one reply or runs the EMV callback loop for the listed device types;
        /// KB polls. Each branch ends by passing a final result on and resuming background
        /// listening, unless pauseEMVListen stopped it.
        /// </summary>
        private void listenOnThread()
        {
            if (_inListenOnThread) return;
            _inListenOnThread = true;
            _listenForEMVData = true;
            _transactionCancelled = false;
            byte[] result = null;
            int length = 0;
            if (connection == DEVICE_INTERFACE_Types.DEVICE_INTERFACE_SERIAL || connection == DEVICE_INTERFACE_Types.DEVICE_INTERFACE_BT)
            {
                resetWaitingTime();
                byte[] buffer = new byte[2048];
                do
                {
                    // Checked at the top of every pass, so clearing the wait flag or cancelling
                    // ends the listener without sending the closing single-byte result.
                    if (!_waitForAdditionalData || _transactionCancelled)
                    {
                        _waitForAdditionalData = false;
                        _inListenOnThread = false;
                        return;
                    }
                    if (listenTimedOut()) break;
                    if (combinedBuffer != null && combinedBuffer.Length != 0)
                    {
                        length = combinedBuffer.Length;
                        Array.Copy(combinedBuffer, buffer, length);
                        combinedBuffer = null;
                    }
                    else length = (int)serial_Read(ref buffer, 1500);

                    if (_protocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA)
                    {
                        while (isIncompleteNGA(buffer, length))
                        {
                            byte[] more = new byte[1000];
                            int moreLength = (int)serial_Read(ref more, 1500);
                            if (moreLength > 0) appendData(ref buffer, ref length, more, moreLength);
                            else
                            {
                                buffer = createNAKResponse();
                                length = 9;
                            }
                        }
                    }
                    if (_protocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG)
                    {
                        while (!isCompleteIDG(buffer, length))
                        {
                            byte[] more = new byte[1000];
                            int moreLength = (int)serial_Read(ref more, 1500);
                            if (moreLength <= 0)
                            {
                                buffer = createNAKResponse();
                                length = 9;
                                break;
                            }
                            appendData(ref buffer, ref length, more, moreLength);
                        }
                    }
                    // For IDG, bytes beyond the size in header bytes 12 and 13 plus 16 are kept in
                    // combinedBuffer for the next pass.
                    if (length > 14 && _protocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG)
                    {
                        int expected = buffer[13] + buffer[12] * 256 + 16;
                        if (length != expected && length > expected)
                        {
                            combinedBuffer = new byte[length - expected];
                            Array.Copy(buffer, expected, combinedBuffer, 0, combinedBuffer.Length);
                            length = expected;
                        }
                        else combinedBuffer = null;
                    }
                    int position = 0;
                    // An empty pass continues to the loop condition, which tests cancellation and
                    // the EMV flag before reading again.
                    if (length <= 0)
                    {
                        if (!_waitForAdditionalData || _transactionCancelled)
                        {
                            _waitForAdditionalData = false;
                            _inListenOnThread = false;
                            return;
                        }
                        continue;
                    }

                    byte[] received = new byte[length];
                    Array.Copy(buffer, received, length);
                    ZALNORIA_Device.sendDataReceiveCallback(deviceType, received);
                    // When Common.CheckPackage rejects the bytes and CheckNGAResponse returns 0,
                    // up to 25 tries read more data, join it on and check the package again.
                    if (protocol != DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG && protocol != DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_KB && !Common.CheckPackage(buffer, length, ref position))
                    {
                        int check = Common.CheckNGAResponse(buffer, length, ref position);
                        int attempts = 0;
                        int extraLength = 0;
                        while (attempts < 25 && check == 0 && extraLength <= 0)
                        {
                            attempts++;
                            Common.pause(20);
                            extraLength = (int)serial_Read(ref result, (int)_listenTimeout);
                            while (isIncompleteNGA(result, extraLength))
                            {
                                byte[] more = new byte[1000];
                                int moreLength = (int)serial_Read(ref more, 1500);
                                if (moreLength > 0) appendData(ref result, ref extraLength, more, moreLength);
                                else
                                {
                                    result = createNAKResponse();
                                    extraLength = 9;
                                }
                            }
                            if (extraLength > 0)
                            {
                                appendData(ref buffer, ref length, result, extraLength);
                                Common.CheckPackage(buffer, length, ref position);
                                break;
                            }
                            Common.pause(100);
                        }
                    }

                    // For IDG the first whole frame ends listening: extra data is filtered out,
                    // the port is closed unless the device listens in the background, and the
                    // frame is passed on.
                    if (protocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG)
                    {
                        result = new byte[length];
                        Buffer.BlockCopy(buffer, 0, result, 0, length);
                        filterIDGExtraData(ref result);
                        _waitForAdditionalData = false;
                        if (!Profile.listenOnBackground(deviceType)) Close();
                        ZALNORIA_Device.processReceivedData(deviceType, result);
                        if (Profile.listenOnBackground(deviceType)) Profile.resumeListen();
                        _inListenOnThread = false;
                        return;
                    }
                    // Walks the bytes for frames: byte 2, little-endian length L at +1 and +2, and
                    // byte 3 at +L+5, for L+6 bytes. Example: 2,4,0 with byte 3 at offset 9 gives
                    // a 10-byte frame. Only callback and keypress frames set the wait flag back,
                    // so a pass of plain results ends the listener at the next top check.
                    if (protocol != DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_KB)
                    {
                        result = new byte[length];
                        Array.Copy(buffer, 0, result, 0, length);
                        _waitForAdditionalData = false;
                        int offset = 0;
                        while (offset < length)
                        {
                            if (result[offset] == 2 && offset + 2 < length)
                            {
                                short frameLength = result[offset + 2];
                                frameLength = (short)(frameLength << 8 & 0xFF00 | result[offset + 1]);
                                if (offset + frameLength + 5 < length && result[offset + frameLength + 5] == 3)
                                {
                                    int size = frameLength + 6;
                                    byte[] frame = new byte[size];
                                    Array.Copy(result, offset, frame, 0, size);
                                    if (frame[3] == 73 && frame[4] == 114 || (frame[3] == 39 || frame[3] == 37) && frame[5] == 176)
                                    {
                                        parserEMVCallback(frame);
                                        _waitForAdditionalData = true;
                                    }
                                    else if (frame[4] == 87 && frame[6] == 80)
                                    {
                                        if (ZALNORIA_Device.myCallback != null)
                                            ZALNORIA_Device.myCallback(deviceType, DeviceState.PINpadKeypress, null, null, null, RETURN_CODE.RETURN_CODE_DO_SUCCESS);
                                        _waitForAdditionalData = true;
                                    }
                                    else if (!processNotification(frame))
                                    {
                                        Common.pause(50);
                                        ZALNORIA_Device.processReceivedData(deviceType, frame);
                                    }
                                    offset += size;
                                    continue;
                                }
                            }
                            offset++;
                        }
                    }
                } while (!_transactionCancelled && _listenForEMVData);
                // Reached on timeout or cancellation: a single byte 21 is passed on as the final
                // result, unless pauseEMVListen cleared the EMV flag, in which case the listener
                // returns quietly.
                _waitForAdditionalData = false;
                _waitForAdditionalData_BufferMode = false;
                result = new byte[] { 21 };
                _inListenOnThread = false;
                if (!_listenForEMVData) return;
                if (!Profile.listenOnBackground(deviceType) && connection != DEVICE_INTERFACE_Types.DEVICE_INTERFACE_SERIAL) Close();
                ZALNORIA_Device.processReceivedData(deviceType, result);
                if (Profile.listenOnBackground(deviceType)) Profile.resumeListen();
            }
            else if ((connection == DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB || connection == DEVICE_INTERFACE_Types.DEVICE_INTERFACE_BLE) && protocol != DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_KB)
            {
                // The seed bytes make the first loop tests act as if a callback frame had arrived:
                // byte 10 set to 97 matches the IDG callback test further down, and bytes 3 and 4
                // are seeded below for isEMVCallbackFrame.
                byte[] buffer = new byte[4096];
                buffer[10] = 97;
                buffer[11] = 1;
                resetWaitingTime();
                // Device types outside this list wait for one reply in 1 s reads; the loop also
                // requires _inListenOnThread, so pauseListen ends it, and no reply becomes a
                // single byte 21.
                if (deviceType != ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_AUGUSTA && deviceType != ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_SPECTRUM_PRO && deviceType != ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_MINISMARTII && deviceType != ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAYIII && deviceType != ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VP4880 && deviceType != ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_PISCES && deviceType != ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_L100 && deviceType != ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAYI_V)
                {
                    resetWaitingTime();
                    while (!_transactionCancelled && _waitForAdditionalData && _inListenOnThread)
                    {
                        if (!_waitForAdditionalData || _transactionCancelled)
                        {
                            _inListenOnThread = false;
                            return;
                        }
                        if (listenTimedOut()) break;
                        if (protocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA) length = (int)usb_GetResponseNGAParse(ref buffer, 1024, 1000);
                        else length = (int)usb_GetResponseIDGParse(ref buffer, 1000);
                        filterCC(ref buffer, ref length);
                        if (length > 0)
                        {
                            result = new byte[length];
                            Buffer.BlockCopy(buffer, 0, result, 0, length);
                            ZALNORIA_Device.sendDataReceiveCallback(deviceType, result);
                            break;
                        }
                    }
                    if (length <= 0) result = new byte[] { 21 };
                    _waitForAdditionalData = false;
                    if (!Profile.listenOnBackground(deviceType)) Close();
                    ZALNORIA_Device.processReceivedData(deviceType, result);
                    if (Profile.listenOnBackground(deviceType)) Profile.resumeListen();
                    _inListenOnThread = false;
                    return;
                }

                buffer[3] = 73;
                buffer[4] = 114;
                buffer[10] = 97;
                resetWaitingTime();
                // Continues while the last buffer still looks like a callback, starts with 86, or
                // starts 2,2 on devices other than L100; a reply of any other shape ends the loop
                // and becomes the final result.
                while (buffer.Length < 7 || !_transactionCancelled && _listenForEMVData && (isEMVCallbackFrame(buffer) || buffer[0] == 86 || buffer[0] == 2 && buffer[1] == 2 && deviceType != ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_L100))
                {
                    // Buffer mode ended by clearing the wait flag stops quietly, without passing a
                    // result on.
                    if (!_waitForAdditionalData && _waitForAdditionalData_BufferMode)
                    {
                        _inListenOnThread = false;
                        return;
                    }
                    if (!_waitForAdditionalData_BufferMode)
                    {
                        if (listenTimedOut())
                        {
                            ZALNORIA_Device.sendCallback(DeviceState.DeviceTimeout, null, null, null, RETURN_CODE.RETURN_CODE_DO_SUCCESS);
                            break;
                        }
                        if (Common.mutexEnabled) Common.mutex.WaitOne();
                        if (protocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG)
                        {
                            length = (int)usb_GetResponseIDGParse(ref buffer, 1000);
                            // An IDG reply with header bytes 86,105,86 and byte 11 equal to 8 ends
                            // everything: SwipeTimeout is reported, the mutex released, all flags
                            // cleared and the SDK status reset.
                            if (buffer[0] == 86 && buffer[1] == 105 && buffer[2] == 86 && buffer[11] == 8)
                            {
                                ZALNORIA_Device.sendCallback(DeviceState.SwipeTimeout, null, null, null, RETURN_CODE.RETURN_CODE_DO_SUCCESS);
                                if (Common.mutexEnabled) Common.mutex.ReleaseMutex();
                                _inListenOnThread = false;
                                _listenForEMVData = false;
                                _waitForAdditionalData = false;
                                _waitForAdditionalData_BufferMode = false;
                                if (!Profile.listenOnBackground(deviceType) && connection != DEVICE_INTERFACE_Types.DEVICE_INTERFACE_SERIAL) Close();
                                if (Profile.listenOnBackground(deviceType)) Profile.resumeListen();
                                ZALNORIA_Device.resetSDKStatus();
                                return;
                            }
                            filterCC(ref buffer, ref length);
                        }
                        else
                        {
                            length = (int)usb_GetResponseNGAParse(ref buffer, 1024, 1000);
                            filterCC(ref buffer, ref length);
                        }
                        if (length > 0)
                        {
                            byte[] received = new byte[length];
                            Array.Copy(buffer, received, received.Length);
                            // After a notification the seed bytes are put back so the loop
                            // condition still holds, and the mutex is released before the next
                            // read.
                            if (processNotification(received))
                            {
                                buffer[3] = 73;
                                buffer[4] = 114;
                                if (Common.mutexEnabled) Common.mutex.ReleaseMutex();
                                continue;
                            }
                        }
                        if (Common.mutexEnabled) Common.mutex.ReleaseMutex();
                    }
                    else
                    {
                        // Buffer mode polls with a fixed command instead of reading; a reply with
                        // bytes 3 to 5 equal to 21,133,0 means keep polling, so the seed is put
                        // back.
                        if (listenTimedOut())
                        {
                            ZALNORIA_Device.sendCallback(DeviceState.SwipeTimeout, null, null, null, RETURN_CODE.RETURN_CODE_DO_SUCCESS);
                            break;
                        }
                        byte[] poll = Common.getByteArray("7346510130");
                        length = (int)usb_SendCommand(Profile.getVID(deviceType, protocol, _isSRED, _isAlternate), Profile.getPID(deviceType, protocol, _isSRED, _isAlternate), Common.makeCommand(poll), ref buffer, 1024, 1000);
                        if (!keepConnectionOpen && !_waitForAdditionalData) Close();
                        if (length > 5 && buffer[3] == 21 && buffer[4] == 133 && buffer[5] == 0)
                        {
                            result = new byte[length];
                            Array.Copy(buffer, result, result.Length);
                            ZALNORIA_Device.sendDataReceiveCallback(deviceType, result);
                            buffer[3] = 73;
                            buffer[4] = 114;
                            Common.pause(20);
                            continue;
                        }
                    }

                    // While a callback waits for the app's answer, empty reads just loop again;
                    // the timeout check at the top still applies.
                    if (length <= 0 && emvCallbackWaiting)
                    {
                        Common.pause(20);
                        continue;
                    }
                    if (length > 0)
                    {
                        result = new byte[length];
                        Array.Copy(buffer, result, result.Length);
                        // A 13-byte reply matching bytes 6, 8 and 9 is reported as
                        // TransactionFailed with a result code from big-endian bytes 4 and 5.
                        // Example: 0 and 5 give code 5.
                        if (length == 13 && result[6] == 39 && result[8] == 5 && result[9] == 1)
                        {
                            ZALNORIATransactionData transaction = new ZALNORIATransactionData();
                            transaction.emv_resultCode = (EMV_RESULT_CODE)(result[4] * 256 + result[5]);
                            ZALNORIA_Device.sendCallback(DeviceState.TransactionFailed, null, transaction, null, RETURN_CODE.RETURN_CODE_DO_SUCCESS);
                        }
                        ZALNORIA_Device.sendDataReceiveCallback(deviceType, result);
                    }
                    if (buffer.Length > 7)
                    {
                        if (isEMVCallbackFrame(buffer) && length > 0)
                        {
                            parserEMVCallback(buffer);
                            // On AUGUSTA, a callback with these byte values while _ledStatus is 2
                            // makes the listener send a fixed LED command and set _ledStatus to 1.
                            if (deviceType == ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_AUGUSTA && buffer[8] == 3 && buffer[18] == 26 && ZALNORIA_Device._ledStatus == 2)
                            {
                                byte[] ledCommand = Common.getByteArray("7246200101f4");
                                byte[] ledResponse = new byte[1024];
                                usb_SendCommand(Profile.getVID(deviceType, protocol, _isSRED, _isAlternate), Profile.getPID(deviceType, protocol, _isSRED, _isAlternate), Common.makeCommand(ledCommand), ref ledResponse, 1024, 1000);
                                ZALNORIA_Device._ledStatus = 1;
                            }
                        }
                        if (buffer[4] == 87 && buffer[6] == 80 && length > 0 && ZALNORIA_Device.myCallback != null)
                            ZALNORIA_Device.myCallback(deviceType, DeviceState.PINpadKeypress, null, null, null, RETURN_CODE.RETURN_CODE_DO_SUCCESS);
                        // Runs a command queued by insertCommand between reads. A reply that
                        // itself starts like a callback is parsed first and a further read is
                        // taken as the real reply; commandExecuted is set even when no reply was
                        // stored.
                        if (injectCommand != null)
                        {
                            byte[] injectResponse = new byte[1024];
                            int injectLength = (int)usb_SendCommand(Profile.getVID(deviceType, protocol, _isSRED, _isAlternate), Profile.getPID(deviceType, protocol, _isSRED, _isAlternate), Common.makeCommand(injectCommand), ref injectResponse, 1024, 1000);
                            if (injectLength > 5)
                            {
                                if (injectResponse[3] == 73 && injectResponse[4] == 114)
                                {
                                    parserEMVCallback(injectResponse);
                                    injectResponse = new byte[1024];
                                    injectLength = (int)usb_GetResponseNGAParse(ref injectResponse, 1024, 1000);
                                    filterCC(ref injectResponse, ref injectLength);
                                }
                                injectCommandResponse = new byte[injectLength];
                                Array.Copy(injectResponse, injectCommandResponse, injectLength);
                            }
                            injectCommand = null;
                            commandExecuted = true;
                        }
                        if (length > 6)
                        {
                            byte[] received = new byte[length];
                            Array.Copy(buffer, received, received.Length);
                            checkIsEMVCanceled(received);
                        }
                        // For IDG, byte 10 equal to 97 marks a callback that was parsed and keeps
                        // the loop going; any other IDG frame ends it.
                        if (protocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG)
                        {
                            if (buffer.Length > 10 && buffer[10] == 97)
                            {
                                parserEMVCallback(buffer);
                                length = 0;
                            }
                            else
                            {
                                Common.pause(20);
                                break;
                            }
                        }
                    }
                    Common.pause(20);
                }
                // Paused listening returns quietly; otherwise the last reply is passed on unless
                // Common.CheckIsEMVCallback marks it as a callback, and the SDK status is reset.
                _inListenOnThread = false;
                if (!_listenForEMVData) return;
                _waitForAdditionalData = false;
                _waitForAdditionalData_BufferMode = false;
                if (!Profile.listenOnBackground(deviceType) && connection != DEVICE_INTERFACE_Types.DEVICE_INTERFACE_SERIAL) Close();
                if (result != null && !Common.CheckIsEMVCallback(result, result.Length)) ZALNORIA_Device.processReceivedData(deviceType, result);
                if (Profile.listenOnBackground(deviceType)) Profile.resumeListen();
                ZALNORIA_Device.resetSDKStatus();
            }
            else if (protocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_KB)
            {
                // KB listens only by polling in buffer mode; without buffer mode nothing is read,
                // so the loop sleeps 300 ms per pass until the timeout. A one-byte reply of 21
                // keeps listening, and any other reply ends it.
                byte[] buffer = new byte[4096];
                resetWaitingTime();
                do
                {
                    if (!_waitForAdditionalData)
                    {
                        _inListenOnThread = false;
                        return;
                    }
                    if (listenTimedOut()) break;
                    if (_waitForAdditionalData_BufferMode)
                    {
                        byte[] poll = Common.getByteArray("510130");
                        length = (int)usb_SendCommand(Profile.getVID(deviceType, protocol, _isSRED, _isAlternate), Profile.getPID(deviceType, protocol, _isSRED, _isAlternate), Common.makeCommandITP(poll), ref buffer, 1024, 200);
                        if (!keepConnectionOpen && !_waitForAdditionalData) Close();
                        if (length > 5 && buffer[3] == 21 && buffer[4] == 133 && buffer[5] == 0)
                        {
                            buffer[3] = 73;
                            buffer[4] = 114;
                            Common.pause(200);
                            continue;
                        }
                    }
                    if (length <= 0)
                    {
                        Common.pause(300);
                        continue;
                    }
                    result = new byte[length];
                    Array.Copy(buffer, result, result.Length);
                    ZALNORIA_Device.sendDataReceiveCallback(deviceType, result);
                    if (buffer.Length == 1 && buffer[0] == 21) continue;
                    break;
                } while (!_transactionCancelled);
                _inListenOnThread = false;
                if (!_listenForEMVData) return;
                _waitForAdditionalData = false;
                _waitForAdditionalData_BufferMode = false;
                if (!Profile.listenOnBackground(deviceType) && connection != DEVICE_INTERFACE_Types.DEVICE_INTERFACE_SERIAL) Close();
                ZALNORIA_Device.processReceivedData(deviceType, result);
                if (Profile.listenOnBackground(deviceType)) Profile.resumeListen();
            }
            // resumeListen does nothing while _processingEMV is set, so the flag is cleared first
            // to let background listening restart.
            if (_processingEMV)
            {
                _processingEMV = false;
                resumeListen();
            }
        }

        public bool isListeningForEMV()
        {
            return _inListenOnThread;
        }

        /// <summary>
        /// Works only while the USB/BLE EMV loop of listenOnThread runs, since only that loop sends
        /// injectCommand. It waits in 200 ms steps and returns FAILED if the listener ends first;
        /// the reply is checked with IsEligible.
        /// </summary>
        public RETURN_CODE insertCommand(byte[] command, ref byte[] response, bool wrapNGA)
        {
            if (!Open()) return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT;
            commandExecuted = false;
            injectCommand = command;
            while (!commandExecuted && _inListenOnThread) Common.pause(200);
            if (!commandExecuted)
            {
                injectCommand = null;
                return RETURN_CODE.RETURN_CODE_FAILED;
            }
            ZALNORIA_Device.sendDataReceiveCallback(deviceType, injectCommandResponse);
            if (!IsEligible(injectCommandResponse, ref response)) return RETURN_CODE.RETURN_CODE_FAILED;
            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }

        /// <summary>
        /// Needs a 2…3 frame whose little-endian length in bytes 1 and 2 is 4, so 10 bytes in all,
        /// with bytes 3 to 5 equal to 6, 0, 18; only then is TransactionCancelled reported.
        /// </summary>
        static private bool checkIsEMVCanceled(byte[] frame)
        {
            bool cancelled = false;
            if (frame.Length < 2) return false;
            if (frame[0] == 2 && frame[frame.Length - 1] == 3 && frame.Length > 6)
            {
                short length = (short)(frame[2] & 0xFF);
                length = (short)(length << 8 & 0xFF00 | frame[1] & 0xFF);
                if (frame.Length == length + 6 && length == 4 && frame[3] == 6 && frame[4] == 0 && frame[5] == 18)
                {
                    cancelled = true;
                    ZALNORIATransactionData transaction = new ZALNORIATransactionData();
                    ZALNORIA_Device.sendCallback(DeviceState.TransactionCancelled, null, transaction, null, RETURN_CODE.RETURN_CODE_DO_SUCCESS);
                }
            }
            return cancelled;
        }

        /// <summary>
        /// Common.checkNotification classifies the frame; card-seated notifications also update
        /// ZALNORIA_Device.iccSeated, and every notification is reported. The result tells callers
        /// to skip their normal handling.
        /// </summary>
        static private bool processNotification(byte[] frame)
        {
            EVENT_NOTIFICATION_Types notification = EVENT_NOTIFICATION_Types.EVENT_NOTIFICATION_UNKNOWN;
            bool isNotification = Common.checkNotification(frame, ref notification);
            if (isNotification)
            {
                ZALNORIATransactionData transaction = new ZALNORIATransactionData();
                transaction.Notification = notification;
                switch (notification)
                {
                    case EVENT_NOTIFICATION_Types.EVENT_NOTIFICATION_ICC_Card_Not_Seated:
                        ZALNORIA_Device.iccSeated(false);
                        break;
                    case EVENT_NOTIFICATION_Types.EVENT_NOTIFICATION_ICC_Card_Seated:
                        ZALNORIA_Device.iccSeated(true);
                        break;
                    default:
                        break;
                }
                ZALNORIA_Device.sendCallback(DeviceState.Notification, null, transaction, null, RETURN_CODE.RETURN_CODE_DO_SUCCESS);
            }
            return isNotification;
        }

        /// <summary>
        /// A two-byte little-endian length followed by a 1- or 2-byte little-endian value. Example:
        /// 2,0,44,1 gives 300 and moves position by 4. Any other length moves past the two length
        /// bytes only and returns false.
        /// </summary>
        static private bool readTimeoutValue(byte[] buffer, ref int position, out int value)
        {
            int length = buffer[position] + buffer[position + 1] * 256;
            value = 0;
            if (length == 1)
            {
                value = buffer[position + 2];
                position += 3;
                return true;
            }
            if (length == 2)
            {
                value = buffer[position + 2] + buffer[position + 3] * 256;
                position += 4;
                return true;
            }
            position += 2;
            return false;
        }

        /// <summary>
        /// Same layout as the timeout fields: one or two raw bytes are stored as the language; any
        /// other length moves past the length bytes only.
        /// </summary>
        static private void readLanguage(byte[] buffer, ref int position, EMV_Callback emvCallback)
        {
            int length = buffer[position] + buffer[position + 1] * 256;
            if (length == 1)
            {
                emvCallback.language = new byte[] { buffer[position + 2] };
                position += 3;
            }
            else if (length == 2)
            {
                emvCallback.language = new byte[] { buffer[position + 2], buffer[position + 3] };
                position += 4;
            }
            else position += 2;
        }

        /// <summary>
        /// Reads a little-endian length and that many bytes; a length of 0 gives an empty array and
        /// moves position by 2.
        /// </summary>
        static private byte[] readLengthPrefixedBytes(byte[] buffer, ref int position)
        {
            int length = buffer[position] + buffer[position + 1] * 256;
            position += 2;
            byte[] data = new byte[length];
            Array.Copy(buffer, position, data, 0, length);
            position += length;
            return data;
        }

        /// <summary>
        /// IDG frames carry six more header bytes, so every field index shifts by 6. Byte 5 equal
        /// to 176 marks the extended LCD form whatever the protocol; otherwise the type is at 5 +
        /// offset. Fields are read in order through position, so each reader must move exactly past
        /// its field.
        /// </summary>
        public void parserEMVCallback(byte[] buffer)
        {
            int offset = 0;
            if (protocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG) offset = 6;
            bool extendedLCD = false;
            EMV_Callback emvCallback = new EMV_Callback();
            if (buffer[5] == 176)
            {
                extendedLCD = true;
                emvCallback.callbackType = EMV_CALLBACK_TYPE.EMV_CALLBACK_TYPE_LCD;
            }
            else emvCallback.callbackType = (EMV_CALLBACK_TYPE)buffer[5 + offset];

            if (emvCallback.callbackType == EMV_CALLBACK_TYPE.EMV_CALLBACK_TYPE_LCD)
            {
                emvCallback.lcd_displayMode = (EMV_LCD_DISPLAY_MODE)buffer[8 + offset];
                if (emvCallback.lcd_displayMode != EMV_LCD_DISPLAY_MODE.EMV_LCD_DISPLAY_MODE_CLEAR_SCREEN)
                {
                    if (emvCallback.lcd_displayMode == EMV_LCD_DISPLAY_MODE.EMV_LCD_DISPLAY_MODE_MENU || emvCallback.lcd_displayMode == EMV_LCD_DISPLAY_MODE.EMV_LCD_DISPLAY_MODE_PROMPT || emvCallback.lcd_displayMode == EMV_LCD_DISPLAY_MODE.EMV_LCD_DISPLAY_MODE_LANGUAGE_SELECT)
                        emvCallbackContinueWhenNoResponse();
                    int position = 9 + offset;
                    int value;
                    // Extended message mode has no timeout fields; other LCD modes read the entry
                    // timeout, and the extended form also reads a minor timeout, before language,
                    // messages and backlight timeout.
                    if (!extendedLCD || emvCallback.lcd_displayMode != EMV_LCD_DISPLAY_MODE.EMV_LCD_DISPLAY_MODE_MESSAGE)
                    {
                        if (readTimeoutValue(buffer, ref position, out value)) emvCallback.lcd_entryTimeout = value;
                        if (extendedLCD && readTimeoutValue(buffer, ref position, out value)) emvCallback.lcd_entryTimeoutMinor = value;
                    }
                    readLanguage(buffer, ref position, emvCallback);
                    emvCallback.lcd_messages = readLengthPrefixedBytes(buffer, ref position);
                    if (readTimeoutValue(buffer, ref position, out value)) emvCallback.lcd_backlightTimeout = (ushort)value;
                    if (extendedLCD) emvCallback.maskEntry = buffer[position] == 1;
                }
            }

            if (emvCallback.callbackType == EMV_CALLBACK_TYPE.EMV_CALLBACK_TYPE_PINPAD)
            {
                emvCallback.pin_pinMode = (EMV_PIN_MODE)buffer[8 + offset];
                int position = 9 + offset;
                // Mode 0 carries no more fields. Other modes set emvCallbackWaiting, and all but
                // offline carry a KSN and a truncated PAN before the two timeouts and the
                // language.
                if (buffer[8 + offset] != 0)
                {
                    emvCallbackContinueWhenNoResponse();
                    if (emvCallback.pin_pinMode != EMV_PIN_MODE.EMV_PIN_MODE_OFFLINE)
                    {
                        int ksnLength = buffer[position] + buffer[position + 1] * 256;
                        position += 2;
                        if (ksnLength > 0)
                        {
                            emvCallback.pin_KSN = new byte[ksnLength];
                            Array.Copy(buffer, position, emvCallback.pin_KSN, 0, ksnLength);
                            position += ksnLength;
                        }
                        emvCallback.pin_truncatedPAN = readLengthPrefixedBytes(buffer, ref position);
                    }
                    int value;
                    if (readTimeoutValue(buffer, ref position, out value)) emvCallback.pin_entryStartTimeout = value;
                    if (readTimeoutValue(buffer, ref position, out value)) emvCallback.pin_entryInterval = value;
                    readLanguage(buffer, ref position, emvCallback);
                }
            }

            // MSR fields begin one byte earlier than LCD and PIN fields, at 8 + offset.
            if (emvCallback.callbackType == EMV_CALLBACK_TYPE.EMV_CALLBACK_MSR)
            {
                emvCallbackContinueWhenNoResponse();
                int position = 8 + offset;
                int value;
                if (readTimeoutValue(buffer, ref position, out value)) emvCallback.pin_entryStartTimeout = value;
                readLanguage(buffer, ref position, emvCallback);
                emvCallback.lcd_messages = readLengthPrefixedBytes(buffer, ref position);
            }

            // The app callback runs on a pool thread so the listener keeps reading; on serial a
            // 100 ms pause follows.
            if (ZALNORIA_Device.myCallback != null)
            {
                Task.Run(() =>
                {
                    ZALNORIA_Device.myCallback(deviceType, DeviceState.EMVCallback, null, null, emvCallback, RETURN_CODE.RETURN_CODE_DO_SUCCESS);
                });
                if (connection == DEVICE_INTERFACE_Types.DEVICE_INTERFACE_SERIAL) Common.pause(100);
            }
        }

        /// <summary>
        /// Polls until cancelled or until _listenTimeout from the start, going through the static
        /// sendCommand, which pauses other listening per call. A missing reply ends with [21];
        /// replies over 2 bytes end the loop unless marked to keep polling, with 500 ms between
        /// polls.
        /// </summary>
        private void listenOnThreadLoop()
        {
            int retries = 0;
            _cancelListenForDataLoop = false;
            byte[] response = null;
            _waitForAdditionalDataCM100 = false;
            DateTime deadline = DateTime.Now.AddMilliseconds(_listenTimeout);
            bool keepPolling = false;
            while (!_cancelListenForDataLoop)
            {
                if (DateTime.Now > deadline)
                {
                    response = new byte[] { 21 };
                    break;
                }
                if (deviceType == ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_CM100)
                {
                    sendCommand(Common.getByteArray("7E0201"), ref response, true);
                }
                else if (deviceType == ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_SPECTRUM_PRO)
                {
                    // SPECTRUM_PRO retries a null reply up to 10 times, 300 ms apart, and keeps
                    // polling on a 6-byte reply starting 21,144,75.
                    do
                    {
                        sendCommand(Common.getByteArray("7646300000"), ref response, true);
                        if (response != null && response.Length == 6 && response[0] == 21 && response[1] == 144 && response[2] == 75) keepPolling = true;
                        if (response == null)
                        {
                            retries++;
                            Common.pause(300);
                        }
                        if (response != null) break;
                    } while (retries < 10);
                }
                else
                {
                    sendCommand(Common.getByteArray("7346510130"), ref response, true);
                    // A 3-byte reply starting 21 ends with [21] for 129 and [131] for 131, and
                    // keeps polling for 133; any other second byte ends the loop with that reply.
                    if (response != null && response.Length == 3 && response[0] == 21)
                    {
                        if (response[1] == 129)
                        {
                            response = new byte[] { 21 };
                            break;
                        }
                        if (response[1] == 131)
                        {
                            response = new byte[] { 131 };
                            break;
                        }
                        keepPolling = response[1] == 133;
                    }
                }
                if (response == null)
                {
                    response = new byte[] { 21 };
                    break;
                }
                if (response.Length > 2 & !keepPolling) break;
                keepPolling = false;
                Common.pause(500);
            }
            if (!Profile.listenOnBackground(deviceType) && connection != DEVICE_INTERFACE_Types.DEVICE_INTERFACE_SERIAL) Close();
            // A cancelled loop sends no result; otherwise the last reply, or the [21] set on
            // timeout, is passed on.
            if (!_cancelListenForDataLoop) ZALNORIA_Device.processReceivedData(deviceType, response);
            if (Profile.listenOnBackground(deviceType)) Profile.resumeListen();
        }

        /// <summary>
        /// On serial the port is closed and reopened first, which also pauses the background
        /// listener; listenOnThread then runs on a pool thread.
        /// </summary>
        public void listenForData()
        {
            if (connection == DEVICE_INTERFACE_Types.DEVICE_INTERFACE_SERIAL)
            {
                Close();
                Open();
            }
            Task.Run(() => listenOnThread());
        }

        public void listenForDataLoop()
        {
            Task.Factory.StartNew(() => listenOnThreadLoop(), CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
        }

        /// <summary>
        /// A single 6 or 21 is accepted as is. A 6,2,…,3,LRC frame is checked with
        /// Common.CalculateLRC over all but the last byte, and the body drops the first two and
        /// last two bytes: 6,2,A,B,3,x gives A,B. Anything else is copied whole and rejected.
        /// </summary>
        private bool IsEligibleITP(byte[] frame, ref byte[] body)
        {
            if (frame.Length == 1 && (frame[0] == 21 || frame[0] == 6))
            {
                body = new byte[frame.Length];
                Array.Copy(frame, body, body.Length);
                return true;
            }
            if (frame.Length < 3)
            {
                body = new byte[frame.Length];
                Array.Copy(frame, body, body.Length);
                return false;
            }
            if (frame[0] == 6 && frame[1] == 2 && frame[frame.Length - 2] == 3)
            {
                if (Common.CalculateLRC(frame, frame.Length - 1) == frame[frame.Length - 1])
                {
                    body = new byte[frame.Length - 4];
                    Array.Copy(frame, 2, body, 0, body.Length);
                    return true;
                }
            }
            body = new byte[frame.Length];
            Array.Copy(frame, body, body.Length);
            return false;
        }

        /// <summary>
        /// Frames under 5 bytes fail. The CRC covers all but the last two bytes, which hold its
        /// high byte then its low byte; the body keeps the header and drops the CRC. On failure
        /// body is left as it was.
        /// </summary>
        private bool IsEligibleIDG(byte[] frame, ref byte[] body)
        {
            if (frame.Length < 5) return false;
            int crc = Common.CalculateCRC(frame, frame.Length - 2);
            byte crcLow = (byte)(crc & 0xFF);
            byte crcHigh = (byte)((crc & 0xFF00) >> 8);
            if (crcLow != frame[frame.Length - 1]) return false;
            if (crcHigh != frame[frame.Length - 2]) return false;
            body = new byte[frame.Length - 2];
            Array.Copy(frame, body, body.Length);
            return true;
        }

        /// <summary>
        /// Frames over 10 bytes ending in 13, or any over 10 in RKI mode, pass unchecked; IDG
        /// headers go to the CRC check. NGA: little-endian length L in bytes 1 and 2, L+6 bytes in
        /// all, body from byte 3, XOR at L+3 and sum at L+4. Example: 6,2,0,A,B,x,y,3. Body is set
        /// before the checksums, so the caller gets it even on false.
        /// </summary>
        private bool IsEligible(byte[] frame, ref byte[] body)
        {
            if (frame == null) return false;
            if (frame.Length < 3) return false;
            if (frame.Length > 10 && (frame[frame.Length - 1] == 13 || inRKI))
            {
                body = new byte[frame.Length];
                Array.Copy(frame, body, body.Length);
                return true;
            }
            if (frame[0] == 86 && frame[1] == 105 && frame[2] == 86) return IsEligibleIDG(frame, ref body);
            int length = frame[2] * 256 + frame[1];
            if (frame.Length != length + 6) return false;
            if (frame[0] != 6 && frame[0] != 21 && frame[frame.Length - 1] != 3) return false;
            body = new byte[length];
            Array.Copy(frame, 3, body, 0, length);
            if (frame[frame.Length - 3] != computeLRC(body)) return false;
            if (frame[frame.Length - 2] != computeSUM(body)) return false;
            return true;
        }

        /// <summary>
        /// IDG frames only need a valid CRC, which also rewrites body. NGA frames need a matching
        /// length and no 21 in byte 0 or byte 3; a false result makes the caller stop waiting for
        /// more data.
        /// </summary>
        private bool IsEligibleToWaitAdditionalData(byte[] frame, ref byte[] body)
        {
            if (protocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG) return IsEligibleIDG(frame, ref body);
            int length = frame[2] * 256 + frame[1];
            if (frame.Length != length + 6) return false;
            if (frame[0] == 21) return false;
            if (frame[3] == 21) return false;
            return true;
        }

        /// <summary>
        /// XOR of all bytes, 0 for an empty array. Example: 1 XOR 3 = 2.
        /// </summary>
        private byte computeLRC(byte[] data)
        {
            byte lrc = 0;
            for (int i = 0; i < data.Length; i++) lrc ^= data[i];
            return lrc;
        }

        /// <summary>
        /// Byte sum that wraps at 256. Example: 200 + 100 = 300, stored as 44.
        /// </summary>
        private byte computeSUM(byte[] data)
        {
            byte sum = 0;
            for (int i = 0; i < data.Length; i++) sum += data[i];
            return sum;
        }

        #endregion

        #region kb

        static private bool usbkb_Open(uint auiVid, uint auiPid)
        {

            return false;
        }



        static private uint usbkb_SendCommandITPRaw(uint auiVid, uint auiPid, byte[] aucmpSource, int auiSourceLen, byte[] aucmpResp, int len, int auiWaitMs)
        {

            return 0;
        }



        static private void usbkb_Close()
        {

        }
        #endregion

    }
}
