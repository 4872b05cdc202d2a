/*
 * Gives the application one static entry point for a family of card reader devices. It opens a
 * device over Bluetooth or a serial port and records the current device, interface and protocol in
 * static fields. Almost every device command is a thin wrapper that packs its arguments into an
 * object array and hands them to executeDLL, which loads a plug-in assembly by reflection, picks
 * it from the wrapper's own method name, and copies ref results back from the array. Events flow
 * the other way: the send methods pass state through a captured SynchronizationContext, or run it
 * inline, to either a managed callback or a native function-pointer callback that receives pinned
 * buffers. Static busy flags, read by checkSDKStatus and cleared by resetSDKStatus and the cancel
 * methods, block new commands while a swipe, PIN, contactless, EMV or firmware operation is
 * flagged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Threading.Tasks;
using System.Text;

namespace GardaTia
{
    /// <summary>
    /// Nearly all state is static, but the command wrappers are instance methods, so they run on
    /// the single shared instance. The constructor is private, and only the double-checked creation
    /// paths in useBluetooth, useSerialPort and SharedController create that instance.
    /// </summary>
    public sealed class ZALNORIA_Device
    {
        #region Static Members

        /// <summary>
        /// Captured by the first setCallback call. While it stays null, every dispatcher below runs
        /// its handler synchronously on the thread that raised the event instead of posting it.
        /// </summary>
        private static System.Threading.SynchronizationContext context = null;

        //Global callback method that notifies the application
        public static CallBack myCallback = null;

        /// <summary>
        /// Native counterpart of myCallback, built from a function pointer by the second
        /// setCallback overload. Each dispatcher uses it only when myCallback is null, so a managed
        /// callback always takes precedence.
        /// </summary>
        public static MFCCallBack myMFCCallback = null;

        /// <summary>
        /// Busy flags. checkSDKStatus reports the first one that is set, in the order swipe, PIN
        /// pad, contactless, EMV, firmware update, and resetSDKStatus clears all five at once.
        /// </summary>
        public static bool cardSwiped = false;
        public static bool firmwareUpdate = false;
        public static bool pinpadEvent = false;
        public static bool emvEvent = false;
        public static bool sigEvent = false;
        static bool ctlsEvent = false;

        /// <summary>
        /// Written by the static emv_autoAuthenticate and emv_allowFallback setters further down
        /// and stored here for other code to read.
        /// </summary>
        public static bool _autoAuthenticate = true;
        public static byte[] _autoAuthenticateTags = null;
        public static bool _allowFallback = true;
        public static bool _forceOnline = false;
        public static int _timeout = 30;
        public static byte[] _tagQueue = null;
        public static bool _bypassCompletion = false;

        /// <summary>
        /// Command response timeout in milliseconds. It starts at the 3000 minimum, and
        /// setCmdTimeOutDuration replaces it with a seconds value times 1000.
        /// </summary>
        public static int timeout = ZALNORIA_COMMAND_RESPONSE_TIMEOUT_MINIMUM;
        /// <summary>
        /// Holds the five arguments of sendCallback, so they can travel as the single state object
        /// that SynchronizationContext.Post and _sendCallback accept.
        /// </summary>
        private class CallbackClass
        {
            public DeviceState _cbstate;
            public byte[] _cbdata;
            public ZALNORIATransactionData _cbcard;
            public EMV_Callback _cbemvCallback;
            public RETURN_CODE _cbtransactionResultCode;
        }

        /// <summary>
        /// Current device, interface and protocol. They are written only by setDeviceType and read
        /// by the getters, IsNGAFormat, icc_getFunctionStatus and the dispatchers.
        /// </summary>
        public static ZALNORIA_DEVICE_Types _deviceType = ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE;
        public static DEVICE_INTERFACE_Types _connectionType = DEVICE_INTERFACE_Types.DEVICE_INTERFACE_UNKNOWN;
        public static DEVICE_PROTOCOL_Types _protocolType = DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN;


        /// <summary>
        /// The minimum is in milliseconds. The maximum is an exclusive bound in seconds, because
        /// setCmdTimeOutDuration compares it to its argument before multiplying by 1000.
        /// </summary>
        const int ZALNORIA_COMMAND_RESPONSE_TIMEOUT_MINIMUM = 3000;
        const int ZALNORIA_COMMAND_RESPONSE_TIMEOUT_MAXIMUM = 61;

        /// <summary>
        /// Framing bytes that IsEligible and icc_getFunctionStatus compare against. A response
        /// begins with ACK or NAK, and a frame ends with ETX.
        /// </summary>
        const byte SDK_ACK = 0x06;
        const byte SDK_NAK = 0x15;
        const byte SDK_ETX = 0x03;

        /// <summary>
        /// When the MSR LED flag or the beeper flag is set, executeDLL skips the busy check for
        /// every command, not only for LED or beeper commands.
        /// </summary>
        public static bool softwareControlMSRLED = false;
        public static bool softwareControlICCLED = false;
        public static bool softwareControlBeeper = false;

        private bool isTimeOut = false;

        //Property That will provide dll initializaation and construction
        public static volatile ZALNORIA_Device sharedController = null;

        /// <summary>
        /// Result code saved by sendFirmwareUpdateCallback and read back by _sendFWCallback when
        /// the posted call actually runs.
        /// </summary>
        private static RETURN_CODE _cbtransactionResultCode;


        //variables
        static object syncRoot = new object();
        /// <summary>
        /// Stays null until loadAllDLLs first runs. That null test is what limits the plug-in scan
        /// to once per process.
        /// </summary>
        static List<string> _dllVersions = null;
        //Public Variable for storing the UID for spectrum
        public static byte[] _spectrumUID = null;
        static string _l100FirmwareVersion = null;
        static string _l100AppVersion = null;
        static string _l100HardwareVersion = null;
        static byte[] _l100UID = null;
        /// <summary>
        /// LED status shared between iccSeated and _sendCallback. Both move it from 2 to 1, and at
        /// 1 certain LCD messages reset the comm waiting time.
        /// </summary>
        public static int _ledStatus = 0;
        /// <summary>
        /// Set by the startBTMonitoring overload that takes an address. The parameterless overload
        /// resets it to null.
        /// </summary>
        public static string MACAddress = null;
        /// <summary>
        /// Affects one call only. While set, Spectrum_CreateMAC accepts a missing UID and returns
        /// the framed command without a MAC, then clears the flag.
        /// </summary>
        public static bool noMac = false;
        static string spectrum_uid = "0001020304050607";
        static string l100_uid = "0001020304050607";
        static string spectrum_bdk = "0123456789ABCDEFFEDCBA9876543210";
        static string augusta_bdk = "0123456789ABCDEFFEDCBA9876543210";
        /// <summary>
        /// Filled by device_getNonce at the start of each Spectrum_CreateMAC. Only the device nonce
        /// is passed on to the native MAC routine.
        /// </summary>
        static byte[] currentHostNonce = null;
        static byte[] currentDeviceNonce = null;
        /// <summary>
        /// Sender of the latest sent-side and received-side events. Dispatchers read these fields
        /// when they run, so a posted call sees whatever the most recent send stored, not a value
        /// captured with its own data.
        /// </summary>
        static ZALNORIA_DEVICE_Types _senderSent = ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_BTPAY;
        static ZALNORIA_DEVICE_Types _senderReceived = ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_BTPAY;
        static int _serialPort = 0;
        /// <summary>
        /// One-shot flag set by noPost(). The next setDeviceType skips its change notification and
        /// then clears the flag.
        /// </summary>
        static bool _noPost = false;
        /// <summary>
        /// One-shot pass for checkSDKStatus. The next check returns success whatever the busy flags
        /// say, and clears this flag.
        /// </summary>
        public static bool bypassCheck = false;
        /// <summary>
        /// Set by the emv_callbackResponse methods. It lets executeDLL skip the busy check, and
        /// executeDLL clears it on every call that gets past that check, so it covers a single
        /// command.
        /// </summary>
        private static bool bypassSDKCheck = false;
        /// <summary>
        /// Set back to true by the native disconnected path in _sendCallbackDisconnected.
        /// </summary>
        public static bool needCheckDataKeyExist = true;
        public static bool isCheckDataKeyExist = false;
        public static bool isMSREncryptionEnabled = false;

        /// <summary>
        /// One entry per detected device, added by detectSerialDevice to the list the caller passes
        /// in.
        /// </summary>
        public struct DEVICE_INFO
        {
            public ZALNORIA_DEVICE_Types deviceType;
            public String portName;
            public int baud;
        };

        /// <summary>
        /// Native routine that computes a MAC over cmd from the BDK, nonce, KSN and UID. It writes
        /// its output into rsp and sets rspLen; Spectrum_CreateMAC supplies a 4096-byte buffer.
        /// </summary>
        [DllImport("MilaRexCommDll.dll")]
        private static extern uint Spectrum_commandMAC(byte[] cmd, int cmdLen, byte[] rsp, ref int rspLen, string BDK, byte[] nonce, byte[] KSN, byte[] UID);

        /// <summary>
        /// Native routine that writes the MACed command into commandWithMAC and returns its length.
        /// The managed MacCommand overload below wraps it.
        /// </summary>
        [DllImport("MilaRexCommDll.dll")]
        private static extern uint MacCommand(byte[] commandWithMAC, bool MacLegth_1, string m_sInitalMacKey, string m_sKSNData, string m_sInputCommandBody);

        //Provide Private Contructor for Dll
        private ZALNORIA_Device()
        {




        }

        /// <summary>
        /// Collects the DLL_Version string of each plug-in named in Profile.dllList, in list order.
        /// A module that fails to load, lacks the type or method, or throws is skipped by the empty
        /// catch, so the result can be shorter than dllList and gives no sign of which modules
        /// failed.
        /// </summary>
        public static void loadAllDLLs()
        {
            if (ZALNORIA_Device._dllVersions != null) return;

            ZALNORIA_Device._dllVersions = new List<string>();

            foreach (String module in Profile.dllList)
            {
                try
                {
                    AssemblyName nm = new AssemblyName();
                    nm.Name = module;

                    Assembly dll = null;
                    try
                    {
                        dll = Assembly.Load(nm);
                    }
                    catch (System.IO.FileNotFoundException)
                    {
                        dll = null;
                    }
                    catch (FileLoadException)
                    {
                        dll = null;
                    }
                    catch (ArgumentNullException)
                    {
                        dll = null;
                    }
                    catch (BadImageFormatException)
                    {
                        dll = null;
                    }

                    if (dll != null)
                    {
                        // The type is named as executeDLL looks it up: "A_B_UWP" gives
                        // "A_B.MilaRex_B".
                        String t = module.Substring(0, module.LastIndexOf('_'));

                        // If the derived type does not exist, GetType returns null and this line
                        // throws. The outer catch then skips the module.
                        MethodInfo m = dll.GetType(t + ".MilaRex_" + t.Substring(t.LastIndexOf('_') + 1)).GetMethod("DLL_Version");

                        Object[] parameters = new Object[] { };
                        string result = (string)m.Invoke(null, parameters);

                        ZALNORIA_Device._dllVersions.Add(result);
                    }
                }
                catch
                {
                }
            }
        }

        //This method is for getting the dll version
        public static string[] getDLLVersions()
        {


            // Loads the versions on first use. ToArray gives the caller its own array, so changing
            // it does not touch the cached list.
            loadAllDLLs();
            return ZALNORIA_Device._dllVersions.ToArray();
        }

        //calls Detect serial device in idtechcomm
        public static bool detectSerialDevice(int baud, List<DEVICE_INFO> arrayDeviceInfo)
        {


            return MilaRexComm.detectSerialDevice(baud, arrayDeviceInfo);
        }

        /// <summary>
        /// Runs a command in a plug-in assembly chosen from the calling method's name. The text
        /// before the first underscore picks the module: for "emv_startTransaction" the assembly is
        /// dllType() + "_emv_UWP" and the type is dllType() + "_emv.MilaRex_emv". The plug-in
        /// method must have the same name. Ref arguments come back through the parameters array,
        /// which is why callers read tmp[i] after the call.
        /// </summary>
        private RETURN_CODE executeDLL(string name, ref object[] parameters, Type[] parametersType = null)
        {
            // The busy check is skipped when software controls the MSR LED or the beeper, or when
            // a callback response has set bypassSDKCheck. Otherwise a busy code is returned before
            // any plug-in is loaded.
            if (!softwareControlMSRLED && !softwareControlBeeper && !bypassSDKCheck)
            {

                if (checkSDKStatus() != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    return checkSDKStatus();
                }
            }

            // Clearing the one-shot flag here limits the bypass to the single command that follows
            // a callback response.
            bypassSDKCheck = false;

            Assembly dll = null;

            char[] sep = { '_' };
            // Only a[0] is used. "emv_startTransaction" splits into "emv" and "startTransaction",
            // so the prefix alone picks the assembly and the type.
            String[] a = name.Split(sep);

            AssemblyName nm = new AssemblyName();
            nm.Name = Profile.dllType() + "_" + a[0] + "_UWP";

            try
            {
                dll = Assembly.Load(nm);
            }
            catch (System.IO.FileNotFoundException)
            {
                dll = null;
            }
            catch (FileLoadException)
            {
                dll = null;
            }
            catch (ArgumentNullException)
            {
                dll = null;
            }
            catch (BadImageFormatException)
            {
                dll = null;
            }

            if (dll == null)
            {
                return RETURN_CODE.RETURN_CODE_MISSING_DLL;
            }

            // A missing type returns the same MISSING_DLL code as a missing assembly, so a caller
            // cannot tell the two apart.
            Type type = dll.GetType(Profile.dllType() + "_" + a[0] + ".MilaRex_" + a[0]);
            if (type == null)
            {
                return RETURN_CODE.RETURN_CODE_MISSING_DLL;
            }

            RETURN_CODE code = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            try
            {
                // GetMethod(name) throws AmbiguousMatchException when the plug-in has several
                // overloads of this name. The catch retries with parametersType, so callers of
                // overloaded methods must pass the type array, as msr_getSetting and
                // msr_setSetting do.
                code = (RETURN_CODE)(type.GetMethod(name).Invoke(null, parameters));
            }
            catch (AmbiguousMatchException)
            {
                code = (RETURN_CODE)(type.GetMethod(name, parametersType).Invoke(null, parameters));
            }
            catch (FileNotFoundException)
            {
                code = RETURN_CODE.RETURN_CODE_FAILED;
            }
            return code;
        }

        /// <summary>
        /// Uses the same name-based routing as executeDLL, but with no busy check, no reset of
        /// bypassSDKCheck and no result. A missing assembly or type makes it return silently.
        /// </summary>
        private void executeDLLNoReturn(string name, ref object[] parameters)
        {
            Assembly dll = null;

            char[] sep = { '_' };
            String[] a = name.Split(sep);

            AssemblyName nm = new AssemblyName();
            nm.Name = Profile.dllType() + "_" + a[0] + "_UWP";

            try
            {
                dll = Assembly.Load(nm);
            }
            catch (System.IO.FileNotFoundException)
            {
                dll = null;
            }
            catch (FileLoadException)
            {
                dll = null;
            }
            catch (ArgumentNullException)
            {
                dll = null;
            }
            catch (BadImageFormatException)
            {
                dll = null;
            }

            if (dll == null)
            {
                return;
            }

            Type type = dll.GetType(Profile.dllType() + "_" + a[0] + ".MilaRex_" + a[0]);
            if (type == null)
            {
                return;
            }
            type.GetMethod(name).Invoke(null, parameters);
        }

        /// <summary>
        /// Supplies Spectrum_BDK as the key string passed to the native MAC routine in
        /// Spectrum_CreateMAC.
        /// </summary>
        private string retrieveBDK()
        {
            return ZALNORIA_Device.Spectrum_BDK;
        }

        /// <summary>
        /// Frames a command as command bytes, a 2-byte little-endian length, then data, and returns
        /// the number of bytes placed in response. It returns -1 when no UID is stored and noMac is
        /// off, and 0 when the KSN cannot be read. response is replaced only when the size is
        /// positive, and the nonce is fetched through sharedController, so that instance must
        /// already exist.
        /// </summary>
        public int Spectrum_CreateMAC(byte[] command, byte[] data, ref byte[] response)
        {
            if (ZALNORIA_Device._spectrumUID == null && !noMac)
            {
                return -1;//can not decode without UID;
            }

            if (data == null)
            {
                // A null data array is treated as empty, so the frame is then just the command and
                // its length bytes.
                data = new byte[] { };
            }

            // The nonces land in the static fields. The 200 ms pauses space out the nonce read,
            // the KSN read and the MAC step.
            ZALNORIA_Device.sharedController.device_getNonce(ref ZALNORIA_Device.currentHostNonce, ref ZALNORIA_Device.currentDeviceNonce);
            Common.pause(200);

            byte[] ksn = null;

            // A failed KSN read ends the method with 0 before any buffer is built, which callers
            // receive as an empty result.
            if (device_getSpectrumProKSN(5, ref ksn) != RETURN_CODE.RETURN_CODE_DO_SUCCESS) return 0;

            Common.pause(200);

            byte[] output = new byte[4096];
            int size = 0;

            // The buffer holds only the command, the two length bytes and the data. Any MAC bytes
            // come from the native routine's output, not from this array.
            byte[] commandWithMAC = new byte[command.Length + data.Length + 2];

            int declaredLength = data.Length;
            if (!noMac)
            {
                // When a MAC will be added, the declared length counts 30 bytes beyond the data.
                // Example: a 2-byte command with 4 data bytes gives an 8-byte buffer and a
                // declared length of 34 (0x22), written as 0x22 then 0x00.
                declaredLength = data.Length + 22 + 8;
            }
            int index = 0;
            // commandWithMAC = command + the 2 byte length + data
            Array.Copy(command, 0, commandWithMAC, 0, command.Length);
            index += command.Length;
            // Low byte first, then high byte.
            commandWithMAC[index++] = (byte)(declaredLength & 0xFF);
            commandWithMAC[index++] = (byte)((declaredLength >> 8) & 0xFF);

            if (data.Length != 0)
            {
                Array.Copy(data, 0, commandWithMAC, index, data.Length);
            }
            // The noMac path returns a copy of the unMACed frame and clears the flag, so the next
            // call computes a MAC again.
            if (noMac)
            {
                noMac = false;
                size = commandWithMAC.Length;
                if (size > 0)
                {
                    response = new byte[size];
                    Array.Copy(commandWithMAC, response, size);
                }
                return size;
            }
            String BDK = retrieveBDK();
            // The outcome is judged by size alone. A size of 0 leaves response as it was and
            // returns 0.
            Spectrum_commandMAC(commandWithMAC, commandWithMAC.Length, output, ref size, BDK, currentDeviceNonce, ksn, _spectrumUID);

            if (size > 0)
            {
                response = new byte[size];
                Array.Copy(output, response, size);
            }
            return size;
        }

        /// <summary>
        /// Reads the MAC KSN as hex, has the native routine MAC the command body with Augusta_BDK,
        /// and returns the output bytes as ASCII text. It returns an empty string when no KSN can
        /// be read or the routine reports no bytes. The output buffer is the body length plus 200
        /// bytes.
        /// </summary>
        public String MacCommand(bool MacLegth_1, String m_sInputCommandBody)
        {
            String m_sKSNData = device_getDeviceMAC_KSN();
            if (m_sKSNData.Length < 1)
            {
                return "";
            }

            byte[] commandWithMAC = new byte[m_sInputCommandBody.Length + 200];
            int size = (int)MacCommand(commandWithMAC, MacLegth_1, Augusta_BDK, m_sKSNData, m_sInputCommandBody);
            if (size <= 0)
            {
                return "";
            }
            byte[] rsp = new byte[size];
            Array.Copy(commandWithMAC, 0, rsp, 0, size);

            return System.Text.Encoding.ASCII.GetString(rsp);
        }

        /// <summary>
        /// Plain string setting. It is stored separately from _spectrumUID, which is the byte array
        /// that Spectrum_CreateMAC actually checks and passes on.
        /// </summary>
        public static String Spectrum_UID
        {
            get { return ZALNORIA_Device.spectrum_uid; }
            set { ZALNORIA_Device.spectrum_uid = value; }
        }

        public static String L100_UID
        {
            get { return ZALNORIA_Device.l100_uid; }
            set { ZALNORIA_Device.l100_uid = value; }
        }



        /// <summary>
        /// Read by retrieveBDK and passed to Spectrum_commandMAC. Augusta_BDK below is passed by
        /// MacCommand instead.
        /// </summary>
        public static String Spectrum_BDK
        {
            get { return ZALNORIA_Device.spectrum_bdk; }
            set { ZALNORIA_Device.spectrum_bdk = value; }
        }

        public static String Augusta_BDK
        {
            get { return ZALNORIA_Device.augusta_bdk; }
            set { ZALNORIA_Device.augusta_bdk = value; }
        }
        // send the firmware update callback

        //firmware and dataSent
        public static void sendFirmwareUpdateCallback(ZALNORIA_DEVICE_Types sender, byte[] data, RETURN_CODE returnCode)
        {
            // The sender and the result code go into shared statics, and only the data travels
            // with the post. _sendFWCallback therefore reads the statics as they stand when it
            // runs.
            _senderSent = sender;
            _cbtransactionResultCode = returnCode;

            if (context != null)
            {
                context.Post(_sendFWCallback, data);
            }
            else
            {
                _sendFWCallback(data);
            }
        }

        /// <summary>
        /// Firmware update events go only to the managed callback. When only the native callback is
        /// registered, they are dropped.
        /// </summary>
        public static void _sendFWCallback(object state)
        {
            if (myCallback != null)
            {
                myCallback(_senderSent, DeviceState.FirmwareUpdate, (byte[])state, null, null, _cbtransactionResultCode);
            }
        }

        /// <summary>
        /// Same pattern as the firmware path: the sender goes into _senderSent, and the data is
        /// posted or delivered inline.
        /// </summary>
        public static void sendDataSentCallback(ZALNORIA_DEVICE_Types sender, byte[] data)
        {
            _senderSent = sender;

            if (context != null)
            {
                context.Post(_sendDataSentCallback, data);
            }
            else
            {
                _sendDataSentCallback(data);
            }
        }

        /// <summary>
        /// In the native branch, a null or empty array is sent as a zero pointer with size 0, and
        /// the result code is always success.
        /// </summary>
        public static void _sendDataSentCallback(Object state)
        {
            if (myCallback != null)
            {
                myCallback(_senderSent, DeviceState.DataSent, (byte[])state, null, null, RETURN_CODE.RETURN_CODE_DO_SUCCESS);
            }
            else if (myMFCCallback != null)
            {
                Parameters param = new Parameters();
                GCHandle dataHandle = new GCHandle();
                param.sender = (int)_senderSent;
                param.state = (int)DeviceState.DataSent;
                byte[] data = (byte[])state;

                if (data != null && data.Length > 0)
                {
                    // Pinning keeps the array at a fixed address while the native callback runs.
                    // The handle is freed as soon as the callback returns, so the native side must
                    // not keep the pointer.
                    dataHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
                    param.data = dataHandle.AddrOfPinnedObject();
                    param.dataSize = data.Length;
                }
                else
                {
                    param.data = IntPtr.Zero;
                    param.dataSize = 0;
                }

                param.card = IntPtr.Zero;
                param.emvCallback = IntPtr.Zero;
                param.transactionResultCode = (int)RETURN_CODE.RETURN_CODE_DO_SUCCESS;

                myMFCCallback(param);
                if (dataHandle.IsAllocated) dataHandle.Free();
            }
        }

        //connected and disconnected
        public static void sendCallbackConnected(ZALNORIA_DEVICE_Types sender)
        {
            // The sender is carried as the single byte of the state array, and the dispatcher
            // casts it back to the device type.
            byte[] data = new byte[] { (byte)sender };

            if (context != null)
            {
                context.Post(_sendCallbackConnected, data);
            }
            else
            {
                _sendCallbackConnected(data);
            }
        }

        /// <summary>
        /// Before notifying, applies listen-on-background settings when Profile enables them for
        /// the connected type. It derives burst and auto-poll modes from the device, stores them on
        /// the comm object, and restarts listening when both are on.
        /// </summary>
        public static void _sendCallbackConnected(Object state)
        {
            byte[] param = (byte[])state;

            ZALNORIA_DEVICE_Types type = (ZALNORIA_DEVICE_Types)param[0];
            if (Profile.listenOnBackground(type))
            {
                //automatically listen-on-background
                bool burstMode = false;
                bool autoPoll = false;
                // For this device type, a reading-characteristics mode string that begins with "2"
                // turns on both burst mode and auto-poll.
                if (type == ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_MINISMARTII)
                {
                    String mode = null;
                    RETURN_CODE code = ZALNORIA_Device.SharedController.icc_getReadingCharacteristics(ref mode);
                    if (code == RETURN_CODE.RETURN_CODE_DO_SUCCESS && mode != null && mode.Length > 0 && mode.StartsWith("2"))
                    {
                        burstMode = true;
                        autoPoll = true;
                    }
                }
                else
                {
                    byte[] tlv = null;
                    RETURN_CODE code = ZALNORIA_Device.SharedController.ctls_retrieveTerminalData(ref tlv);
                    if (code == RETURN_CODE.RETURN_CODE_DO_SUCCESS && tlv != null && tlv.Length > 0)
                    {
                        // For other types, the contactless terminal data is turned into uppercase
                        // hex text, and each flag is set when its fixed tag string appears
                        // anywhere in that text.
                        string stlv = Common.getHexStringFromBytes(tlv).ToUpper();
                        if (stlv != null)
                        {
                            burstMode = stlv.Contains("FFF70101");
                            autoPoll = stlv.Contains("DF891B0100");
                        }
                    }
                }

                // If Profile has no comm object for the current device and interface, the computed
                // modes are simply not applied.
                MilaRexComm comm = Profile.getComm(getDeviceType(), getConnectionType());
                if (comm != null)
                {
                    comm.burstMode = burstMode;
                    comm.autoPoll = autoPoll;
                }

                // Listening is paused and resumed only when both modes are on. Any other
                // combination leaves the listener as it is.
                if (burstMode && autoPoll)
                {
                    Profile.pauseListen();
                    Profile.resumeListen();
                }
            }

            if (myCallback != null)
            {
                myCallback((ZALNORIA_DEVICE_Types)param[0], DeviceState.Connected, param, null, null, RETURN_CODE.RETURN_CODE_DO_SUCCESS);
            }
            else if (myMFCCallback != null)
            {
                Parameters paramP = new Parameters();
                GCHandle dataHandle = new GCHandle();
                paramP.sender = (int)param[0];
                paramP.state = (int)DeviceState.Connected;
                // The native connected notification carries this fixed five-byte array rather than
                // the sender byte. The sender travels in paramP.sender instead.
                byte[] data = new byte[] { 0x00, 0x01, 0x02, 0x03, 0x04 };

                if (data != null && data.Length > 0)
                {
                    dataHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
                    paramP.data = dataHandle.AddrOfPinnedObject();
                    paramP.dataSize = data.Length;
                }
                else
                {
                    paramP.data = IntPtr.Zero;
                    paramP.dataSize = 0;
                }

                paramP.card = IntPtr.Zero;
                paramP.emvCallback = IntPtr.Zero;
                paramP.transactionResultCode = 0;

                myMFCCallback(paramP);
                if (dataHandle.IsAllocated) dataHandle.Free();
            }
        }

        /// <summary>
        /// Same pattern as the connected path, except the dispatcher does no background-listen
        /// setup.
        /// </summary>
        public static void sendCallbackDisconnected(ZALNORIA_DEVICE_Types sender)
        {
            byte[] data = new byte[] { (byte)sender };

            if (context != null)
            {
                context.Post(_sendCallbackDisconnected, data);
            }
            else
            {
                _sendCallbackDisconnected(data);
            }
        }

        public static void _sendCallbackDisconnected(object state)
        {
            byte[] param = (byte[])state;

            if (myCallback != null)
            {
                myCallback((ZALNORIA_DEVICE_Types)param[0], DeviceState.Disconnected, param, null, null, RETURN_CODE.RETURN_CODE_DO_SUCCESS);
            }
            else if (myMFCCallback != null)
            {
                Parameters paramP = new Parameters();
                GCHandle dataHandle = new GCHandle();
                paramP.sender = (int)param[0];
                paramP.state = (int)DeviceState.Disconnected;
                byte[] data = (byte[])state;

                if (data != null && data.Length > 0)
                {
                    dataHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
                    paramP.data = dataHandle.AddrOfPinnedObject();
                    paramP.dataSize = data.Length;
                }
                else
                {
                    paramP.data = IntPtr.Zero;
                    paramP.dataSize = 0;
                }

                paramP.card = IntPtr.Zero;
                paramP.emvCallback = IntPtr.Zero;
                paramP.transactionResultCode = 0;
                // needCheckDataKeyExist is reset only in this native branch. A managed callback
                // does not reset it.
                needCheckDataKeyExist = true;
                if (myMFCCallback != null)
                    myMFCCallback(paramP);
                if (dataHandle.IsAllocated) dataHandle.Free();
            }

        }

        /// <summary>
        /// Reopens the given device type over Bluetooth and keeps it only if a firmware version can
        /// be read back. It closes and reinitializes the session, sets SRED, opens the link,
        /// switches the current device type after saving the old one, and reads the version through
        /// the shared instance. A non-empty version sends Connected and returns true; an empty one
        /// restores the saved type. Every path that does not return true closes the session and
        /// returns false.
        /// </summary>
        public static bool useBluetooth(ZALNORIA_DEVICE_Types type, DEVICE_PROTOCOL_Types prot, bool sred)
        {
            Profile.closeDevice(type, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_BT);
            Profile.initializeDevice(type, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_BT, prot);
            MilaRexComm protocol_bt = Profile.getComm(type, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_BT);
            protocol_bt.isSRED = sred;

            if (protocol_bt.Open())
		{
			ZALNORIA_DEVICE_Types existType = getDeviceType();
			DEVICE_INTERFACE_Types existConn = getConnectionType();
			DEVICE_PROTOCOL_Types existProt = getProtocolType();

			// This can post a DefaultDeviceTypeChange notification before the version check has
			// shown that the device answers.
			setDeviceType(type, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_BT, prot);
		
            string version = "";

            // Double-checked locking: the volatile field and the second test under syncRoot ensure
            // only one instance is created when threads race.
            if (sharedController == null)
            {

                lock (syncRoot)
                {
                    if (sharedController == null)
                    {

                        sharedController = new ZALNORIA_Device();

                    }
                }
            }

            // The return code is ignored. Only the version string decides whether the connection
            // is kept.
            sharedController.device_getFirmwareVersion(ref version);
			if (version != null)
			{
				if (version.Length > 0)
				{	
					sendCallbackConnected(type);
                    if (protocol_bt.serial_IsOpened())
                    {
                        protocol_bt.deviceConnected();
                    }
					return true;
				}
				else
				{
					setDeviceType(existType, existConn, existProt);
				}
			}
		}

		Profile.closeDevice(type, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_BT);
		return false;
    }

    /// <summary>
    /// When the port is already in use, it returns without opening anything: true for BTPAY and
    /// false for any other type. Otherwise it follows the same open, switch, probe and restore
    /// sequence as useBluetooth over serial. It records the port in _serialPort and sets the baud
    /// rate only when it is positive.
    /// </summary>
    public static bool useSerialPort(ZALNORIA_DEVICE_Types type, DEVICE_PROTOCOL_Types prot,  int port, int baud)
    {
        if (Profile.serialPortInUse(port))
        {
            if (ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_BTPAY != type)
            {
                return false;
            }
            return true;
        }

        Profile.closeDevice(type, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_SERIAL);
        Profile.initializeDevice(type, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_SERIAL, prot);
        MilaRexComm prt_interface = Profile.getComm(type, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_SERIAL);
        prt_interface.setCOM(port);
        _serialPort = port;
        if (baud > 0)
        {
            prt_interface.baudRate = baud;
        }

		if (prt_interface.Open())
		{		
			ZALNORIA_DEVICE_Types existType = getDeviceType();
			DEVICE_INTERFACE_Types existConn = getConnectionType();
			DEVICE_PROTOCOL_Types existProt = getProtocolType();

			setDeviceType(type, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_SERIAL, prot);
		
			
            string version = "";

            if (sharedController == null)
            {

                lock (syncRoot)
                {
                    if (sharedController == null)
                    {

                        sharedController = new ZALNORIA_Device();

                    }
                }
            }
            sharedController.device_getFirmwareVersion(ref version);
			if (version != null)
			{
				if (version.Length > 0)
				{	
					sendCallbackConnected(type);
                    if (prt_interface.serial_IsOpened())
                    {
                        prt_interface.deviceConnected();
                    }
                    // A version ending in "S" or "s", such as "1.0S", marks the link as SRED. This
                    // happens after the Connected notification has already been sent.
                    if (version.ToUpper().EndsWith("S"))
                    {
                        prt_interface.isSRED= true;
                    }
					return true;
				}
				else
				{				
					setDeviceType(existType, existConn, existProt);
				}
			}
		}

		Profile.closeDevice(type, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_SERIAL);
		return false;
    }

    /// <summary>
    /// Passes a baud rate of 0, so the comm object keeps its default rate.
    /// </summary>
    public static bool useSerialPort(ZALNORIA_DEVICE_Types type, DEVICE_PROTOCOL_Types prot, int port)
    {
        return useSerialPort(type, prot, port, 0);
    }


    //datareceived
    public static void sendDataReceiveCallback(ZALNORIA_DEVICE_Types sender, byte[] data)
    {
        // The sender goes into _senderReceived, which is kept apart from _senderSent so that sent
        // and received events do not overwrite each other's sender.
        _senderReceived = sender;

        if (context != null)
        {
            context.Post(_sendDataReceiveCallback, data);
        }
        else
        {
            _sendDataReceiveCallback(data);
        }
    }

    public static void _sendDataReceiveCallback(object state)
    {
        if (myCallback != null)
        {
             myCallback(_senderReceived, DeviceState.DataReceived, (byte[])state, null, null, RETURN_CODE.RETURN_CODE_DO_SUCCESS);
        }
        else if (myMFCCallback != null)
        {
            Parameters paramP = new Parameters();
            GCHandle dataHandle = new GCHandle();
            paramP.sender = (int)_senderReceived;
            paramP.state = (int)DeviceState.DataReceived;
            byte[] data = (byte[])state;

            if (data != null && data.Length > 0)
            {
                dataHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
                paramP.data = dataHandle.AddrOfPinnedObject();
                paramP.dataSize = data.Length;
            }
            else
            {
                paramP.data = IntPtr.Zero;
                paramP.dataSize = 0;
            }

            paramP.card = IntPtr.Zero;
            paramP.emvCallback = IntPtr.Zero;
            paramP.transactionResultCode = 0;

            myMFCCallback(paramP);
            if (dataHandle.IsAllocated) dataHandle.Free();
        }
    }

    /// <summary>
    /// Posted by setDeviceType. The first byte of the state is the new device type, which is
    /// reported as the sender.
    /// </summary>
    public static void _sendDataDeviceChange(object state)
    {
        byte[] param = (byte[])state;

        if (myCallback != null)
        {
             myCallback((ZALNORIA_DEVICE_Types)param[0], DeviceState.DefaultDeviceTypeChange, param, null, null, RETURN_CODE.RETURN_CODE_DO_SUCCESS);
        }
        else if (myMFCCallback != null)
        {
            Parameters paramP = new Parameters();
            GCHandle dataHandle = new GCHandle();
            paramP.sender = (int)param[0];
            paramP.state = (int)DeviceState.DefaultDeviceTypeChange;
            byte[] data = (byte[])state;

            if (data != null && data.Length > 0)
            {
                dataHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
                paramP.data = dataHandle.AddrOfPinnedObject();
                paramP.dataSize = data.Length;
            }
            else
            {
                paramP.data = IntPtr.Zero;
                paramP.dataSize = 0;
            }

            paramP.card = IntPtr.Zero;
            paramP.emvCallback = IntPtr.Zero;
            paramP.transactionResultCode = 0;

            myMFCCallback(paramP);
            if (dataHandle.IsAllocated) dataHandle.Free();
        }
    }

    /// <summary>
    /// Packs the arguments into a CallbackClass so all five reach _sendCallback together, whether
    /// the call is posted or run inline.
    /// </summary>
    public static void sendCallback(DeviceState state, byte[] data, ZALNORIATransactionData card, EMV_Callback emvCallback, RETURN_CODE transactionResultCode)
    {
        CallbackClass arguments = new CallbackClass();
        arguments._cbstate = state;
        arguments._cbdata = data;
        arguments._cbcard = card;
        arguments._cbemvCallback = emvCallback;
        arguments._cbtransactionResultCode = transactionResultCode;
        if (context != null)
        {
            context.Post(_sendCallback, arguments);
        }
        else
        {
            _sendCallback(arguments);
        }

    }

    /// <summary>
    /// Runs the LED status transitions, handles a device timeout, and then notifies the managed or
    /// the native callback. The sender reported is _deviceType as it stands at dispatch time.
    /// </summary>
    private static void _sendCallback(object state)
    {
        CallbackClass arguments = (CallbackClass)state;

        // At status 2, a three-entry lcd_messages array whose entry at index 1 is 26 sets
        // bypassCheck and moves the status to 1. The status-1 block below then runs in the same
        // call.
        if (ZALNORIA_Device._ledStatus == 2)
        {
            if (arguments._cbemvCallback != null && arguments._cbemvCallback.lcd_messages != null && arguments._cbemvCallback.lcd_messages.Length == 3 && arguments._cbemvCallback.lcd_messages[1] == 26)//EMV_LCD_MESSAGE_ID.EMV_LCD_MESSAGE_ID_REFER_TO_MOBILE_DEVICE
            {
                bypassCheck = true;
                ZALNORIA_Device._ledStatus = 1;
            }
        }

        if (ZALNORIA_Device._ledStatus == 1)
        {
            if (arguments._cbemvCallback != null && arguments._cbemvCallback.lcd_messages != null && arguments._cbemvCallback.lcd_messages.Length == 3)
            {
                if (arguments._cbemvCallback.lcd_messages[1] == 19)//EMV_LCD_MESSAGE_ID.EMV_LCD_MESSAGE_ID_PLEASE_INSERT_CARD
                {
                    MilaRexComm.resetWaitingTime();
                }
                if (arguments._cbemvCallback.lcd_messages[1] == 14)//EMV_LCD_MESSAGE_ID.EMV_LCD_MESSAGE_ID_PLEASE_REMOVE_CARD
                {
                    MilaRexComm.resetWaitingTime();
                }
            }
        }

        // The flags are cleared before cancelling, so the two cancel calls are not refused as
        // busy. Both go through sharedController, which must already exist.
        if (arguments._cbstate == DeviceState.DeviceTimeout)
        {
            resetSDKStatus();

            ZALNORIA_Device.sharedController.pin_cancelPINEntry();
            ZALNORIA_Device.sharedController.emv_cancelTransaction();
        }

        if (myCallback != null)
        {
             myCallback(_deviceType, arguments._cbstate, arguments._cbdata, arguments._cbcard, arguments._cbemvCallback, arguments._cbtransactionResultCode);
        }
        else if (myMFCCallback != null)
        {
            Parameters paramP = new Parameters();
            GCHandle dataHandle = new GCHandle(), cardHandle = new GCHandle(), emvHandle = new GCHandle();
            paramP.sender = (int)_deviceType;
            paramP.state = (int)arguments._cbstate;
            byte[] data = arguments._cbdata;

            if (data != null && data.Length > 0)
            {
                // The data is pinned so the native side receives a fixed address while the
                // callback runs; the handles are freed when it returns.
                dataHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
                paramP.data = dataHandle.AddrOfPinnedObject();
                paramP.dataSize = data.Length;
            }
            else
            {
                paramP.data = IntPtr.Zero;
                paramP.dataSize = 0;
            }

            // The card and EMV callback objects are passed as ordinary GCHandle values, not as
            // pinned data. The native side can resolve them only while the handles are alive, and
            // they are freed right after myMFCCallback returns.
            if (arguments._cbcard != null)
            {
                cardHandle = GCHandle.Alloc(arguments._cbcard);
                paramP.card = GCHandle.ToIntPtr(cardHandle);
            }
            else
            {
                paramP.card = IntPtr.Zero;
            }

            if (arguments._cbemvCallback != null)
            {
                emvHandle = GCHandle.Alloc(arguments._cbemvCallback);
                paramP.emvCallback = GCHandle.ToIntPtr(emvHandle);
            }
            else
            {
                paramP.emvCallback = IntPtr.Zero;
            }

            paramP.transactionResultCode = (int)arguments._cbtransactionResultCode;

            myMFCCallback(paramP);
            if (dataHandle.IsAllocated) dataHandle.Free();
            if (cardHandle.IsAllocated) cardHandle.Free();
            if (emvHandle.IsAllocated) emvHandle.Free();
        }
    }

    //shared controller
    public static ZALNORIA_Device SharedController
{
    // Creates the single instance lazily under syncRoot, with the same double-checked locking as
    // the connect methods.
    get
    {
        if (sharedController == null)
        {

            lock (syncRoot)
            {
                if (sharedController == null)
                {

                    sharedController = new ZALNORIA_Device();
                }
            }
        }

        return sharedController;
    }

}

        /// <summary>
        /// When a card is seated while the status is 2, it sets bypassCheck, moves the status to 1,
        /// and runs the ICC LED command on a thread-pool task whose result is never observed.
        /// </summary>
        public static void iccSeated(bool seated)
        {
            if (seated && ZALNORIA_Device._ledStatus == 2)
            {
                bypassCheck = true;
                ZALNORIA_Device._ledStatus = 1;
                Task.Factory.StartNew(() =>
                {
                    return ZALNORIA_Device.sharedController.device_controlLED_ICC(1, 0);
                },
            CancellationToken.None,
            TaskCreationOptions.None,
            TaskScheduler.Default);
            }


        }

        /// <summary>
        /// Posts DefaultDeviceTypeChange only when the type changes and noPost was not called.
        /// Without a context the notification runs inline before the fields below are written, so a
        /// handler that calls getDeviceType still sees the old type.
        /// </summary>
        public static void setDeviceType(ZALNORIA_DEVICE_Types type, DEVICE_INTERFACE_Types conn, DEVICE_PROTOCOL_Types prot)
        {
            if (type != _deviceType && !_noPost)
            {
                byte[] param = new byte[] { (byte)type };
                if (context != null)
                {
                    context.Post(_sendDataDeviceChange, param);
                }
                else
                {
                    _sendDataDeviceChange(param);
                }
            }

            _deviceType = type;
            _connectionType = conn;
            // The one-shot noPost flag is cleared whether or not a notification was skipped.
            _noPost = false;
            _protocolType = prot;
        }

        public static void noPost()
        {
            _noPost = true;
        }

        public static ZALNORIA_DEVICE_Types getDeviceType()
        {
            return _deviceType;
        }

        public static int getSerialPort()
        {
            return _serialPort;
        }

        public static DEVICE_INTERFACE_Types getConnectionType()
        {
            return _connectionType;
        }

        public static DEVICE_PROTOCOL_Types getProtocolType()
        {
            return _protocolType;
        }

        //sets the registered callback
        public static void setCallback(CallBack my_Callback)
        {
            // Only the first non-null context is kept. Later calls from other threads replace the
            // handler but not the context, and a call made from a thread with no context leaves
            // the field null for a later call to fill.
            if (context == null)
            {
                context = System.Threading.SynchronizationContext.Current;
            }

            myCallback = my_Callback;
        }

        //sets the registered callback (with C++ native interface)
        public static void setCallback(IntPtr my_Callback, System.Threading.SynchronizationContext _context)
        {
            if (context == null)
            {
                context = _context;
            }

            // Converts the native function pointer into a delegate. myCallback is left as it is,
            // so a managed callback, if one is set, still wins at dispatch.
            myMFCCallback = (MFCCallBack)Marshal.GetDelegateForFunctionPointer(my_Callback, typeof(MFCCallBack));
        }

        //Method to monitor bluetooth communications
        public static void startBTMonitoring()
        {
            // Clears any address left by the overload that takes one, then starts the same
            // watcher.
            MACAddress = null;

            MilaRexComm.startWatchingBT();
            return;
        }

        //Method to monitor bluetooth communications with MAc Address
        public static void startBTMonitoring(string _MACAddress)
        {
            MACAddress = _MACAddress;
            MilaRexComm.startWatchingBT();
            return;
        }

        //Method to stop monitoring bluetooth communications
        public static void stopBTMonitoring()
        {
            MilaRexComm.stopWatchingBT();
            return;
        }

        //Method to start monitoring USB communication channel.
        public static void startUSBMonitoring()
        {
            MilaRexComm.startWatchingUSB();
            return;
        }

        //Method to stop monitoring USB communication channel.(useful for monitoring USB - HID devices)
        public static void stopUSBMonitoring()
        {
            MilaRexComm.stopWatchingUSB();
            return;
        }

        //Gets the SDK version
        public static String SDK_Version()
        {
            // Builds "name, Version x" from this assembly's simple name and its file version
            // attribute, ending with CR LF.
            Assembly assm = typeof(ZALNORIA_Device).GetTypeInfo().Assembly;
            string name = assm.FullName.Split(',')[0];
            string version = assm.GetCustomAttribute<System.Reflection.AssemblyFileVersionAttribute>().Version;

            return string.Format("{0}, Version {1}\r\n", name, version);
        }

        //To get Current device type that is used
        public ZALNORIA_DEVICE_Types currentDevice()
        {
            return _deviceType;
        }

        //method to get the response codes of the functions
        public string device_getResponseCodeString(RETURN_CODE eCode)
        {
            return errorCode.getErrorString(eCode);
        }

        /// <summary>
        /// Clears all five busy flags. Each cancel wrapper and the timeout path call it before
        /// sending their own command.
        /// </summary>
        public static void resetSDKStatus()
        {
            cardSwiped = false;
            pinpadEvent = false;
            ctlsEvent = false;
            emvEvent = false;
            firmwareUpdate = false;
        }

        /// <summary>
        /// A pending bypassCheck wins first and is consumed. Otherwise the first set busy flag
        /// decides the code, in the order MSR, PIN pad, contactless, EMV, firmware update, and
        /// success means none is set.
        /// </summary>
        public RETURN_CODE checkSDKStatus()
        {
            if (bypassCheck)
            {
                bypassCheck = false;
                return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            }

            if (cardSwiped)
            {
                return RETURN_CODE.RETURN_CODE_SDK_BUSY_MSR;
            }
            if (pinpadEvent)
            {
                return RETURN_CODE.RETURN_CODE_SDK_BUSY_PINPAD;
            }
            if (ctlsEvent)
            {
                return RETURN_CODE.RETURN_CODE_SDK_BUSY_CTLS;
            }
            if (emvEvent)
            {
                return RETURN_CODE.RETURN_CODE_SDK_BUSY_EMV;
            }
            if (firmwareUpdate)
            {
                return RETURN_CODE.RETURN_CODE_SDK_BUSY_FIRMWARE_UPDATE;
            }

            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }

        /// <summary>
        /// CallerMemberName fills in the calling wrapper's name, for example
        /// "device_updateFirmware". executeDLL routes on that name, so renaming a wrapper changes
        /// which plug-in and method are called.
        /// </summary>
        private static string CallerName([System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            return caller;
        }

        #endregion
        #region SDK Methods

        /// <summary>
        /// interface function call updateFW to device to updateFW for device and reboot device to new firmware version
        /// </summary>
        /// <param name="firmwareData">firmware data</param>
        /// <param name="firmwareName">firmware file name</param>
        /// <param name="encryptionType">encrypt type</param>
        /// <param name="keyBlob">key blob</param>
        /// <returns>result</returns>
        public RETURN_CODE device_updateFirmware(Byte[] firmwareData, String firmwareName, int encryptionType, byte[] keyBlob)
        {
            // The array order must match the plug-in method's parameter order. Reflection binds by
            // position, not by name.
            Object[] tmp = new Object[] { firmwareData, firmwareName, encryptionType, keyBlob };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE device_enablePassThrough(bool enablePassThrough)
        {
            Object[] tmp = new Object[] { enablePassThrough };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE device_setBurstMode(byte mode)
        {
            Object[] tmp = new Object[] { mode };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE device_controlIndicator(int indicator, bool enable)
        {
            Object[] tmp = new Object[] { indicator, enable };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE pin_getFunctionKey(int timeout)
        {
            Object[] tmp = new Object[] { timeout };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE device_setPollMode(byte mode)
        {
            Object[] tmp = new Object[] { mode };

            return executeDLL(CallerName(), ref tmp);
        }

        /// <summary>
        /// A ref result comes back at the same array index it was passed in. A null string stays
        /// null after the cast, but the cast throws if the plug-in stores a value of another type
        /// there.
        /// </summary>
        public RETURN_CODE emv_getEMVKernelCheckValue(ref String response)
        {
            Object[] tmp = new Object[] { response };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            response = (String)tmp[0];
            return retVal;
        }

        public RETURN_CODE emv_getTerminalID(ref String response)
        {
            Object[] tmp = new Object[] { response };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            response = (String)tmp[0];
            return retVal;
        }

        public RETURN_CODE emv_setTerminalID(String terminalID)
        {
            Object[] tmp = new Object[] { terminalID };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE device_listDirectory(String directoryName, bool recursive, bool onSD, ref String directory)
        {
            Object[] tmp = new Object[] { directoryName, recursive, onSD, directory };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            directory = (String)tmp[3];
            return retVal;
        }

        public RETURN_CODE device_createDirectory(String directoryName)
        {
            Object[] tmp = new Object[] { directoryName };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE device_transferFile(String fileName, byte[] file)
        {
            Object[] tmp = new Object[] { fileName, file };

            return executeDLL(CallerName(), ref tmp);
        }

        /// <summary>
        /// Unboxing to int throws if the plug-in leaves null or another type in either slot, so
        /// both slots must come back as ints.
        /// </summary>
        public RETURN_CODE device_getDriveFreeSpace(ref int device, ref int flash)
        {
            Object[] tmp = new Object[] { device, flash };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            device = (int)tmp[0];
            flash = (int)tmp[1];
            return retVal;
        }

        public RETURN_CODE lcd_captureSignature(int timeout)
        {
            Object[] tmp = new Object[] { timeout };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE lcd_setForeBackColor(byte[] foreRGB, byte[] backRGB)
        {
            Object[] tmp = new Object[] { foreRGB, backRGB };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE lcd_customDisplayMode(bool enable)
        {
            Object[] tmp = new Object[] { enable };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE lcd_resetInitialState()
        {
            Object[] tmp = new Object[] { };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE emv_getEMVConfigurationCheckValue(ref String response)
        {
            Object[] tmp = new Object[] { response };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            response = (String)tmp[0];
            return retVal;
        }

        public RETURN_CODE device_deleteFile(String filename)
        {
            Object[] tmp = new Object[] { filename };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE device_setBuzzerLED(byte buzzer, byte led, bool ledON)
        {
            Object[] tmp = new Object[] { buzzer, led, ledON };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE emv_getEMVKernelVersion(ref String response)
        {
            Object[] tmp = new Object[] { response };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            response = (String)tmp[0];
            return retVal;
        }

        public RETURN_CODE device_setMerchantRecord(int index, bool enabled, String merchantID, String merchantURL)
        {
            Object[] tmp = new Object[] { index, enabled, merchantID, merchantURL };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE device_getMerchantRecord(int index, ref byte[] record)
        {
            Object[] tmp = new Object[] { index, record };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            record = (byte[])tmp[1];
            return retVal;
        }

        /// <summary>
        /// The transaction data object is replaced by whatever the plug-in stores in slot 0, which
        /// may be a different object from the one passed in.
        /// </summary>
        public RETURN_CODE device_getTransactionResults(ref ZALNORIATransactionData results)
        {
            Object[] tmp = new Object[] { results };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            results = (ZALNORIATransactionData)tmp[0];
            return retVal;
        }

        public RETURN_CODE device_sendBeep(int time)
        {
            Object[] tmp = new Object[] { time };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE device_getVersion(byte version, ref String response)
        {
            Object[] tmp = new Object[] { version, response };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            response = (String)tmp[1];
            return retVal;
        }

        /// <summary>
        /// info is read back from slot 2 because it is the third argument.
        /// </summary>
        public RETURN_CODE device_setUID(String UID, int keyType, ref SpectrumInfo info)
        {
            Object[] tmp = new Object[] { UID, keyType, info };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            info = (SpectrumInfo)tmp[2];
            return retVal;
        }

        /// <summary>
        /// Spectrum_CreateMAC calls this with type 5 and stops with 0 when it fails.
        /// </summary>
        public RETURN_CODE device_getSpectrumProKSN(int type, ref byte[] KSN)
        {
            Object[] tmp = new Object[] { type, KSN };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            KSN = (byte[])tmp[1];
            return retVal;
        }

        /// <summary>
        /// Reads slot 0 as hex. A failed read yields an empty string, which MacCommand treats as no
        /// KSN.
        /// </summary>
        private String device_getDeviceMAC_KSN()
        {
            byte[] ksn = null;

            if (RETURN_CODE.RETURN_CODE_DO_SUCCESS != device_getMAC_KSN(5, 0, ref ksn)) return "";

            return Common.getHexStringFromBytes(ksn);
        }

        /// <summary>
        /// Same as the MAC KSN reader, but for slot 16.
        /// </summary>
        private String device_getDeviceMTK_KSN()
        {
            byte[] ksn = null;

            if (RETURN_CODE.RETURN_CODE_DO_SUCCESS != device_getMAC_KSN(5, 16, ref ksn)) return "";

            return Common.getHexStringFromBytes(ksn);
        }

        /// <summary>
        /// Although private, this still routes by name, so the plug-in must expose a method called
        /// device_getMAC_KSN.
        /// </summary>
        private RETURN_CODE device_getMAC_KSN(int type, int slot, ref byte[] KSN)
        {
            Object[] tmp = new Object[] { type, slot, KSN };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            KSN = (byte[])tmp[2];
            return retVal;
        }

        public RETURN_CODE device_getDRS(ref byte[] codeDRS)
        {
            Object[] tmp = new Object[] { codeDRS };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            codeDRS = (byte[])tmp[0];
            return retVal;
        }

        public RETURN_CODE device_selfCheck()
        {
            Object[] tmp = new Object[] { };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE device_verifyBackdoorKey()
        {
            Object[] tmp = new Object[] { };

            return executeDLL(CallerName(), ref tmp);
        }

        /// <summary>
        /// Clears the busy flags first, so this cancel passes executeDLL's busy check even while a
        /// PIN entry is flagged.
        /// </summary>
        public RETURN_CODE pin_cancelPINEntry()
        {
            resetSDKStatus();
            Object[] tmp = new Object[] { };

            return executeDLL(CallerName(), ref tmp);
        }

        /// <summary>
        /// Both nonces come back through the array. Spectrum_CreateMAC stores them in the static
        /// fields.
        /// </summary>
        private RETURN_CODE device_getNonce(ref byte[] hostnonce, ref byte[] devicenonce)
        {
            Object[] tmp = new Object[] { hostnonce, devicenonce };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            hostnonce = (byte[])tmp[0];
            devicenonce = (byte[])tmp[1];
            return retVal;
        }

        /// <summary>
        /// Walks length-prefixed fields starting at offset 6. Each field's length byte sits at its
        /// index, its value starts two bytes later, and the next field begins at index + length +
        /// 2. A field is taken only when the data extends past its end, and an index left at 0
        /// means absent, so parsing stops at the first field that does not fit.
        /// </summary>
        public static void processSpectrumGUID(byte[] data, ref SpectrumInfo info)
        {
            int indexSerialNumber = 0;
            int indexFirmwareName = 0;
            int indexMsrCombination = 0;
            int indexApplicationVersion = 0;
            int indexUid = 0;
            int indexIDTSN = 0;
            int indexKeytype = 0;

            info = new SpectrumInfo();

            if (data.Length > 6)
            {
                indexUid = 6;
                // Example: with data[6] = 8, the UID is bytes 8 to 15 and the firmware field
                // starts at index 16, provided data is longer than 16 bytes.
                if (data.Length > indexUid + data[indexUid] + 2)
                {
                    indexFirmwareName = indexUid + data[indexUid] + 2;
                    if (data.Length > indexFirmwareName + data[indexFirmwareName] + 2)
                    {
                        indexApplicationVersion = indexFirmwareName + data[indexFirmwareName] + 2;
                        if (data.Length > indexApplicationVersion + data[indexApplicationVersion] + 2)
                        {
                            indexSerialNumber = indexApplicationVersion + data[indexApplicationVersion] + 2;
                            if (data.Length > indexSerialNumber + data[indexSerialNumber] + 2)
                            {
                                indexMsrCombination = indexSerialNumber + data[indexSerialNumber] + 2;
                                if (data.Length > indexMsrCombination + data[indexMsrCombination] + 2)
                                {
                                    indexIDTSN = indexMsrCombination + data[indexMsrCombination] + 2;
                                    if (data.Length > indexIDTSN + data[indexIDTSN] + 2)
                                    {
                                        indexKeytype = indexIDTSN + data[indexIDTSN] + 2;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            if (indexUid > 0)
            {
                // _spectrumUID is replaced only when the UID field fits. Otherwise it keeps any
                // earlier value, which Spectrum_CreateMAC still relies on.
                _spectrumUID = new byte[data[indexUid]];
                Array.Copy(data, indexUid + 2, _spectrumUID, 0, _spectrumUID.Length);
            }
            if (indexFirmwareName > 0)
            {
                byte[] firmware = new byte[data[indexFirmwareName]];
                Array.Copy(data, indexFirmwareName + 2, firmware, 0, firmware.Length);
                info.firmwareVersion = System.Text.Encoding.ASCII.GetString(firmware);
            }
            if (indexApplicationVersion > 0)
            {
                byte[] application = new byte[data[indexApplicationVersion]];
                Array.Copy(data, indexApplicationVersion + 2, application, 0, application.Length);
                info.applicationVersion = System.Text.Encoding.ASCII.GetString(application);
            }
            if (indexMsrCombination > 0)
            {
                byte[] msr = new byte[data[indexMsrCombination]];
                Array.Copy(data, indexMsrCombination + 2, msr, 0, msr.Length);
                info.msrHead = System.Text.Encoding.ASCII.GetString(msr);
            }
            // The field at indexSerialNumber goes into hardwareVersion, and the later field at
            // indexIDTSN goes into serialNumber.
            if (indexSerialNumber > 0)
            {
                byte[] hardware = new byte[data[indexSerialNumber]];
                Array.Copy(data, indexSerialNumber + 2, hardware, 0, hardware.Length);
                info.hardwareVersion = System.Text.Encoding.ASCII.GetString(hardware);
            }
            if (indexIDTSN > 0)
            {
                byte[] serialNumber = new byte[data[indexIDTSN]];
                Array.Copy(data, indexIDTSN + 2, serialNumber, 0, serialNumber.Length);
                info.serialNumber = System.Text.Encoding.ASCII.GetString(serialNumber);
            }
            if (indexKeytype > 0)
            {
                // Only the first byte of the key type field is kept.
                byte[] keytype = new byte[data[indexKeytype]];
                Array.Copy(data, indexKeytype + 2, keytype, 0, keytype.Length);
                info.keyType = keytype[0];
            }

        }

        public RETURN_CODE device_getBootloaderVersion(ref String response)
        {
            Object[] tmp = new Object[] { response };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            response = (String)tmp[0];
            return retVal;
        }

        /// <summary>
        /// useBluetooth and useSerialPort use this as their connection probe, with an empty string
        /// meaning no answer.
        /// </summary>
        public RETURN_CODE device_getFirmwareVersion(ref String version)
        {
            Object[] tmp = new Object[] { version };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            version = (String)tmp[0];
            return retVal;
        }

        public RETURN_CODE config_getModelNumber(ref String mNumber)
        {
            Object[] tmp = new Object[] { mNumber };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            mNumber = (String)tmp[0];
            return retVal;
        }

        public RETURN_CODE config_getSerialNumber(ref String sNumber)
        {
            Object[] tmp = new Object[] { sNumber };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            sNumber = (String)tmp[0];
            return retVal;
        }

        public RETURN_CODE device_getBatteryVoltage(ref String voltage)
        {
            Object[] tmp = new Object[] { voltage };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            voltage = (String)tmp[0];
            return retVal;
        }

        /// <summary>
        /// ATR comes back in slot 0 after power-on.
        /// </summary>
        public RETURN_CODE icc_powerOnICC(ref byte[] ATR)
        {
            Object[] tmp = new Object[] { ATR };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            ATR = (byte[])tmp[0];
            return retVal;
        }

        public RETURN_CODE device_startRKI()
        {
            Object[] tmp = new Object[] { };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE icc_powerOffICC()
        {
            Object[] tmp = new Object[] { };

            return executeDLL(CallerName(), ref tmp);
        }

        /// <summary>
        /// Both outputs come back at their own slots, status in 0 and atr in 1.
        /// </summary>
        public RETURN_CODE icc_getICCStatus(ref byte[] status, ref byte[] atr)
        {
            Object[] tmp = new Object[] { status, atr };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            status = (byte[])tmp[0];
            atr = (byte[])tmp[1];
            return retVal;
        }

        public RETURN_CODE icc_getICCReaderStatus(ref byte status)
        {
            Object[] tmp = new Object[] { status };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            status = (byte)tmp[0];
            return retVal;
        }

        public RETURN_CODE emv_removeApplicationData(byte[] AID)
        {
            Object[] tmp = new Object[] { AID };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE ctls_removeApplicationData(byte[] AID)
        {
            Object[] tmp = new Object[] { AID };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE emv_removeCAPK(byte[] capk)
        {
            Object[] tmp = new Object[] { capk };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE ctls_removeCAPK(byte[] capk)
        {
            Object[] tmp = new Object[] { capk };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE emv_removeCRL(byte[] crlList)
        {
            Object[] tmp = new Object[] { crlList };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE emv_removeAllCRL()
        {
            Object[] tmp = new Object[] { };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE emv_removeTerminalData()
        {
            Object[] tmp = new Object[] { };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE emv_removeAllCAPK()
        {
            Object[] tmp = new Object[] { };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE ctls_removeAllCAPK()
        {
            Object[] tmp = new Object[] { };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE emv_removeAllApplicationData()
        {
            Object[] tmp = new Object[] { };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE ctls_removeAllApplicationData()
        {
            Object[] tmp = new Object[] { };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE ctls_getAllConfigurationGroups()
        {
            Object[] tmp = new Object[] { };

            return executeDLL(CallerName(), ref tmp);
        }

        /// <summary>
        /// Each inner array of the jagged result is one entry, as returned by the plug-in.
        /// </summary>
        public RETURN_CODE ctls_retrieveAIDList(ref byte[][] response)
        {
            Object[] tmp = new Object[] { response };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            response = (byte[][])tmp[0];
            return retVal;
        }

        public RETURN_CODE emv_retrieveAIDList(ref byte[][] response)
        {
            Object[] tmp = new Object[] { response };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            response = (byte[][])tmp[0];
            return retVal;
        }

        public RETURN_CODE emv_retrieveTransactionResult(byte[] tags, ref ZALNORIATransactionData tlv)
        {
            Object[] tmp = new Object[] { tags, tlv };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            tlv = (ZALNORIATransactionData)tmp[1];
            return retVal;
        }

        public RETURN_CODE emv_setApplicationData(byte[] name, byte[] tlv)
        {
            Object[] tmp = new Object[] { name, tlv };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE ctls_setApplicationData(byte[] tlv)
        {
            Object[] tmp = new Object[] { tlv };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE ctls_setConfigurationGroup(byte[] tlv)
        {
            Object[] tmp = new Object[] { tlv };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE emv_setTerminalData(byte[] tlv)
        {
            Object[] tmp = new Object[] { tlv };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE ctls_setTerminalData(byte[] tlv)
        {
            Object[] tmp = new Object[] { tlv };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE emv_setCAPK(byte[] key)
        {
            Object[] tmp = new Object[] { key };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE ctls_setCAPK(byte[] key)
        {
            Object[] tmp = new Object[] { key };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE emv_setCRL(byte[] list)
        {
            Object[] tmp = new Object[] { list };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE ctls_retrieveApplicationData(byte[] AID, ref byte[] tlv)
        {
            Object[] tmp = new Object[] { AID, tlv };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            tlv = (byte[])tmp[1];
            return retVal;
        }

        public RETURN_CODE emv_retrieveApplicationData(byte[] AID, ref byte[] tlv)
        {
            Object[] tmp = new Object[] { AID, tlv };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            tlv = (byte[])tmp[1];
            return retVal;
        }

        public RETURN_CODE emv_retrieveCAPK(byte[] capk, ref byte[] key)
        {
            Object[] tmp = new Object[] { capk, key };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            key = (byte[])tmp[1];
            return retVal;
        }

        public RETURN_CODE emv_getTerminalMajorConfiguration(ref int configuration)
        {
            Object[] tmp = new Object[] { configuration };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            configuration = (int)tmp[0];
            return retVal;
        }

        public RETURN_CODE emv_setTerminalMajorConfiguration(int configuration)
        {
            Object[] tmp = new Object[] { configuration };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE ctls_retrieveCAPK(byte[] capk, ref byte[] key)
        {
            Object[] tmp = new Object[] { capk, key };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            key = (byte[])tmp[1];
            return retVal;
        }

        public RETURN_CODE emv_clearTransactionLog()
        {
            Object[] tmp = new Object[] { };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE device_setDateTime()
        {
            Object[] tmp = new Object[] { };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE device_getDateTime(ref byte[] dateTime)
        {
            Object[] tmp = new Object[] { dateTime };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            dateTime = (byte[])tmp[0];
            return retVal;
        }

        public RETURN_CODE ctls_retrieveCAPKList(ref byte[] keys)
        {
            Object[] tmp = new Object[] { keys };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            keys = (byte[])tmp[0];
            return retVal;
        }

        public RETURN_CODE emv_retrieveCAPKList(ref byte[] keys)
        {
            Object[] tmp = new Object[] { keys };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            keys = (byte[])tmp[0];
            return retVal;
        }

        public RETURN_CODE emv_retrieveCRLList(ref byte[] list)
        {
            Object[] tmp = new Object[] { list };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            list = (byte[])tmp[0];
            return retVal;
        }

        public RETURN_CODE ctls_removeConfigurationGroup(int group)
        {
            Object[] tmp = new Object[] { group };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE ctls_getConfigurationGroup(int group, ref byte[] tlv)
        {
            Object[] tmp = new Object[] { group, tlv };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            tlv = (byte[])tmp[1];
            return retVal;
        }

        public RETURN_CODE emv_retrieveTerminalData(ref byte[] tlv)
        {
            Object[] tmp = new Object[] { tlv };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            tlv = (byte[])tmp[0];
            return retVal;
        }

        public RETURN_CODE ctls_retrieveTerminalData(ref byte[] tlv)
        {
            Object[] tmp = new Object[] { tlv };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            tlv = (byte[])tmp[0];
            return retVal;
        }

        public RETURN_CODE ctls_enableL2Application(bool enable)
        {
            Object[] tmp = new Object[] { enable };

            return executeDLL(CallerName(), ref tmp);
        }

        /// <summary>
        /// Relies only on executeDLL's busy check. emv_startTransaction and device_startTransaction
        /// add a check of their own.
        /// </summary>
        public RETURN_CODE ctls_startTransaction(double amount, double amtOther, int exponent, int type, int timeout, byte[] tags, bool forceOnline)
        {
            Object[] tmp = new Object[] { amount, amtOther, exponent, type, timeout, tags, forceOnline };

            return executeDLL(CallerName(), ref tmp);
        }

        /// <summary>
        /// Like the other cancel wrappers, it clears the busy flags before the command, so it is
        /// not refused as busy.
        /// </summary>
        public RETURN_CODE ctls_cancelTransaction()
        {
            resetSDKStatus();

            Object[] tmp = new Object[] { };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE emv_cancelTransaction()
        {
            resetSDKStatus();

            Object[] tmp = new Object[] { };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE device_cancelTransaction()
        {
            resetSDKStatus();

            Object[] tmp = new Object[] { };

            return executeDLL(CallerName(), ref tmp);
        }
        public RETURN_CODE pin_getPIN(int mode, int PANSource, string iccPAN, int startTimeout, int entryTimeout, string language)
        {
            Object[] tmp = new Object[] { mode, PANSource, iccPAN, startTimeout, entryTimeout, language };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE pin_getEncryptedPIN(int keyType, String PAN, String message, int timeout)
        {
            Object[] tmp = new Object[] { keyType, PAN, message, timeout };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE device_getKeyStatus(ref byte[] status)
        {
            Object[] tmp = new Object[] { status };
            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            status = (byte[])tmp[0];
            return retVal;
        }

        public RETURN_CODE device_getKeyStatus_new(ref byte[] status)
        {
            Object[] tmp = new Object[] { status };
            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            status = (byte[])tmp[0];
            return retVal;
        }

        /// <summary>
        /// The one-argument overload keeps any previously stored tag list.
        /// </summary>
        public static void emv_autoAuthenticate(bool authenticate)
        {
            _autoAuthenticate = authenticate;
        }

        public static void emv_autoAuthenticate(bool authenticate, byte[] tags)
        {
            _autoAuthenticate = authenticate;
            _autoAuthenticateTags = tags;
        }
        public static void emv_allowFallback(bool allow)
        {
            _allowFallback = allow;
        }

        /// <summary>
        /// This explicit check consumes a pending bypassCheck and returns success, so executeDLL's
        /// own check then tests the busy flags. When a flag is set, it returns that busy code
        /// before any plug-in is loaded.
        /// </summary>
        public RETURN_CODE emv_startTransaction(double amount, double amtOther, int exponent, int type, int timeout, byte[] tags, bool forceOnline)
        {
            if (checkSDKStatus() != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return checkSDKStatus();
            }

            Object[] tmp = new Object[] { amount, amtOther, exponent, type, timeout, tags, forceOnline };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE device_startTransaction(double amount, double amtOther, int exponent, int type, int timeout, byte[] tags, byte[] options)
        {
            if (checkSDKStatus() != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return checkSDKStatus();
            }

            Object[] tmp = new Object[] { amount, amtOther, exponent, type, timeout, tags, options };

            return executeDLL(CallerName(), ref tmp);
        }

        /// <summary>
        /// No busy check runs and no result is returned. A missing plug-in is silently ignored.
        /// </summary>
        public void device_listenForCardRemoval()
        {
            Object[] tmp = new Object[] { };

            executeDLLNoReturn(CallerName(), ref tmp);
        }

        /// <summary>
        /// Sets bypassSDKCheck so this reply passes executeDLL without a busy check. The other two
        /// callback responses do the same.
        /// </summary>
        public RETURN_CODE emv_callbackResponseLCD(EMV_LCD_DISPLAY_MODE type, byte selection)
        {
            bypassSDKCheck = true;
            Object[] tmp = new Object[] { type, selection };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE emv_callbackResponsePIN(EMV_PIN_MODE type, byte[] KSN, byte[] PIN)
        {
            bypassSDKCheck = true;
            Object[] tmp = new Object[] { type, KSN, PIN };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE emv_callbackResponseMSR(byte[] MSR)
        {
            bypassSDKCheck = true;
            Object[] tmp = new Object[] { MSR };
            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE emv_authenticateTransaction(byte[] updatedTLV)
        {
            Object[] tmp = new Object[] { updatedTLV };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE emv_completeTransaction(bool commError, byte[] authCode, byte[] iad, byte[] tlvScripts, byte[] tlv)
        {
            Object[] tmp = new Object[] { commError, authCode, iad, tlvScripts, tlv };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE device_pingDevice()
        {
            Object[] tmp = new Object[] { };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE device_pollCardReader(ref byte[] status)
        {
            Object[] tmp = new Object[] { status };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            status = (byte[])tmp[0];
            return retVal;
        }

        /// <summary>
        /// Unless given, both intervals default to 500.
        /// </summary>
        public RETURN_CODE device_controlLED(byte indexLED, byte control, int intervalOn = 500, int intervalOff = 500)
        {
            Object[] tmp = new Object[] { indexLED, control, intervalOn, intervalOff };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE device_buzzer()
        {
            Object[] tmp = new Object[] { };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE device_controlUserInterface(byte[] values)
        {
            Object[] tmp = new Object[] { values };

            return executeDLL(CallerName(), ref tmp);
        }

        /// <summary>
        /// response is read back from slot 3, its position in the argument list.
        /// </summary>
        public RETURN_CODE device_sendVivoCommandP2(byte command, byte subCommand, byte[] data, ref byte[] response)
        {
            Object[] tmp = new Object[] { command, subCommand, data, response };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            response = (byte[])tmp[3];
            return retVal;
        }

        public RETURN_CODE msr_startMSRSwipe(int timeout)
        {
            Object[] tmp = new Object[] { timeout };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE msr_captureMode(bool isBufferMode, bool withNotification = false)
        {
            Object[] tmp = new Object[] { isBufferMode, withNotification };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE msr_disable()
        {
            Object[] tmp = new Object[] { };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE msr_getFunctionStatus(ref bool enable, ref bool isBufferMode, ref bool withNotification)
        {
            Object[] tmp = new Object[] { enable, isBufferMode, withNotification };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            enable = (bool)tmp[0];
            isBufferMode = (bool)tmp[1];
            withNotification = (bool)tmp[2];
            return retVal;
        }

        public RETURN_CODE msr_switchUSBInterfaceMode(bool bIsUSBKeyboardMode)
        {
            Object[] tmp = new Object[] { bIsUSBKeyboardMode };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE msr_cancelMSRSwipe()
        {
            resetSDKStatus();
            Object[] tmp = new Object[] { };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE icc_exchangeAPDU(String c_APDU, ref byte[] reData)
        {
            Object[] tmp = new Object[] { c_APDU, reData };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            reData = (byte[])tmp[1];
            return retVal;
        }

        public RETURN_CODE icc_exchangeEncryptedAPDU(String c_APDU, ref byte[] reData)
        {
            Object[] tmp = new Object[] { c_APDU, reData };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            reData = (byte[])tmp[1];
            return retVal;
        }

        public RETURN_CODE device_sendDataCommand(String cmd, bool calcLRC, ref byte[] response)
        {
            Object[] tmp = new Object[] { cmd, calcLRC, response };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            response = (byte[])tmp[2];
            return retVal;
        }

        /// <summary>
        /// response is read back from slot 4.
        /// </summary>
        public RETURN_CODE device_sendMacDataCommand(byte taskID, byte[] functionID, byte[] data, bool macData, ref byte[] response)
        {
            Object[] tmp = new Object[] { taskID, functionID, data, macData, response };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            response = (byte[])tmp[4];
            return retVal;
        }

        public RETURN_CODE device_controlBeeperEnable(bool turnOn)
        {
            Object[] tmp = new Object[] { turnOn };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE device_controlBeep(int index, int frequency, int duration)
        {
            Object[] tmp = new Object[] { index, frequency, duration };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE device_controlLED_ICC(int controlMode, int interval)
        {
            Object[] tmp = new Object[] { controlMode, interval };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE device_rebootDevice()
        {
            Object[] tmp = new Object[] { };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE device_enterStopMode()
        {
            Object[] tmp = new Object[] { };

            return executeDLL(CallerName(), ref tmp);
        }

        /// <summary>
        /// Private, yet routed by name like the public wrappers.
        /// </summary>
        private RETURN_CODE config_setSerialNumber(String serial)
        {
            Object[] tmp = new Object[] { serial };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE config_setBaudRate(int baud)
        {
            Object[] tmp = new Object[] { baud };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE config_getBaudRate(ref int baud)
        {
            Object[] tmp = new Object[] { baud };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            baud = (int)tmp[0];
            return retVal;
        }

        public RETURN_CODE device_setSleepModeTime(int time)
        {
            Object[] tmp = new Object[] { time };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE icc_getAPDU_KSN(ref byte[] ksn)
        {
            Object[] tmp = new Object[] { ksn };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            ksn = (byte[])tmp[0];
            return retVal;
        }

        public RETURN_CODE icc_getExpiryDateOption(ref byte[] reData)
        {
            Object[] tmp = new Object[] { reData };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            reData = (byte[])tmp[0];
            return retVal;
        }

        public RETURN_CODE icc_setKeyTypeForICCDUKPT(byte encryption)
        {
            Object[] tmp = new Object[] { encryption };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE icc_getReadingCharacteristics(ref String mode)
        {
            Object[] tmp = new Object[] { mode };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            mode = (String)tmp[0];
            return retVal;
        }

        public RETURN_CODE icc_setReadingCharacteristics(int mode)
        {
            Object[] tmp = new Object[] { mode };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE icc_getKeyTypeForICCDUKPT(ref byte type)
        {
            Object[] tmp = new Object[] { type };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            type = (byte)tmp[0];
            return retVal;
        }

        public RETURN_CODE icc_getKeyFormatForICCDUKPT(ref byte format)
        {
            Object[] tmp = new Object[] { format };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            format = (byte)tmp[0];
            return retVal;
        }

        public RETURN_CODE icc_setKeyFormatForICCDUKPT(byte encryption)
        {
            Object[] tmp = new Object[] { encryption };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE icc_setICCNotification(bool turnOn)
        {
            Object[] tmp = new Object[] { turnOn };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE icc_enable(bool withNotification)
        {
            Object[] tmp = new Object[] { withNotification };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE icc_disable()
        {
            Object[] tmp = new Object[] { };

            return executeDLL(CallerName(), ref tmp);
        }

        /// <summary>
        /// Builds and sends the command itself through MilaRexComm instead of a plug-in, and only
        /// for Augusta devices. The busy check here also consumes a pending bypassCheck.
        /// </summary>
        public RETURN_CODE icc_getFunctionStatus(ref bool enabled, ref bool withNotification)
        {
            if (checkSDKStatus() != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return checkSDKStatus();
            }

            byte[] response = new byte[1];
            byte[] command = new byte[1];

            if (_deviceType == ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_AUGUSTA)
            {
                // Every other device type keeps the 1-byte placeholder, so the length test below
                // returns COMMAND_UNAVAILABLE.
                command = Common.getByteArray("72520111");
            }

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_COMMAND_UNAVAILABLE;
            }

            RETURN_CODE code = MilaRexComm.sendCommand(command, ref response, true);

            if (code != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return code;
            }
            if (_deviceType == ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_AUGUSTA)
            {
                // A response that does not start with ACK, or is shorter than 2 bytes, is an
                // error. Only a NAK of length 3 or 6 yields a device code; every other case gives
                // FAILED.
                if (response[0] != SDK_ACK || response.Length < 2)
                {
                    if (3 == response.Length || response.Length == 6)
                        if (response[0] == SDK_NAK)
                        {
                            // Bytes 1 and 2 form a big-endian code. For example, 0x15 0x00 0x08
                            // gives code 8.
                            return (RETURN_CODE)((response[1] << 8) + response[2]);
                        }

                    return RETURN_CODE.RETURN_CODE_FAILED;
                }
                // Byte 5 holds the state: 0x30 means disabled, 0x31 enabled without notification,
                // 0x32 enabled with notification. Any other value leaves both outputs unchanged,
                // and on 0x30 withNotification is not touched.
                byte subCommand = response[5];
                if (0x30 == subCommand)
                {
                    enabled = false;
                }
                else if (0x31 == subCommand)
                {
                    enabled = true;
                    withNotification = false;
                }
                else if (0x32 == subCommand)
                {
                    enabled = true;
                    withNotification = true;
                }
            }

            return code;
        }

        public RETURN_CODE pin_sendBeep(int frequency, int duration)
        {
            Object[] tmp = new Object[] { frequency, duration };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE msr_RetrieveWhiteList(ref byte[] value)
        {
            Object[] tmp = new Object[] { value };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            value = (byte[])tmp[0];
            return retVal;
        }

        public RETURN_CODE msr_setWhiteList(byte[] val, byte[] MAC)
        {
            Object[] tmp = new Object[] { val, MAC };

            return executeDLL(CallerName(), ref tmp);
        }

        /// <summary>
        /// Passing the types lets executeDLL pick this overload after an ambiguous lookup.
        /// MakeByRefType matches the plug-in's ref parameter.
        /// </summary>
        public RETURN_CODE msr_getSetting(byte setting, ref byte value)
        {
            Object[] tmp = new Object[] { setting, value };
            Type[] types = new Type[tmp.Length];
            types[0] = typeof(byte);
            types[1] = typeof(byte).MakeByRefType();

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp, types);
            value = (byte)tmp[1];
            return retVal;
        }

        public RETURN_CODE msr_getSetting(byte setting, ref byte[] value)
        {
            Object[] tmp = new Object[] { setting, value };
            Type[] types = new Type[tmp.Length];
            types[0] = typeof(byte);
            types[1] = typeof(byte[]).MakeByRefType();

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp, types);
            value = (byte[])tmp[1];
            return retVal;
        }

        public RETURN_CODE msr_getClearPANID(ref byte value)
        {
            Object[] tmp = new Object[] { value };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            value = (byte)tmp[0];
            return retVal;
        }

        public RETURN_CODE msr_getExpirationMask(ref byte value)
        {
            Object[] tmp = new Object[] { value };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            value = (byte)tmp[0];
            return retVal;
        }

        public RETURN_CODE msr_getSwipeEncryption(ref byte encryption)
        {
            Object[] tmp = new Object[] { encryption };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            encryption = (byte)tmp[0];
            return retVal;
        }

        public RETURN_CODE msr_getSwipeForcedEncryptionOption(ref byte option)
        {
            Object[] tmp = new Object[] { option };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            option = (byte)tmp[0];
            return retVal;
        }

        public RETURN_CODE msr_getSwipeMaskOption(ref byte option)
        {
            Object[] tmp = new Object[] { option };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            option = (byte)tmp[0];
            return retVal;
        }

        /// <summary>
        /// Both setters pass explicit types for the same reason: the plug-in has overloads of this
        /// name.
        /// </summary>
        public RETURN_CODE msr_setSetting(byte setting, byte val)
        {
            Object[] tmp = new Object[] { setting, val };
            Type[] types = new Type[tmp.Length];
            types[0] = typeof(byte);
            types[1] = typeof(byte);

            return executeDLL(CallerName(), ref tmp, types);
        }

        public RETURN_CODE msr_setSetting(byte setting, byte[] val)
        {
            Object[] tmp = new Object[] { setting, val };
            Type[] types = new Type[tmp.Length];
            types[0] = typeof(byte);
            types[1] = typeof(byte[]);

            return executeDLL(CallerName(), ref tmp, types);
        }

        public RETURN_CODE msr_setClearPANID(byte val)
        {
            Object[] tmp = new Object[] { val };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE msr_setExpirationMask(bool mask)
        {
            Object[] tmp = new Object[] { mask };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE msr_setSwipeEncryption(byte encryption)
        {
            Object[] tmp = new Object[] { encryption };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE msr_setSwipeForcedEncryptionOption(bool track1, bool track2, bool track3, bool track3card0)
        {
            Object[] tmp = new Object[] { track1, track2, track3, track3card0 };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE msr_setSwipeMaskOption(bool track1, bool track2, bool track3)
        {
            Object[] tmp = new Object[] { track1, track2, track3 };

            return executeDLL(CallerName(), ref tmp);
        }

        /// <summary>
        /// firmwareControlICCLED defaults to false when omitted.
        /// </summary>
        public RETURN_CODE config_setLEDController(bool firmwareControlMSRLED, bool firmwareControlICCLED = false)
        {
            Object[] tmp = new Object[] { firmwareControlMSRLED, firmwareControlICCLED };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE config_getLEDController(ref bool firmwareControlMSRLED, ref bool firmwareControlICCLED)
        {
            Object[] tmp = new Object[] { firmwareControlMSRLED, firmwareControlICCLED };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            firmwareControlMSRLED = (bool)tmp[0];
            firmwareControlICCLED = (bool)tmp[1];
            return retVal;
        }

        public RETURN_CODE config_setBeeperController(bool firmwareControlBeeper)
        {
            Object[] tmp = new Object[] { firmwareControlBeeper };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE config_getBeeperController(ref bool firmwareControlBeeper)
        {
            Object[] tmp = new Object[] { firmwareControlBeeper };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            firmwareControlBeeper = (bool)tmp[0];
            return retVal;
        }

        public RETURN_CODE config_setEncryptionControl(bool msr, bool icc)
        {
            Object[] tmp = new Object[] { msr, icc };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE config_getEncryptionControl(ref bool msr, ref bool icc)
        {
            Object[] tmp = new Object[] { msr, icc };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            msr = (bool)tmp[0];
            icc = (bool)tmp[1];
            return retVal;
        }

        public RETURN_CODE pin_promptForKeyInput(int messageID, int languageID, bool maskInput, int minLen, int maxLen, int timeout)
        {
            Object[] tmp = new Object[] { messageID, languageID, maskInput, minLen, maxLen, timeout };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE pin_passThoughMode(bool enable)
        {
            Object[] tmp = new Object[] { enable };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE pin_promptForAmountInput(int messageID, int languageID, int minLen, int maxLen, int timeout)
        {
            Object[] tmp = new Object[] { messageID, languageID, minLen, maxLen, timeout };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE lcd_clearDisplay(int lineNumber)
        {
            Object[] tmp = new Object[] { lineNumber };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE lcd_clearAllLines()
        {
            Object[] tmp = new Object[] { };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE lcd_savePrompt(int promptNumber, string prompt)
        {
            Object[] tmp = new Object[] { promptNumber, prompt };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE lcd_displayPrompt(int promptNumber, int lineNumber)
        {
            Object[] tmp = new Object[] { promptNumber, lineNumber };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE lcd_displayMessage(int lineNumber, string message)
        {
            Object[] tmp = new Object[] { lineNumber, message };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE lcd_enableBacklight(bool enable)
        {
            Object[] tmp = new Object[] { enable };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE msr_clearMSRData()
        {
            Object[] tmp = new Object[] { };

            return executeDLL(CallerName(), ref tmp);
        }

        public RETURN_CODE msr_getMSRData(ref ZALNORIATransactionData card)
        {
            Object[] tmp = new Object[] { card };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            card = (ZALNORIATransactionData)tmp[0];
            return retVal;
        }

        public RETURN_CODE lcd_getBacklightStatus(ref bool enabled)
        {
            Object[] tmp = new Object[] { enabled };

            RETURN_CODE retVal = executeDLL(CallerName(), ref tmp);
            enabled = (bool)tmp[0];
            return retVal;
        }

        /// <summary>
        /// Accepts 1 to 60 seconds and stores milliseconds. For example, 30 becomes 30000. 0,
        /// negative values and 61 or more return false and leave timeout unchanged.
        /// </summary>
        public bool setCmdTimeOutDuration(int newTimeOut)
        {
            if (newTimeOut > 0 && newTimeOut < ZALNORIA_COMMAND_RESPONSE_TIMEOUT_MAXIMUM)
            {
                timeout = newTimeOut * 1000;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each character becomes at least two uppercase hex digits of its code, so "A1" gives
        /// "4131". Codes above 0xFF produce more digits, and an empty string returns "".
        /// </summary>
        public String asciiToHex(String strAscii)
        {
            string ret = "";
            foreach (char c in strAscii)
            {

                ret += string.Format("{0:X2}", Convert.ToInt32(c));
            }
            return ret;
        }

        /// <summary>
        /// Routes received bytes to the parse plug-in's method named "processReceivedData". No busy
        /// check applies, and a missing assembly returns silently.
        /// </summary>
        public static void processReceivedData(ZALNORIA_DEVICE_Types sender, byte[] resData)
        {
            Object[] tmp = new Object[] { sender, resData };

            Assembly dll = null;

            string name = CallerName();

            AssemblyName nm = new AssemblyName();
            nm.Name = Profile.dllType() + "_parse_UWP";

            try
            {
                dll = Assembly.Load(nm);
            }
            catch (System.IO.FileNotFoundException)
            {
                dll = null;
            }
            catch (FileLoadException)
            {
                dll = null;
            }
            catch (ArgumentNullException)
            {
                dll = null;
            }
            catch (BadImageFormatException)
            {
                dll = null;
            }

            if (dll == null)
            {
                return;
            }

            var typename = Profile.dllType() + "_parse.MilaRex_parse";
            // A missing type makes GetType return null, and this line then throws outside the try.
            MethodInfo dllMethod = dll.GetType(typename).GetMethod(name);
            try
            {
                dllMethod.Invoke(null, tmp);
            }
            catch (MissingFieldException)
            {

            }
        }

        /// <summary>
        /// The frame is not inspected. The result depends only on the current protocol type.
        /// </summary>
        public static Boolean IsNGAFormat(byte[] frame)
        {
            if (ZALNORIA_Device._protocolType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA) return true;
            return false;
        }

        /// <summary>
        /// Checks the framing: a 2-byte length, payload, an LRC byte, a SUM byte and a final byte,
        /// with frames under 3 bytes rejected at once.
        /// </summary>
        public static Boolean IsEligible(byte[] frame)
        {
            if (frame.Length < 3) return false;
            // The length is little-endian in bytes 1 and 2. Example: frame[1] = 4 and frame[2] = 0
            // means 4 payload bytes, so the frame must be exactly 10 bytes long.
            int iPcktLen = frame[2] * 256 + frame[1];
            if (frame.Length != iPcktLen + 6) return false;
            // Proper Start/, End Bytes
            if ((frame[0] != SDK_ACK && frame[0] != SDK_NAK) && frame[frame.Length - 1] != SDK_ETX) return false;
            //
            byte[] sData = new byte[iPcktLen];
            // The payload starts at index 3, right after the start byte and the two length bytes.
            for (int i = 0; i < sData.Length; i++)
            {
                sData[i] = frame[i + 3];
            }
            // The LRC sits third from the end and the SUM second from the end, and both are
            // computed over the payload only.
            if (frame[frame.Length - 3] != computeLRC(sData)) return false;
            if (frame[frame.Length - 2] != computeSUM(sData)) return false;
            return true;
        }

        /// <summary>
        /// XOR of all bytes. For {0x01, 0x02, 0x03} the result is 0x00, and an empty array also
        /// gives 0.
        /// </summary>
        public static byte computeLRC(byte[] data)
        {
            if (data.Length == 0) return 0;
            byte lrc = 0x00;
            for (int i = 0; i < data.Length; i++) lrc = (byte)(lrc ^ data[i]);
            return lrc;
        }

        /// <summary>
        /// Sum of all bytes modulo 256. For {0xFF, 0x02} the result is 0x01, and an empty array
        /// gives 0.
        /// </summary>
        public static byte computeSUM(byte[] data)
        {
            if (data.Length == 0) return 0;
            byte sum = 0x00;
            for (int i = 0; i < data.Length; i++) sum = (byte)(sum + data[i]);
            return sum;
        }

        #endregion

    }
}
