/*
 * Holds a static registry of open MilaRexComm connections keyed by device type plus interface
 * name, and answers per-type questions: serial settings, USB IDs, HID usage values, labels and
 * library name prefixes. discoverDevice probes a fixed list of USB type and variant combinations
 * through initializeDeviceUSB, registering each one found, making the first one found the current
 * device in ZALNORIA_Device when none is set, and raising connected callbacks; checkForDisconnect
 * probes each registered USB entry again and drops the missing ones. A BLE pair of methods handles
 * a single UniPayIII entry. These routines coordinate only through static busy flags and
 * Common.pause polling.
 */
using System.Collections.Generic;
using Windows.Devices.Enumeration;
using Windows.Devices.HumanInterfaceDevice;
using Windows.Devices.SerialCommunication;
using System;
using System.Linq;

namespace GardaTia
{
    /// <summary>
    /// Every member is static, so all callers share one connection registry, one set of busy flags
    /// and one isOriginal value. The current device itself is not stored here: it lives in
    /// ZALNORIA_Device and is read with getDeviceType or _deviceType and changed with
    /// setDeviceType.
    /// </summary>
    public class Profile
    {
        /// <summary>
        /// Backing store for connectionDict. It stays null until the property is first read and is
        /// never touched directly except by the property.
        /// </summary>
        private static Dictionary<string, MilaRexComm> _connectionDict;
        /// <summary>
        /// Created on first read: the getter finds the backing field null and assigns a new empty
        /// dictionary through the setter. Every key is type.ToString() + connection.ToString(), so
        /// there is at most one connection per device type and interface, whatever SRED or
        /// alternate variant it was found as.
        /// </summary>
        protected static Dictionary<string, MilaRexComm> connectionDict
        {
            get
            {
                if (_connectionDict == null)
                {
                    // Goes through the setter instead of the field; either way the getter then
                    // returns the new empty dictionary.
                    connectionDict = new Dictionary<string, MilaRexComm>();
                }
                return _connectionDict;
            }
            set
            {
                _connectionDict = value;
            }
        }

        /// <summary>
        /// Returns the registered connection for this type and interface, or null when none is
        /// registered, because TryGetValue leaves the out value at its default on a miss.
        /// </summary>
        public static MilaRexComm getComm(ZALNORIA_DEVICE_Types type, DEVICE_INTERFACE_Types connection)
        {
            MilaRexComm device = null;
            // Example: ZALNORIA_DEVICE_PISCES with DEVICE_INTERFACE_USB gives the key
            // "ZALNORIA_DEVICE_PISCESDEVICE_INTERFACE_USB". Every add, lookup and remove in this
            // class builds its key the same way, so a change to this format has to be made
            // everywhere at once.
            string key = type.ToString() + connection.ToString();
            connectionDict.TryGetValue(key, out device);
            return device;
        }

        /// <summary>
        /// Reports whether a connection is registered for this type and interface. No hardware is
        /// contacted; the answer only reflects the registry.
        /// </summary>
        public static bool deviceIsInitialized(ZALNORIA_DEVICE_Types type, DEVICE_INTERFACE_Types connection)
        {
            // A single pause, not a wait loop: if discovery or a disconnect check is still running
            // afterwards, the registry is read anyway, as it stands at that moment.
            if (_inCheckForDisconnect || _indiscoverDevice)
            {
                Common.pause(20);
            }

            MilaRexComm comm = getComm(type, connection);
            if (comm != null)
            {
                // The interface is already part of the key, so an entry found here was stored
                // under the same interface name. Passing UNKNOWN skips the comparison, but UNKNOWN
                // is still part of the key, so only an entry registered under UNKNOWN can be found
                // that way.
                if (comm.getDeviceConnection() == connection || connection == DEVICE_INTERFACE_Types.DEVICE_INTERFACE_UNKNOWN)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Registers a connection without looking for any hardware, so it succeeds whenever the key
        /// is free. Returns false, and changes nothing, when the type and interface are already
        /// registered.
        /// </summary>
        public static bool initializeDevice(ZALNORIA_DEVICE_Types type, DEVICE_INTERFACE_Types connection, DEVICE_PROTOCOL_Types protocol)
        {
            // Same single pause as in deviceIsInitialized; discoverDeviceBT reaches this method
            // while its own BT flag is set, and that flag is not checked here.
            if (_inCheckForDisconnect || _indiscoverDevice)
            {
                Common.pause(20);
            }
            MilaRexComm comm = null;
            connectionDict.TryGetValue(type.ToString() + connection.ToString(), out comm);
            if (comm == null)
            {
                // The first device registered while nothing is current becomes the current device;
                // later registrations leave the current device alone.
                if (ZALNORIA_Device.getDeviceType() == ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE)
                {
                    ZALNORIA_Device.setDeviceType(type, connection, protocol);
                }

                // The connected callback goes out before the MilaRexComm is constructed and added,
                // so at that moment getComm for this type and interface still returns null.
                ZALNORIA_Device.sendCallbackConnected(type);

                comm = new MilaRexComm(type, connection, protocol);
                connectionDict.Add(type.ToString() + connection.ToString(), comm);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Registers a USB device only if usb_LookForDevice finds it with the IDs that getVID and
        /// getPID give for this type and variant. Returns true when the device is found or a
        /// connection is already registered under the key, and false when the search fails.
        /// </summary>
        public static bool initializeDeviceUSB(ZALNORIA_DEVICE_Types type, DEVICE_INTERFACE_Types connection, DEVICE_PROTOCOL_Types protocol, bool isSRED, bool isAlternate)
        {
            MilaRexComm comm = null;
            // The variant flags are not part of the key, so an entry added by any variant of this
            // type blocks all the others.
            connectionDict.TryGetValue(type.ToString() + connection.ToString(), out comm);
            if(comm == null)
            {
                // The connection object is built before the search so that usb_LookForDevice can
                // run on it; when the search fails it is closed and dropped without being
                // registered.
                comm = new MilaRexComm(type, connection, protocol);
                // Example: AUGUSTA with isSRED true and isAlternate false searches for VID 0x0ACD
                // and PID 0x3920; MINISMARTII with isAlternate true searches for VID 0x04DA and
                // PID 0xCE0C.
                if (comm.usb_LookForDevice(getVID(type, protocol, isSRED, isAlternate), getPID(type, protocol, isSRED, isAlternate)))
                {
                    // Registered before setDeviceType and the callback, unlike initializeDevice,
                    // so a getComm lookup for this type and interface already succeeds when the
                    // connected callback is raised.
                    connectionDict.Add(type.ToString() + connection.ToString(), comm);

                    if (ZALNORIA_Device.getDeviceType() == ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE)
                    {
                        ZALNORIA_Device.setDeviceType(type, connection, protocol);
                    }

                    ZALNORIA_Device.sendCallbackConnected(type);

                    // Only types for which listenOnBackground is true (VENDIII and MINISMARTII)
                    // keep their connection open and get deviceConnected; every other type is
                    // closed at once but stays registered, so later lookups still find it.
                    if (listenOnBackground(type) == false)
                    {
                        comm.Close();
                    }
                    else
                    {
                        comm.deviceConnected();
                    }

                    // These flags are assigned after the callback and after deviceConnected, so
                    // anything reading them during those calls sees the values the new MilaRexComm
                    // held before these assignments.
                    comm.isSRED = isSRED;
                    comm.isAlternate = isAlternate;

                    // Runs only for the non-alternate UNIPAYI_V search and only when UNIPAYI_V is
                    // the current device, either because it just became current or because it
                    // already was.
                    if (type == ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAYI_V && ZALNORIA_Device.getDeviceType() == ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAYI_V && isAlternate == false)
                    {
                        byte[] result = null;
                        // The command is sent through ZALNORIA_Device.SharedController, not
                        // through comm, with a null payload; result is filled by reference and may
                        // stay null.
                        ZALNORIA_Device.SharedController.device_sendVivoCommandP2(0x09, 0x01, null, ref result);
                        // The length check keeps the index in range: a reply needs at least six
                        // bytes before result[5] is read. With a six-byte reply whose sixth byte
                        // is 0x31, both flags below are set.
                        if (result != null && result.Length > 5 && result[5] == 0x31)
                        {
                            // isOriginal true makes getPID return 0x3130 for UNIPAYI_V even when
                            // isAlternate is passed, and comm.isAlternate true makes
                            // ZALNORIA_DEVICE_String give this entry its alternate label.
                            isOriginal = true;
                            comm.isAlternate = true;
                        }
                    }

                    return true;
                }
                else
                {
                    // Closes the unregistered connection; setting comm to null only clears the
                    // local variable.
                    comm.Close();
                    comm = null;
                    return false;
                }
            }
            // Reached only when the key was already registered: no search runs and the existing
            // entry is left as it is.
            return true;
        }

        /// <summary>
        /// Closes and unregisters one connection, then sets the current device to NONE with unknown
        /// interface and protocol. Returns false when nothing matches.
        /// </summary>
        public static bool closeDevice(ZALNORIA_DEVICE_Types type, DEVICE_INTERFACE_Types connection)
        {
            MilaRexComm comm = null;
            connectionDict.TryGetValue(type.ToString() + connection.ToString(), out comm);
            if (comm != null)
            {
                // Same match rule as deviceIsInitialized: the stored interface must equal the
                // requested one unless UNKNOWN is passed.
                if (comm.getDeviceConnection() == connection || connection == DEVICE_INTERFACE_Types.DEVICE_INTERFACE_UNKNOWN)
                {
                    comm.Close();
                    connectionDict.Remove(type.ToString() + connection.ToString());
                    // The current device becomes NONE even when other connections remain
                    // registered and even when the closed one was not the current device; no
                    // disconnected callback is raised here.
                    ZALNORIA_Device.setDeviceType(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_UNKNOWN, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN);
                    comm = null;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Serial speed per device type; unlisted types get 115200. Example: KIOSKIII gives 19200,
        /// VENDI, VENDIII, BTMAG and BTPAY give 9600, and L100 and MINISMARTII give 38400.
        /// </summary>
        public static int serialBaudRate(ZALNORIA_DEVICE_Types type)
        {
            switch (type)
            {
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_SPECTRUM_PRO:
                    return 115200;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_PISCES:
                    return 115200;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VENDIII:
                    return 9600;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VENDI:
                    return 9600;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_L100:
                    return 38400;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_KIOSKIII:
                    return 19200;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_BTMAG:
                    return 9600;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_BTPAY:
                    return 9600;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_MINISMARTII:
                    return 38400;
                default:
                    return 115200;
            }
        }

        /// <summary>
        /// Every case, including the default, returns 8, so the result is 8 for any type.
        /// </summary>
        public static int serialBits(ZALNORIA_DEVICE_Types type)
        {
            switch (type)
            {
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_SPECTRUM_PRO:
                    return 8;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_PISCES:
                    return 8;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VENDIII:
                    return 8;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VENDI:
                    return 8;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_L100:
                    return 8;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_KIOSKIII:
                    return 8;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_BTMAG:
                    return 8;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_BTPAY:
                    return 8;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_MINISMARTII:
                    return 8;
                default:
                    return 8;
            }
        }

        /// <summary>
        /// Every case, including the default, returns SerialParity.None.
        /// </summary>
        public static SerialParity serialParity(ZALNORIA_DEVICE_Types type)
        {
            switch (type)
            {
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_SPECTRUM_PRO:
                    return SerialParity.None;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_PISCES:
                    return SerialParity.None;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VENDIII:
                    return SerialParity.None;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VENDI:
                    return SerialParity.None;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_L100:
                    return SerialParity.None;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_KIOSKIII:
                    return SerialParity.None;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_BTMAG:
                    return SerialParity.None;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_BTPAY:
                    return SerialParity.None;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_MINISMARTII:
                    return SerialParity.None;
                default:
                    return SerialParity.None;
            }
        }

        /// <summary>
        /// Every case, including the default, returns SerialStopBitCount.One.
        /// </summary>
        public static SerialStopBitCount serialStopBits(ZALNORIA_DEVICE_Types type)
        {
            switch (type)
            {
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_SPECTRUM_PRO:
                    return SerialStopBitCount.One;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_PISCES:
                    return SerialStopBitCount.One;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VENDIII:
                    return SerialStopBitCount.One;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VENDI:
                    return SerialStopBitCount.One;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_L100:
                    return SerialStopBitCount.One;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_KIOSKIII:
                    return SerialStopBitCount.One;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_BTMAG:
                    return SerialStopBitCount.One;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_BTPAY:
                    return SerialStopBitCount.One;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_MINISMARTII:
                    return SerialStopBitCount.One;
                default:
                    return SerialStopBitCount.One;
            }
        }

        /// <summary>
        /// Reports whether any registered serial connection is on the given COM number and reports
        /// itself in use. An empty registry gives false.
        /// </summary>
        public static bool serialPortInUse(int com)
        {
            bool inUse = false;

            foreach (KeyValuePair<string, MilaRexComm> kvp in connectionDict)
            {
                // getCOM runs only for serial entries; it returns the entry's COM number and
                // updates inUse through the ref argument, and both the number and the flag must
                // match for a true result.
                if(kvp.Value != null && kvp.Value.getDeviceConnection() == DEVICE_INTERFACE_Types.DEVICE_INTERFACE_SERIAL && kvp.Value.getCOM(ref inUse) == com)
                {
                    if(inUse == true)
                    {
                        return true;
                    }
                }
            }
            return false;
            
        }

        /// <summary>
        /// Builds a display label for the registered connection of this type and interface. The
        /// label is chosen from the type and, for several types, from the stored interface,
        /// protocol or the entry's isSRED, isAlternate and isAlternateSRED flags.
        /// </summary>
        public static string ZALNORIA_DEVICE_String(ZALNORIA_DEVICE_Types type, DEVICE_INTERFACE_Types connection)
        {
            MilaRexComm comm = getComm(type, connection);
            if (comm == null)
            {
                // Returned whenever no connection is registered for the pair, before the type is
                // looked at.
                return "Device No Connected";
            }

            switch (type)
            {
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE:
                    {
                        return "No Device";
                    }
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAY:
                    {
                        if (comm.getDeviceConnection() == DEVICE_INTERFACE_Types.DEVICE_INTERFACE_AUDIO_JACK)
                        {
                            return "UniPay (Audio)";
                        }
                        else
                        {
                            return "UniPay (USB)";
                        }
                    }
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAYIII:
                    {
                        if (comm.getDeviceConnection() == DEVICE_INTERFACE_Types.DEVICE_INTERFACE_AUDIO_JACK)
                        {
                            return "UniPayIII (Audio)";
                        }
                        else if (comm.getDeviceConnection() == DEVICE_INTERFACE_Types.DEVICE_INTERFACE_BLE)
                        {
                            return "UniPayIII (BLE)";
                        }
                        else
                        {
                            return "UniPay III (USB)";
                        }
                    }
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VP4880:
                    {
                        return "VP4880 (USB)";
                    }
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_PISCES:
                    {
                        if (comm.getDeviceConnection() == DEVICE_INTERFACE_Types.DEVICE_INTERFACE_SERIAL)
                        {
                            return "Pisces (COM)";
                        }
                        else
                        {
                            return "Pisces (USB)";
                        }
                    }
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAYI_V:
                    {
                        if (comm.getDeviceConnection() == DEVICE_INTERFACE_Types.DEVICE_INTERFACE_AUDIO_JACK)
                        {
                            return "UniPay 1.5 (Audio)";
                        }
                        else if (comm.isAlternate)
                        {
                            return "UniPay 1.5 TTK (USB)";
                        }
                        else
                        {
                            return "UniPay 1.5 (USB)";
                        }
                    }
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIMAG:
                    {
                        return "UniMag (Audio)";
                    }
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_SPECTRUM_PRO:
                    {
                        if (comm.getDeviceConnection() == DEVICE_INTERFACE_Types.DEVICE_INTERFACE_SERIAL)
                        {
                            return "Spectrum Pro (COM)";
                        }
                        else
                        {
                            return "Spectrum Pro (USB)";
                        }
                    }
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_MINISMARTII:
                    {
                        if (comm.getDeviceConnection() == DEVICE_INTERFACE_Types.DEVICE_INTERFACE_SERIAL)
                        {
                            return "MiniSmart II (COM)";
                        }
                        else
                        {
                            return "MiniSmart II (USB)";
                        }
                    }
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_AUGUSTA:
                    {
                        // AUGUSTA entries are labelled as keyboard or HID by their stored
                        // protocol, not by type; AUGUSTA_KB has no case in this switch and ends
                        // with the empty string. isSRED is tested before isAlternateSRED, so an
                        // entry with both flags gets the SRED label.
                        if (comm.getDeviceProtocol() == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_KB)
                        {
                            if (comm.isSRED)
                            {
                                return "Augusta SRED (USB KB)";
                            }
                            else if (comm.isAlternateSRED)
                            {
                                return "Airline SRED (USB KB)";
                            }
                            else
                            {
                                return "Augusta (USB KB)";
                            }
                        }
                        else
                        {
                            if (comm.isSRED)
                            {
                                return "Augusta SRED (USB HID)";
                            }
                            else
                            {
                                return "Augusta (USB HID)";
                            }
                        }
                    }
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_KIOSKIII:
                    {
                        if (comm.getDeviceConnection() == DEVICE_INTERFACE_Types.DEVICE_INTERFACE_SERIAL)
                        {
                            if (comm.isSRED)
                            {
                                return "Kiosk III SRED (COM)";
                            }
                            else
                            {
                                return "Kiosk III (COM)";
                            }
                        }
                        else
                        {
                            if (comm.isSRED)
                            {
                                return "Kiosk III SRED (USB)";
                            }
                            else
                            {
                                return "Kiosk III (USB)";
                            }
                        }
                    }
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_CM100:
                    {
                        return "CM100 (USB)";
                    }
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_BTMAG:
                    {
                        if (comm.getDeviceConnection() == DEVICE_INTERFACE_Types.DEVICE_INTERFACE_SERIAL)
                        {
                            return "BTMag (BT SPP)";
                        }
                        // A BTMAG entry on any interface other than serial leaves the switch and
                        // gets the empty string; BTPAY below works the same way.
                        break;
                    }
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_BTPAY:
                    {
                        if (comm.getDeviceConnection() == DEVICE_INTERFACE_Types.DEVICE_INTERFACE_SERIAL)
                        {
                            return "BTPay (BT SPP)";
                        }
                        break;
                    }
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VENDI:
                    {
                        if (comm.getDeviceConnection() == DEVICE_INTERFACE_Types.DEVICE_INTERFACE_SERIAL)
                        {
                            return "VENDI (COM)";
                        }
                        else
                        {
                            return "VENDI (USB)";
                        }
                    }
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_L100:
                    {
                        if (comm.getDeviceConnection() == DEVICE_INTERFACE_Types.DEVICE_INTERFACE_SERIAL)
                        {
                            return "L100 (COM)";
                        }
                        else
                        {
                            return "L100 (USB)";
                        }
                    }
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VENDIII:
                    {
                        if (comm.getDeviceConnection() == DEVICE_INTERFACE_Types.DEVICE_INTERFACE_SERIAL)
                        {
                            return "VENDIII (COM)";
                        }
                        else
                        {
                            return "VENDIII (USB)";
                        }
                    }
            }
            // Returned for types without a case here, such as AUGUSTA_KB and NONE, and for BTMAG
            // or BTPAY entries that are not serial.
            return "";
        }

        /// <summary>
        /// Closes and unregisters the entry with this exact key. Unlike closeDevice it raises no
        /// callback and leaves the current device unchanged; its callers in the disconnect checks
        /// do both themselves.
        /// </summary>
        private static void removeDevice(string entry)
        {
            MilaRexComm comm = null;
            connectionDict.TryGetValue(entry, out comm);
            if (comm != null)
            {
                comm.Close();
                connectionDict.Remove(entry);
                comm = null;
            }
        }

        /// <summary>
        /// Set while discoverDevice runs. deviceIsInitialized, initializeDevice,
        /// checkForDisconnect, pauseListen and resumeListen all read it.
        /// </summary>
        public static bool _indiscoverDevice = false;
        /// <summary>
        /// Runs a full USB discovery pass: every listed type and variant combination goes through
        /// initializeDeviceUSB, which registers each one found.
        /// </summary>
        public static void discoverDevice()
        {
            // A second call made while a pass is running returns at once instead of waiting for
            // that pass to finish.
            if (_indiscoverDevice)
            {
                return;
            }

            // Waits, in Common.pause(20) steps, until a running disconnect check has finished, so
            // the two never change the registry at the same time.
            while (_inCheckForDisconnect)
            {
                Common.pause(20);
            }

            // pauseListen must come before the flag is raised, because pauseListen returns without
            // pausing anything while _indiscoverDevice is set.
            pauseListen();
            _indiscoverDevice = true;

            // Order decides two things. When nothing is current, the first device found becomes
            // current. For a type with several variants, the first variant found takes the shared
            // key and later variants return true without searching; here UNIPAY searches for PID
            // 0x3110 first and only tries 0x3610 when 0x3110 is absent.
            initializeDeviceUSB(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAY, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA, false, false);
            initializeDeviceUSB(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAY, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA, false, true);

            initializeDeviceUSB(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_MINISMARTII, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA, false, false);
            // getVID and getPID do not read isSred for MINISMARTII, so this searches for the same
            // VID 0x0ACD and PID 0x3410 as the call before; it differs only in the isSRED value
            // stored on the connection when found.
            initializeDeviceUSB(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_MINISMARTII, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA, true, false);
            initializeDeviceUSB(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_MINISMARTII, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA, false, true);

            initializeDeviceUSB(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAYIII, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, false, false);
            initializeDeviceUSB(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VP4880, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, false, false);

            initializeDeviceUSB(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_PISCES, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, false, false);
            // The non-alternate UNIPAYI_V search (PID 0x3130) is the one that may run the reply
            // check in initializeDeviceUSB and set isOriginal.
            initializeDeviceUSB(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAYI_V, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, false, false);
            // Searches for PID 0x3140 while isOriginal is false; once isOriginal is true getPID
            // gives 0x3130 here as well.
            initializeDeviceUSB(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAYI_V, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, false, true);
            initializeDeviceUSB(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_SPECTRUM_PRO, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA, false, false);

            // The four AUGUSTA variants search for PIDs 0x3820, 0x3920, 0x3830 and 0x4410 in that
            // order, all with VID 0x0ACD, and share one registry key.
            initializeDeviceUSB(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_AUGUSTA, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA, false, false);
            initializeDeviceUSB(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_AUGUSTA, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA, true, false);
            initializeDeviceUSB(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_AUGUSTA, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA, false, true);
            initializeDeviceUSB(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_AUGUSTA, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA, true, true);
            // AUGUSTA_KB is a separate type, so it has its own key next to AUGUSTA. getPID reads
            // only isSred for it, so the three calls search for 0x3810, 0x3910 and 0x3910 again.
            initializeDeviceUSB(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_AUGUSTA_KB, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_KB, false, false);
            initializeDeviceUSB(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_AUGUSTA_KB, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_KB, true, false);
            initializeDeviceUSB(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_AUGUSTA_KB, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_KB, true, true);

            // KIOSKIII searches for PID 0x3710 first and, if that fails, 0x2830 with the SRED
            // flag.
            initializeDeviceUSB(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_KIOSKIII, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, false, false);
            initializeDeviceUSB(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_KIOSKIII, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, true, false);

            initializeDeviceUSB(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_CM100, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA, false, false);

            initializeDeviceUSB(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VENDI, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, false, false);

            // L100 searches for PID 0x1050 first and then the alternate 0x850.
            initializeDeviceUSB(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_L100, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA, false, false);
            initializeDeviceUSB(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_L100, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA, false, true);
            // VENDIII uses VID 0x1D5F, one of the two VIDs in getVID that differ from 0x0ACD, with
            // PID 0x1004.
            initializeDeviceUSB(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VENDIII, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, false, false);

            // The flag is cleared before resumeListen for the same reason it was raised after
            // pauseListen: resumeListen does nothing while the flag is set.
            _indiscoverDevice = false;
            resumeListen();
        }

        /// <summary>
        /// Set while discoverDeviceBT runs; only checkForDisconnectBT waits on it.
        /// </summary>
        public static bool _indiscoverDeviceBT = false;
        /// <summary>
        /// Registers the UniPayIII BLE connection through initializeDevice, which does not look for
        /// hardware, so the entry is added, and its connected callback raised, on every call that
        /// finds the key free.
        /// </summary>
        public static void discoverDeviceBT()
        {
            if (_indiscoverDeviceBT)
            {
                return;
            }

            // Waits in Common.pause(20) steps until a running BT disconnect check has finished.
            while (_inCheckForDisconnectBT)
            {
                Common.pause(20);
            }

            // pauseListen checks only the USB flags, so it does pause here unless a USB discovery
            // or USB disconnect check is running.
            pauseListen();
            _indiscoverDeviceBT = true;

            initializeDevice(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAYIII, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_BLE, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG);   //only this device works in BLE

            _indiscoverDeviceBT = false;
            resumeListen();
        }

        /// <summary>
        /// Returns whichever connection the registry enumerates first, or null when the registry is
        /// empty. The disconnect check calls it after a removal to pick a replacement current
        /// device.
        /// </summary>
        private static MilaRexComm nextDevice()
        {
            if(connectionDict.Count > 0)
            {
                return connectionDict.ElementAt(0).Value;
            }
            return null;
        }

        /// <summary>
        /// Set while checkForDisconnectBT runs; discoverDeviceBT waits on it.
        /// </summary>
        private static bool _inCheckForDisconnectBT = false;
        /// <summary>
        /// Drops the UniPayIII BLE connection whenever it is registered. No hardware is checked, so
        /// every call with that entry present disconnects it.
        /// </summary>
        public static void checkForDisconnectBT()
        {
            if (_inCheckForDisconnectBT)
            {
                return;
            }

            // Waits in Common.pause(20) steps until a running BT discovery has finished.
            while (_indiscoverDeviceBT)
            {
                Common.pause(20);
            }

            pauseListen();
            _inCheckForDisconnectBT = true;

            ZALNORIA_DEVICE_Types deviceType = ZALNORIA_Device.getDeviceType();
            DEVICE_INTERFACE_Types connectionType = ZALNORIA_Device.getConnectionType();

            // Only the BLE key is looked at; a UniPayIII registered over USB is left to
            // checkForDisconnect.
            MilaRexComm uniPayIII_Check = getComm(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAYIII, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_BLE);
            if (uniPayIII_Check != null)
            {
                removeDevice(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAYIII.ToString() + DEVICE_INTERFACE_Types.DEVICE_INTERFACE_BLE.ToString());
                ZALNORIA_Device.sendCallbackDisconnected(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAYIII);
                // The current device becomes NONE here even when it was some other registered
                // connection.
                ZALNORIA_Device.setDeviceType(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_UNKNOWN, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN);
            }

            _inCheckForDisconnectBT = false;
            resumeListen();
        }

        /// <summary>
        /// Set while checkForDisconnect runs. discoverDevice waits on it, and deviceIsInitialized
        /// and initializeDevice pause once while it is set.
        /// </summary>
        private static bool _inCheckForDisconnect = false;
        /// <summary>
        /// For each USB type in a fixed order, searches again for a registered connection with all
        /// of that type's variant IDs. When none answers, the entry is closed and removed, its
        /// disconnected callback raised, and the current device moved to another entry or to NONE.
        /// </summary>
        public static void checkForDisconnect()
        {
            if (_inCheckForDisconnect)
            {
                return;
            }

            // Waits in Common.pause(20) steps for a running discovery, so no entry is removed
            // while discovery is adding entries.
            while (_indiscoverDevice)
            {
                Common.pause(20);
            }

            // As in discoverDevice, pauseListen comes before raising the flag because it does
            // nothing while the flag is set.
            pauseListen();
            _inCheckForDisconnect = true;

            // Snapshot of the current device taken once. Each later block compares against this
            // snapshot, which changes only when the removed entry was the current device.
            ZALNORIA_DEVICE_Types deviceType = ZALNORIA_Device.getDeviceType();
            DEVICE_INTERFACE_Types connectionType = ZALNORIA_Device.getConnectionType();

            // Every block below follows this pattern: do nothing unless an entry exists and none
            // of the listed ID pairs is found.
            MilaRexComm uniPayCheck = getComm(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAY, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB);
            if (uniPayCheck != null)
            {
                // Both UNIPAY IDs use VID 0x0ACD: PID 0x3610 for the alternate and 0x3110
                // otherwise. The && chain removes the entry only when neither answers.
                if (uniPayCheck.usb_LookForDevice(getVID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAY, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA, false, true), getPID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAY, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA, false, true)) == false && uniPayCheck.usb_LookForDevice(getVID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAY, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA, false, false), getPID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAY, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA, false, false)) == false)
                {
                    removeDevice(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAY.ToString() + DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB.ToString());
                    ZALNORIA_Device.sendCallbackDisconnected(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAY);

                    // Only when the removed connection was the current device does the snapshot
                    // move to another entry.
                    if (deviceType == ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAY)
                    {
                        // nextDevice runs after the removal, so the connection just removed cannot
                        // be picked.
                        if (nextDevice() == null)
                        {
                            ZALNORIA_Device.setDeviceType(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_UNKNOWN, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN);

                            // Early exit when no connection is left: the flag is cleared and
                            // listening resumed as on the normal exit, and the types after this
                            // one are not checked until the next call.
                            _inCheckForDisconnect = false;
                            resumeListen();
                            uniPayCheck = null;
                            return;
                        }
                        else
                        {
                            // Both nextDevice calls return the same entry because nothing changes
                            // the registry between them.
                            deviceType = nextDevice().getDeviceType();
                            connectionType = nextDevice().getDeviceConnection();
                        }
                    }
                    // When the removed connection was not current, this applies the current type
                    // again with the interface and protocol stored in its own entry. Example:
                    // PISCES over USB is current and UNIPAY is removed; the snapshot stays PISCES
                    // and setDeviceType receives the PISCES entry's interface and protocol.
                    if (deviceType != ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE)
                    {
                        ZALNORIA_Device.setDeviceType(deviceType, getComm(deviceType, connectionType).getDeviceConnection(), getComm(deviceType, connectionType).getDeviceProtocol());
                    }
                    else
                    {
                        // Reached when the snapshot was NONE when the check started.
                        ZALNORIA_Device.setDeviceType(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_UNKNOWN, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN);
                    }
                }
            }

            // UNIPAYIII over USB is checked with PID 0x3520 only; its BLE entry has a different
            // key and is not touched.
            MilaRexComm uniPayIII_Check = getComm(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAYIII, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB);
            if (uniPayIII_Check != null)
            {
                if (uniPayIII_Check.usb_LookForDevice(getVID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAYIII, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, false, false), getPID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAYIII, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, false, false)) == false)
                {
                    removeDevice(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAYIII.ToString() + DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB.ToString());
                    ZALNORIA_Device.sendCallbackDisconnected(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAYIII);

                    if (deviceType == ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAYIII)
                    {
                        if (nextDevice() == null)
                        {
                            ZALNORIA_Device.setDeviceType(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_UNKNOWN, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN);

                            _inCheckForDisconnect = false;
                            resumeListen();
                            uniPayIII_Check = null;
                            return;
                        }
                        else
                        {
                            deviceType = nextDevice().getDeviceType();
                            connectionType = nextDevice().getDeviceConnection();
                        }
                    }
                    if (deviceType != ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE)
                    {
                        ZALNORIA_Device.setDeviceType(deviceType, getComm(deviceType, connectionType).getDeviceConnection(), getComm(deviceType, connectionType).getDeviceProtocol());
                    }
                    else
                    {
                        ZALNORIA_Device.setDeviceType(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_UNKNOWN, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN);
                    }
                }
            }

            // VP4880 is checked with PID 0x3530 only.
            MilaRexComm vp4880_Check = getComm(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VP4880, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB);
            if (vp4880_Check != null)
            {
                if (vp4880_Check.usb_LookForDevice(getVID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VP4880, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, false, false), getPID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VP4880, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, false, false)) == false)
                {
                    removeDevice(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VP4880.ToString() + DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB.ToString());
                    ZALNORIA_Device.sendCallbackDisconnected(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VP4880);

                    if (deviceType == ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VP4880)
                    {
                        if (nextDevice() == null)
                        {
                            ZALNORIA_Device.setDeviceType(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_UNKNOWN, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN);

                            _inCheckForDisconnect = false;
                            resumeListen();
                            vp4880_Check = null;
                            return;
                        }
                        else
                        {
                            deviceType = nextDevice().getDeviceType();
                            connectionType = nextDevice().getDeviceConnection();
                        }
                    }
                    if (deviceType != ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE)
                    {
                        ZALNORIA_Device.setDeviceType(deviceType, getComm(deviceType, connectionType).getDeviceConnection(), getComm(deviceType, connectionType).getDeviceProtocol());
                    }
                    else
                    {
                        ZALNORIA_Device.setDeviceType(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_UNKNOWN, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN);
                    }
                }
            }

            // PISCES is checked with PID 0x4210 only, and only its USB key is looked at.
            MilaRexComm pisces_Check = getComm(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_PISCES, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB);
            if (pisces_Check != null)
            {
                if (pisces_Check.usb_LookForDevice(getVID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_PISCES, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, false, false), getPID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_PISCES, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, false, false)) == false)
                {
                    removeDevice(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_PISCES.ToString() + DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB.ToString());
                    ZALNORIA_Device.sendCallbackDisconnected(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_PISCES);

                    if (deviceType == ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_PISCES)
                    {
                        if (nextDevice() == null)
                        {
                            ZALNORIA_Device.setDeviceType(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_UNKNOWN, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN);

                            _inCheckForDisconnect = false;
                            resumeListen();
                            pisces_Check = null;
                            return;
                        }
                        else
                        {
                            deviceType = nextDevice().getDeviceType();
                            connectionType = nextDevice().getDeviceConnection();
                        }
                    }
                    if (deviceType != ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE)
                    {
                        ZALNORIA_Device.setDeviceType(deviceType, getComm(deviceType, connectionType).getDeviceConnection(), getComm(deviceType, connectionType).getDeviceProtocol());
                    }
                    else
                    {
                        ZALNORIA_Device.setDeviceType(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_UNKNOWN, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN);
                    }
                }
            }

            MilaRexComm uniPayI_V_Check = getComm(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAYI_V, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB);
            if (uniPayI_V_Check != null)
            {
                // The first search uses getPID with isAlternate false, which is 0x3130 whatever
                // isOriginal holds; the second uses 0x3140 directly, so both IDs are checked
                // regardless of isOriginal.
                if (uniPayI_V_Check.usb_LookForDevice(getVID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAYI_V, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, false, false), getPID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAYI_V, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, false, false)) == false && uniPayI_V_Check.usb_LookForDevice(getVID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAYI_V, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, false, true), 0x3140) == false)
                {
                    // Cleared so that the next alternate UNIPAYI_V search in discovery uses PID
                    // 0x3140 again.
                    isOriginal = false;
                    removeDevice(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAYI_V.ToString() + DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB.ToString());
                    ZALNORIA_Device.sendCallbackDisconnected(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAYI_V);

                    if (deviceType == ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAYI_V)
                    {
                        if (nextDevice() == null)
                        {
                            ZALNORIA_Device.setDeviceType(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_UNKNOWN, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN);

                            _inCheckForDisconnect = false;
                            resumeListen();
                            uniPayI_V_Check = null;
                            return;
                        }
                        else
                        {
                            deviceType = nextDevice().getDeviceType();
                            connectionType = nextDevice().getDeviceConnection();
                        }
                    }
                    if (deviceType != ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE)
                    {
                        ZALNORIA_Device.setDeviceType(deviceType, getComm(deviceType, connectionType).getDeviceConnection(), getComm(deviceType, connectionType).getDeviceProtocol());
                    }
                    else
                    {
                        ZALNORIA_Device.setDeviceType(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_UNKNOWN, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN);
                    }
                }

            }

            // SPECTRUM_PRO is checked with PID 0x4010 only.
            MilaRexComm spectrum_Check = getComm(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_SPECTRUM_PRO, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB);
            if (spectrum_Check != null)
            {
                if (spectrum_Check.usb_LookForDevice(getVID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_SPECTRUM_PRO, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, false, false), getPID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_SPECTRUM_PRO, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, false, false)) == false)
                {
                    removeDevice(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_SPECTRUM_PRO.ToString() + DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB.ToString());
                    ZALNORIA_Device.sendCallbackDisconnected(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_SPECTRUM_PRO);

                    if (deviceType == ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_SPECTRUM_PRO)
                    {
                        if (nextDevice() == null)
                        {
                            ZALNORIA_Device.setDeviceType(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_UNKNOWN, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN);

                            _inCheckForDisconnect = false;
                            resumeListen();
                            spectrum_Check = null;
                            return;
                        }
                        else
                        {
                            deviceType = nextDevice().getDeviceType();
                            connectionType = nextDevice().getDeviceConnection();
                        }
                    }
                    if (deviceType != ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE)
                    {
                        ZALNORIA_Device.setDeviceType(deviceType, getComm(deviceType, connectionType).getDeviceConnection(), getComm(deviceType, connectionType).getDeviceProtocol());
                    }
                    else
                    {
                        ZALNORIA_Device.setDeviceType(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_UNKNOWN, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN);
                    }
                }
            }

            MilaRexComm mini_Check = getComm(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_MINISMARTII, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB);
            if (mini_Check != null)
            {
                // getVID and getPID do not read the protocol argument, so mixing IDG and NGA here
                // has no effect. The two pairs checked are VID 0x0ACD with PID 0x3410 and VID
                // 0x04DA with PID 0xCE0C.
                if (mini_Check.usb_LookForDevice(getVID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_MINISMARTII, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, false, false), getPID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_MINISMARTII, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA, false, false)) == false && mini_Check.usb_LookForDevice(getVID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_MINISMARTII, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, false, true), getPID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_MINISMARTII, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA, false, true)) == false)
                {
                    removeDevice(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_MINISMARTII.ToString() + DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB.ToString());
                    ZALNORIA_Device.sendCallbackDisconnected(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_MINISMARTII);

                    if (deviceType == ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_MINISMARTII)
                    {
                        if (nextDevice() == null)
                        {
                            ZALNORIA_Device.setDeviceType(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_UNKNOWN, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN);

                            _inCheckForDisconnect = false;
                            resumeListen();
                            mini_Check = null;
                            return;
                        }
                        else
                        {
                            deviceType = nextDevice().getDeviceType();
                            connectionType = nextDevice().getDeviceConnection();
                        }
                    }
                    if (deviceType != ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE)
                    {
                        ZALNORIA_Device.setDeviceType(deviceType, getComm(deviceType, connectionType).getDeviceConnection(), getComm(deviceType, connectionType).getDeviceProtocol());
                    }
                    else
                    {
                        ZALNORIA_Device.setDeviceType(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_UNKNOWN, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN);
                    }
                }
            }

            MilaRexComm augusta_Check = getComm(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_AUGUSTA, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB);
            if (augusta_Check != null)
            {
                // All four AUGUSTA variants must be missing: PIDs 0x3820, 0x3920, 0x3830 and
                // 0x4410, each with VID 0x0ACD.
                if (augusta_Check.usb_LookForDevice(getVID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_AUGUSTA, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, false, false), getPID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_AUGUSTA, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA, false, false)) == false && augusta_Check.usb_LookForDevice(getVID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_AUGUSTA, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, true, false), getPID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_AUGUSTA, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA, true, false)) == false && augusta_Check.usb_LookForDevice(getVID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_AUGUSTA, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, false, true), getPID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_AUGUSTA, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA, false, true)) == false && augusta_Check.usb_LookForDevice(getVID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_AUGUSTA, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, true, true), getPID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_AUGUSTA, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA, true, true)) == false)
                {
                    removeDevice(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_AUGUSTA.ToString() + DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB.ToString());
                    ZALNORIA_Device.sendCallbackDisconnected(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_AUGUSTA);

                    if (deviceType == ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_AUGUSTA)
                    {
                        if (nextDevice() == null)
                        {
                            ZALNORIA_Device.setDeviceType(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_UNKNOWN, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN);

                            _inCheckForDisconnect = false;
                            resumeListen();
                            augusta_Check = null;
                            return;
                        }
                        else
                        {
                            deviceType = nextDevice().getDeviceType();
                            connectionType = nextDevice().getDeviceConnection();
                        }
                    }
                    if (deviceType != ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE)
                    {
                        ZALNORIA_Device.setDeviceType(deviceType, getComm(deviceType, connectionType).getDeviceConnection(), getComm(deviceType, connectionType).getDeviceProtocol());
                    }
                    else
                    {
                        ZALNORIA_Device.setDeviceType(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_UNKNOWN, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN);
                    }
                }
            }

            MilaRexComm augustakb_Check = getComm(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_AUGUSTA_KB, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB);
            if (augustakb_Check != null)
            {
                // AUGUSTA_KB is removed only when both 0x3910 and 0x3810 are missing.
                if (augustakb_Check.usb_LookForDevice(getVID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_AUGUSTA_KB, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_KB, true, false), getPID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_AUGUSTA_KB, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_KB, true, false)) == false && augustakb_Check.usb_LookForDevice(getVID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_AUGUSTA_KB, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_KB, false, false), getPID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_AUGUSTA_KB, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_KB, false, false)) == false)
                {
                    removeDevice(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_AUGUSTA_KB.ToString() + DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB.ToString());
                    ZALNORIA_Device.sendCallbackDisconnected(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_AUGUSTA_KB);

                    if (deviceType == ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_AUGUSTA_KB)
                    {
                        if (nextDevice() == null)
                        {
                            ZALNORIA_Device.setDeviceType(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_UNKNOWN, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN);

                            _inCheckForDisconnect = false;
                            resumeListen();
                            augustakb_Check = null;
                            return;
                        }
                        else
                        {
                            deviceType = nextDevice().getDeviceType();
                            connectionType = nextDevice().getDeviceConnection();
                        }
                    }
                    if (deviceType != ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE)
                    {
                        ZALNORIA_Device.setDeviceType(deviceType, getComm(deviceType, connectionType).getDeviceConnection(), getComm(deviceType, connectionType).getDeviceProtocol());
                    }
                    else
                    {
                        ZALNORIA_Device.setDeviceType(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_UNKNOWN, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN);
                    }
                }
            }

            MilaRexComm kiosk_Check = getComm(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_KIOSKIII, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB);
            if (kiosk_Check != null)
            {
                // getVID gives 0x0ACD for KIOSKIII whatever isSred is, so the two searches differ
                // only in PID: 0x3710 and 0x2830.
                if (kiosk_Check.usb_LookForDevice(getVID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_KIOSKIII, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, false, false), getPID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_KIOSKIII, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, false, false)) == false && kiosk_Check.usb_LookForDevice(getVID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_KIOSKIII, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, false, false), getPID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_KIOSKIII, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, true, false)) == false)
                {
                    removeDevice(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_KIOSKIII.ToString() + DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB.ToString());
                    ZALNORIA_Device.sendCallbackDisconnected(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_KIOSKIII);

                    if (deviceType == ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_KIOSKIII)
                    {
                        if (nextDevice() == null)
                        {
                            ZALNORIA_Device.setDeviceType(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_UNKNOWN, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN);

                            _inCheckForDisconnect = false;
                            resumeListen();
                            kiosk_Check = null;
                            return;
                        }
                        else
                        {
                            deviceType = nextDevice().getDeviceType();
                            connectionType = nextDevice().getDeviceConnection();
                        }
                    }
                    if (deviceType != ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE)
                    {
                        ZALNORIA_Device.setDeviceType(deviceType, getComm(deviceType, connectionType).getDeviceConnection(), getComm(deviceType, connectionType).getDeviceProtocol());
                    }
                    else
                    {
                        ZALNORIA_Device.setDeviceType(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_UNKNOWN, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN);
                    }
                }
            }

            MilaRexComm cm100_Check = getComm(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_CM100, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB);
            if (cm100_Check != null)
            {
                // CM100 is checked with PID 0x1550 only.
                if (cm100_Check.usb_LookForDevice(getVID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_CM100, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, false, false), getPID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_CM100, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA, false, false)) == false)
                {
                    removeDevice(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_CM100.ToString() + DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB.ToString());
                    ZALNORIA_Device.sendCallbackDisconnected(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_CM100);

                    if (deviceType == ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_CM100)
                    {
                        if (nextDevice() == null)
                        {
                            ZALNORIA_Device.setDeviceType(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_UNKNOWN, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN);

                            _inCheckForDisconnect = false;
                            resumeListen();
                            cm100_Check = null;
                            return;
                        }
                        else
                        {
                            deviceType = nextDevice().getDeviceType();
                            connectionType = nextDevice().getDeviceConnection();
                        }
                    }
                    if (deviceType != ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE)
                    {
                        ZALNORIA_Device.setDeviceType(deviceType, getComm(deviceType, connectionType).getDeviceConnection(), getComm(deviceType, connectionType).getDeviceProtocol());
                    }
                    else
                    {
                        ZALNORIA_Device.setDeviceType(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_UNKNOWN, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN);
                    }
                }
            }

            MilaRexComm vendi_Check = getComm(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VENDI, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB);
            if (vendi_Check != null)
            {
                // VENDI is checked with PID 0x3510 only.
                if (vendi_Check.usb_LookForDevice(getVID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VENDI, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, false, false), getPID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VENDI, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA, false, false)) == false)
                {
                    removeDevice(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VENDI.ToString() + DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB.ToString());
                    ZALNORIA_Device.sendCallbackDisconnected(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VENDI);

                    if (deviceType == ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VENDI)
                    {
                        if (nextDevice() == null)
                        {
                            ZALNORIA_Device.setDeviceType(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_UNKNOWN, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN);

                            _inCheckForDisconnect = false;
                            resumeListen();
                            vendi_Check = null;
                            return;
                        }
                        else
                        {
                            deviceType = nextDevice().getDeviceType();
                            connectionType = nextDevice().getDeviceConnection();
                        }
                    }
                    if (deviceType != ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE)
                    {
                        ZALNORIA_Device.setDeviceType(deviceType, getComm(deviceType, connectionType).getDeviceConnection(), getComm(deviceType, connectionType).getDeviceProtocol());
                    }
                    else
                    {
                        ZALNORIA_Device.setDeviceType(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_UNKNOWN, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN);
                    }
                }
            }

            MilaRexComm l100_Check = getComm(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_L100, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB);
            if (l100_Check != null)
            {
                // L100 is removed only when both 0x1050 and the alternate 0x850 are missing.
                if (l100_Check.usb_LookForDevice(getVID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_L100, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, false, false), getPID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_L100, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA, false, false)) == false && l100_Check.usb_LookForDevice(getVID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_L100, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, false, true), getPID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_L100, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA, false, true)) == false)
                {
                    removeDevice(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_L100.ToString() + DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB.ToString());
                    ZALNORIA_Device.sendCallbackDisconnected(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_L100);

                    if (deviceType == ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_L100)
                    {
                        if (nextDevice() == null)
                        {
                            ZALNORIA_Device.setDeviceType(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_UNKNOWN, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN);

                            _inCheckForDisconnect = false;
                            resumeListen();
                            l100_Check = null;
                            return;
                        }
                        else
                        {
                            deviceType = nextDevice().getDeviceType();
                            connectionType = nextDevice().getDeviceConnection();
                        }
                    }
                    if (deviceType != ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE)
                    {
                        ZALNORIA_Device.setDeviceType(deviceType, getComm(deviceType, connectionType).getDeviceConnection(), getComm(deviceType, connectionType).getDeviceProtocol());
                    }
                    else
                    {
                        ZALNORIA_Device.setDeviceType(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_UNKNOWN, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN);
                    }
                }
            }

            MilaRexComm vendIII_Check = getComm(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VENDIII, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB);
            if (vendIII_Check != null)
            {
                // VENDIII is checked with VID 0x1D5F and PID 0x1004.
                if (vendIII_Check.usb_LookForDevice(getVID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VENDIII, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, false, false), getPID(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VENDIII, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, false, false)) == false)
                {
                    removeDevice(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VENDIII.ToString() + DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB.ToString());
                    ZALNORIA_Device.sendCallbackDisconnected(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VENDIII);

                    if (deviceType == ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VENDIII)
                    {
                        if (nextDevice() == null)
                        {
                            ZALNORIA_Device.setDeviceType(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_UNKNOWN, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN);

                            _inCheckForDisconnect = false;
                            resumeListen();
                            vendIII_Check = null;
                            return;
                        }
                        else
                        {
                            deviceType = nextDevice().getDeviceType();
                            connectionType = nextDevice().getDeviceConnection();
                        }
                    }
                    if (deviceType != ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE)
                    {
                        ZALNORIA_Device.setDeviceType(deviceType, getComm(deviceType, connectionType).getDeviceConnection(), getComm(deviceType, connectionType).getDeviceProtocol());
                    }
                    else
                    {
                        ZALNORIA_Device.setDeviceType(ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_NONE, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_UNKNOWN, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN);
                    }
                }
            }

            // Normal exit after every type has been checked; clearing the flag first lets
            // resumeListen act.
            _inCheckForDisconnect = false;
            resumeListen();
            uniPayCheck = null;
        }

        //VID 2765
        public static uint getPID(ZALNORIA_DEVICE_Types type, DEVICE_PROTOCOL_Types prot, bool isSred, bool isAlternate)
        {
            // The protocol argument is never read. isSred matters only for AUGUSTA, AUGUSTA_KB and
            // KIOSKIII, and isAlternate only for UNIPAY, UNIPAYI_V, MINISMARTII, AUGUSTA and L100.
            switch (type)
            {
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_BTPAY:
                    return 0x2910;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAY:
                    if (isAlternate)
                    {
                        return 0x3610;
                    }
                    else
                    {
                        return 0x3110;
                    }

                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAYIII:
                    return 0x3520;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VP4880:
                    return 0x3530;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_PISCES:
                    return 0x4210;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAYI_V:
                    // Example: once the UNIPAYI_V reply check has set isOriginal, an alternate
                    // request gives 0x3130, the same as the non-alternate one, until
                    // checkForDisconnect clears isOriginal.
                    if (isAlternate && isOriginal == false)
                    {
                        return 0x3140;
                    }
                    else
                    {
                        return 0x3130;
                    }
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_SPECTRUM_PRO:
                    return 0x4010;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_MINISMARTII:
                    if (isAlternate)
                    {
                        return 0xCE0C;
                    }
                    else
                    {
                        return 0x3410;
                    }
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_AUGUSTA:
                    {
                        // Variant table: neither flag 0x3820, SRED only 0x3920, alternate only
                        // 0x3830, both 0x4410.
                        if (isSred && !isAlternate)
                        {
                            return 0x3920;
                        }
                        else if (isAlternate && !isSred)
                        {
                            return 0x3830;
                        }
                        else if (isAlternate & isSred)
                        {
                            return 0x4410;
                        }
                        else
                        {
                            return 0x3820;
                        }
                    }
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_AUGUSTA_KB:
                    {
                        if (isSred)
                        {
                            return 0x3910;
                        }
                        else
                        {
                            return 0x3810;
                        }
                    }
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_KIOSKIII:
                    {
                        if (isSred)
                        {
                            return 0x2830;
                        }
                        else
                        {
                            return 0x3710;
                        }
                    }
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_CM100:
                    return 0x1550;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VENDI:
                    return 0x3510;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_L100:
                    if (isAlternate)
                    {
                        return 0x850;
                    }
                    else
                    {
                        return 0x1050;
                    }
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VENDIII:
                    return 0x1004;
                default:
                    // Unlisted types, such as BTMAG, UNIMAG and NONE, get 0x3110, the same as a
                    // non-alternate UNIPAY.
                    return 0x3110;
            }
        }

        /// <summary>
        /// The parameter is not read. The answer comes from ZALNORIA_Device._deviceType, and only
        /// Augusta and Kiosk III report an SRED option.
        /// </summary>
        public static bool sredOption(ZALNORIA_Device type)
        {
            switch (ZALNORIA_Device._deviceType)
            {
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_AUGUSTA:
                    return true;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_KIOSKIII:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Neither the protocol nor isSred is read. Only MINISMARTII (0x04DA when alternate) and
        /// VENDIII (0x1D5F) differ from the default 0x0ACD.
        /// </summary>
        public static uint getVID(ZALNORIA_DEVICE_Types type, DEVICE_PROTOCOL_Types prot, bool isSred, bool isAlternate)
        {
            switch (type)
            {
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_MINISMARTII:
                    if (isAlternate)
                    {
                        return 0x04DA;
                    }
                    else
                    {
                        return 0x0ACD;
                    }
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VENDIII:
                    return 0x1D5F;
                default:
                    return 0x0ACD;
            }
        }

        /// <summary>
        /// Takes no argument: the value follows ZALNORIA_Device._deviceType, so it changes whenever
        /// another device becomes current. AUGUSTA_KB, NONE and other unlisted types get the
        /// default 0x0002.
        /// </summary>
        public static uint usagePage()
        {
            switch (ZALNORIA_Device._deviceType)
            {
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_BTPAY:
                    return 0x0001;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAY:
                    return 0x0002;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAYIII:
                    return 0xFF00;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VP4880:
                    return 0xFF00;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_PISCES:
                    return 0xFF00;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAYI_V:
                    return 0xFF00;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_SPECTRUM_PRO:
                    return 0x0002;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_MINISMARTII:
                    return 0x0002;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_AUGUSTA:
                    return 0x0002;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_KIOSKIII:
                    return 0xFF00;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_CM100:
                    return 0x0001;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VENDI:
                    return 0xFF00;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_L100:
                    return 0x0002;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VENDIII:
                    return 0xFF00;
                default:
                    return 0x0002;
            }
        }

        /// <summary>
        /// Also keyed on the current device, not on a parameter. Types with usage page 0xFF00 above
        /// get 0x0001 here, BTPAY and CM100 get 0x0000, and the rest, AUGUSTA_KB and NONE included,
        /// get 0x0026.
        /// </summary>
        public static uint usageID()
        {
            switch (ZALNORIA_Device._deviceType)
            {
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_BTPAY:
                    return 0x0000;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAY:
                    return 0x0026;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAYIII:
                    return 0x0001;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VP4880:
                    return 0x0001;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_PISCES:
                    return 0x0001;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAYI_V:
                    return 0x0001;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_SPECTRUM_PRO:
                    return 0x0026;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_MINISMARTII:
                    return 0x0026;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_AUGUSTA:
                    return 0x0026;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_KIOSKIII:
                    return 0x0001;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_CM100:
                    return 0x0000;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VENDI:
                    return 0x0001;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_L100:
                    return 0x0026;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VENDIII:
                    return 0x0001;
                default:
                    return 0x0026;
            }
        }

        /// <summary>
        /// Checks that a serial connection reports firmware whose text starts with the prefix
        /// expected for its type. Returns false for null, true at once for any non-serial
        /// connection.
        /// </summary>
        public static bool confirmFirmware(MilaRexComm comm)
        {
            if (comm == null)
            {
                return false;
            }

            // Non-serial connections are accepted without contacting the device.
            if(comm.getDeviceConnection() != DEVICE_INTERFACE_Types.DEVICE_INTERFACE_SERIAL)
            {
                return true;
            }

            // Only the type is saved; the interface and protocol current before the call are not
            // kept.
            ZALNORIA_DEVICE_Types origDevice = ZALNORIA_Device.getDeviceType();

            // noPost is called before each of the two setDeviceType calls that switch the current
            // device around the firmware query.
            ZALNORIA_Device.noPost();
            // The connection's own type, interface and protocol become current while
            // SharedController asks for the firmware version.
            ZALNORIA_Device.setDeviceType(comm.getDeviceType(), comm.getDeviceConnection(), comm.getDeviceProtocol());
            string result = null;
            RETURN_CODE rt = ZALNORIA_Device.SharedController.device_getFirmwareVersion(ref result);
            ZALNORIA_Device.noPost();
            // Restores the saved type, but with this connection's interface and protocol instead
            // of the ones current before the call.
            ZALNORIA_Device.setDeviceType(origDevice, comm.getDeviceConnection(), comm.getDeviceProtocol());

            // These checks run after the restore, so every failure path below still leaves the
            // saved type in place.
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return false;
            }

            if(result == null)
            {
                return false;
            }

            if (result.Length == 0)
            {
                return false;
            }

            // Types not listed here get false even when a version string came back. KIOSKIII
            // accepts either of two prefixes.
            switch (comm.getDeviceType())
            {
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_SPECTRUM_PRO:
                    {
                        return result.StartsWith( "MILAREX Spectrum Pro");
                    }
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_MINISMARTII:
                    {
                        return result.StartsWith("MILAREX MiniSmart");
                    }
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_KIOSKIII:
                    {
                        return result.StartsWith("KIOSKIII") || result.StartsWith("NEO");
                    }
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VENDIII:
                    {
                        return result.StartsWith("HG4 AR");
                    }
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_L100:
                    {
                        return result.StartsWith("MILAREX SmartPIN L100");
                    }    
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VENDI:
                    {
                        return result.StartsWith("NEO v");
                    }
            }
            return false;
        }

        /// <summary>
        /// Only VENDIII and MINISMARTII listen in the background. This decides whether
        /// initializeDeviceUSB keeps the connection open and whether pauseListen and resumeListen
        /// reach an entry.
        /// </summary>
        public static bool listenOnBackground(ZALNORIA_DEVICE_Types type)
        {
            switch (type)
            {
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VENDIII:
                    return true;
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_MINISMARTII:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Pauses every registered background-listening connection. It does nothing while USB
        /// discovery or a USB disconnect check runs, which is why those routines call it before
        /// raising their flag; the BT flags are not checked.
        /// </summary>
        public static void pauseListen()
        {
            if(_indiscoverDevice || _inCheckForDisconnect)
            {
                return;
            }

            foreach (KeyValuePair<string, MilaRexComm> kvp in connectionDict)
            {
                if (listenOnBackground(kvp.Value.getDeviceType()))
                {
                    kvp.Value.pauseListen();
                }
            }
        }

        /// <summary>
        /// When true, resumeListen does nothing, so connections stay paused; pauseListen is not
        /// affected.
        /// </summary>
        private static bool _disableBackgroundListen = false;
        /// <summary>
        /// true pauses now and keeps listening paused through every later resumeListen; false
        /// clears the block and resumes at once, unless a USB discovery or USB disconnect check is
        /// running.
        /// </summary>
        public static void disableBackroundListen(bool disable)
        {
            _disableBackgroundListen = disable;
            if (disable == true)
            {
                pauseListen();
            }
            else
            {
                resumeListen();
            }
        }

        /// <summary>
        /// Resumes every registered background-listening connection, unless background listening is
        /// disabled or a USB discovery or USB disconnect check is running.
        /// </summary>
        public static void resumeListen()
        {
            if (_disableBackgroundListen == true)
            {
                return;
            }

            if (_indiscoverDevice || _inCheckForDisconnect)
            {
                return;
            }

            foreach (KeyValuePair<string, MilaRexComm> kvp in connectionDict)
            {
                if (listenOnBackground(kvp.Value.getDeviceType()))
                {
                    kvp.Value.resumeListen();
                }
            }
        }

        /// <summary>
        /// Library names grouped by a device prefix followed by a part name and _UWP. Every prefix
        /// dllType can return, apart from UniMag, starts a group here, and each group lists its own
        /// subset of part names.
        /// </summary>
        public static string[] dllList = new String[]
        { "SpectrumPro_parse_UWP", "SpectrumPro_device_UWP", "SpectrumPro_pin_UWP", "SpectrumPro_emv_UWP", "SpectrumPro_icc_UWP", "SpectrumPro_config_UWP", "SpectrumPro_msr_UWP",
        "Pisces_parse_UWP", "Pisces_device_UWP", "Pisces_pin_UWP", "Pisces_emv_UWP", "Pisces_icc_UWP", "Pisces_config_UWP", "Pisces_msr_UWP", "Pisces_ctls_UWP", "Pisces_lcd_UWP",
        "BTPay_parse_UWP", "BTPay_device_UWP", "BTPay_pin_UWP", "BTPay_emv_UWP", "BTPay_icc_UWP", "BTPay_config_UWP", "BTPay_msr_UWP", "BTPay_ctls_UWP", "BTPay_lcd_UWP",
        "BTMag_parse_UWP", "BTMag_device_UWP", "BTMag_config_UWP", "BTMag_msr_UWP",
        "UniPay_parse_UWP", "UniPay_device_UWP", "UniPay_emv_UWP", "UniPay_icc_UWP", "UniPay_config_UWP", "UniPay_msr_UWP",
        "UniPayIII_parse_UWP", "UniPayIII_device_UWP", "UniPayIII_pin_UWP", "UniPayIII_emv_UWP", "UniPayIII_icc_UWP", "UniPayIII_config_UWP", "UniPayIII_msr_UWP", "UniPayIII_ctls_UWP", "UniPayIII_lcd_UWP",
        "VP4880_parse_UWP", "VP4880_device_UWP", "VP4880_pin_UWP", "VP4880_emv_UWP", "VP4880_icc_UWP", "VP4880_config_UWP", "VP4880_msr_UWP", "VP4880_ctls_UWP", "VP4880_lcd_UWP",
        "UniPayI_V_parse_UWP", "UniPayI_V_device_UWP", "UniPayI_V_emv_UWP", "UniPayI_V_icc_UWP", "UniPayI_V_config_UWP", "UniPayI_V_msr_UWP",
        "MiniSmartII_parse_UWP", "MiniSmartII_device_UWP", "MiniSmartII_emv_UWP", "MiniSmartII_icc_UWP", "MiniSmartII_config_UWP",
        "Augusta_parse_UWP", "Augusta_device_UWP", "Augusta_emv_UWP", "Augusta_icc_UWP", "Augusta_config_UWP", "Augusta_msr_UWP",
        "Augusta_KB_parse_UWP", "Augusta_KB_device_UWP", "Augusta_KB_pin_UWP", "Augusta_KB_emv_UWP", "Augusta_KB_icc_UWP", "Augusta_KB_config_UWP", "Augusta_KB_msr_UWP", "Augusta_KB_ctls_UWP", "Augusta_KB_lcd_UWP",
        "KioskIII_parse_UWP", "KioskIII_device_UWP", "KioskIII_config_UWP", "KioskIII_msr_UWP", "KioskIII_ctls_UWP",
        "CM100_parse_UWP", "CM100_device_UWP", "CM100_ctls_UWP",
        "Vendi_parse_UWP", "Vendi_device_UWP", "Vendi_config_UWP", "Vendi_msr_UWP", "Vendi_ctls_UWP",
        "L100_parse_UWP", "L100_device_UWP", "L100_pin_UWP", "L100_config_UWP", "L100_lcd_UWP",
        "VendIII_parse_UWP", "VendIII_device_UWP", "VendIII_pin_UWP", "VendIII_emv_UWP", "VendIII_icc_UWP", "VendIII_config_UWP", "VendIII_msr_UWP", "VendIII_ctls_UWP", "VendIII_lcd_UWP"
        };

        /// <summary>
        /// Maps the current device type to the prefix used in dllList. NONE and other types without
        /// a case return the empty string.
        /// </summary>
        public static string dllType()
        {
            switch (ZALNORIA_Device.getDeviceType())
            {
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_BTPAY:
                    return "BTPay";
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_BTMAG:
                    return "BTMag";
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAY:
                    return "UniPay";
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAYIII:
                    return "UniPayIII";
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VP4880:
                    return "VP4880";
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_PISCES:
                    return "Pisces";
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIPAYI_V:
                    return "UniPayI_V";
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_UNIMAG:
                    return "UniMag";
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_SPECTRUM_PRO:
                    return "SpectrumPro";
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_MINISMARTII:
                    return "MiniSmartII";
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_AUGUSTA:
                    return "Augusta";
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_AUGUSTA_KB:
                    return "Augusta_KB";
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_KIOSKIII:
                    return "KioskIII";
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_CM100:
                    return "CM100";
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VENDI:
                    return "Vendi";
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_L100:
                    return "L100";
                case ZALNORIA_DEVICE_Types.ZALNORIA_DEVICE_VENDIII:
                    return "VendIII";
            }
            return "";
        }

        /// <summary>
        /// Set when the UNIPAYI_V reply check in initializeDeviceUSB finds 0x31 at index 5, and
        /// cleared when checkForDisconnect removes UNIPAYI_V; getPID reads it to pick the alternate
        /// UNIPAYI_V ID.
        /// </summary>
        private static bool isOriginal = false;
    };
};
