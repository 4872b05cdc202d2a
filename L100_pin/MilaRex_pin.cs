/*
 * Exposes pin pad operations as static methods that build a command, send it through
 * MilaRexComm.sendCommand and turn the device reply into a RETURN_CODE. Most command payloads are
 * written as hex text, often with argument fields formatted as two-digit hex, and converted with
 * Common.getByteArray. Replies are decoded the same way throughout: a first byte of 6 (the ASCII
 * ACK value) means accepted, and a first byte of 0x15 (ASCII NAK) carries an error code. The
 * methods share ZALNORIA_Device.pinpadEvent, which is raised when an input operation is accepted
 * and cleared by pin_cancelPINEntry and by several failure paths. Several methods also write
 * ZALNORIA_Device._timeout.
 */
namespace L100_pin
{
    using GardaTia;
    using System;
    using System.Diagnostics;
    using System.Reflection;

    internal partial class MilaRex_pin
    {
        public static string DLL_Version()
        {
            string productName = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductName;
            string fileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            return $"{productName}, Version {fileVersion}\r\n";
        }

        public static RETURN_CODE pin_getPIN(int mode, int PANSource, string iccPAN, int startTimeout, int entryTimeout, string language)
        {
            byte[] responseData = new byte[1];
            byte[] commandData = new byte[1];
            if (commandData.Length < 2)
                return RETURN_CODE.BUFFER_ERROR;
            RETURN_CODE code = MilaRexComm.sendCommand(commandData, ref responseData, true);
            if (code != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return code;
            ZALNORIA_Device.pinpadEvent = true;
            if ((responseData.Length == 1) && (responseData[0] == 0))
                return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            if (responseData[0] != 6)
            {
                ZALNORIA_Device.pinpadEvent = false;
                if (((responseData.Length == 3) || (responseData.Length == 6)) && (responseData[0] == 0x15))
                    return (RETURN_CODE)((responseData[1] << 8) + responseData[2]);
                if ((responseData.Length == 2) && (responseData[0] == 0x15))
                    return (RETURN_CODE)(0xBB00 + responseData[1]);
                return RETURN_CODE.SEND_COUNT_ERROR;
            }
            return code;
        }

        public static RETURN_CODE pin_getEncryptedPIN(int keyType, string PAN, string message, int timeout)
        {
            byte[] responseData = new byte[1];
            byte[] commandData = new byte[1];
            // The timeout is taken in units that are multiplied by 1000 for the listener, e.g. 30
            // becomes 30000, while _timeout keeps the unscaled value.
            MilaRexComm.setListenTimeout(timeout * 1000);
            MilaRexComm.waitForAdditionalData(false);
            ZALNORIA_Device._timeout = timeout;
            // Payload layout is "754607", the key type as two hex digits, the converted PAN, the
            // message length as two hex digits, then the converted message. For example, keyType 2
            // and a five-character message give "754607" + "02" + PAN + "05" + message.
            commandData = Common.getByteArray("754607" + keyType.ToString("X2") + Common.stringToHexString(PAN) + message.Length.ToString("X2") + Common.stringToHexString(message));
            if (commandData.Length < 2)
                return RETURN_CODE.BUFFER_ERROR;
            RETURN_CODE code = MilaRexComm.sendCommand(commandData, ref responseData, true);
            if (code != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return code;
            // A three- or six-byte NAK reply packs a 16-bit code big-endian in bytes 1 and 2, so
            // {0x15, 0x01, 0x02} returns code 0x0102. A two-byte NAK reply is offset into the
            // 0xBB00 range, so {0x15, 0x05} returns 0xBB05. In this method those two NAK paths
            // leave pinpadEvent as it was, and only other rejections clear it.
            if (responseData[0] != 6)
            {
                if (((responseData.Length == 3) || (responseData.Length == 6)) && (responseData[0] == 0x15))
                    return (RETURN_CODE)((responseData[1] << 8) + responseData[2]);
                if ((responseData.Length == 2) && (responseData[0] == 0x15))
                    return (RETURN_CODE)(0xBB00 + responseData[1]);
                ZALNORIA_Device.pinpadEvent = false;
                return RETURN_CODE.SEND_COUNT_ERROR;
            }
            ZALNORIA_Device.pinpadEvent = true;
            return code;
        }

        public static RETURN_CODE pin_promptForKeyInput(int messageID, int languageID, bool maskInput, int minLen, int maxLen, int timeout)
        {
            byte[] responseData = new byte[1];
            byte[] commandData = new byte[1];
            // Arguments must satisfy 1 ≤ messageID ≤ 90, 0 ≤ languageID ≤ 4 and 1 ≤ minLen ≤
            // maxLen ≤ 16. Any violation returns PARAMETER_ERROR before the listener or shared
            // timeout is touched.
            if ((messageID < 1) || (messageID > 90))
                return RETURN_CODE.PARAMETER_ERROR;
            if ((languageID < 0) || (languageID > 4))
                return RETURN_CODE.PARAMETER_ERROR;
            if (minLen > maxLen)
                return RETURN_CODE.PARAMETER_ERROR;
            if (maxLen > 16)
                return RETURN_CODE.PARAMETER_ERROR;
            if (minLen < 1)
                return RETURN_CODE.PARAMETER_ERROR;
            MilaRexComm.setListenTimeout(timeout * 1000);
            MilaRexComm.waitForAdditionalData(false);
            ZALNORIA_Device._timeout = timeout;
            MilaRexComm.waitForAdditionalData(false);
            // The mask flag becomes the field "00" or "01". With maskInput true, maxLen 16 and
            // minLen 4, the payload starts "754622" + "01" + "10" + "04". The text from
            // pin_getSecureMessage for the message and language follows.
            int mask = maskInput ? 1 : 0;
            commandData = Common.getByteArray("754622" + mask.ToString("X2") + maxLen.ToString("X2") + minLen.ToString("X2") + pin_getSecureMessage(messageID, languageID));
            if (commandData.Length < 2)
                return RETURN_CODE.BUFFER_ERROR;
            RETURN_CODE code = MilaRexComm.sendCommand(commandData, ref responseData, true);
            if (code != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return code;
            if (responseData[0] != 6)
            {
                if (((responseData.Length == 3) || (responseData.Length == 6)) && (responseData[0] == 0x15))
                    return (RETURN_CODE)((responseData[1] << 8) + responseData[2]);
                if ((responseData.Length == 2) && (responseData[0] == 0x15))
                    return (RETURN_CODE)(0xBB00 + responseData[1]);
                return RETURN_CODE.SEND_COUNT_ERROR;
            }
            // The flag is raised only after an ACK. Any rejection returns without changing it.
            ZALNORIA_Device.pinpadEvent = true;
            return code;
        }

        public static RETURN_CODE pin_passThoughMode(bool enable)
        {
            byte[] responseData = new byte[1];
            byte[] commandData = new byte[1];
            if (commandData.Length < 2)
                return RETURN_CODE.BUFFER_ERROR;
            RETURN_CODE code = MilaRexComm.sendCommand(commandData, ref responseData, true);
            if (code != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return code;
            if (responseData[0] != 6)
            {
                if (((responseData.Length == 3) || (responseData.Length == 6)) && (responseData[0] == 0x15))
                    return (RETURN_CODE)((responseData[1] << 8) + responseData[2]);
                return RETURN_CODE.SEND_COUNT_ERROR;
            }
            return code;
        }

        public static RETURN_CODE pin_cancelPINEntry()
        {
            // Cancellation runs locally first: the transaction is cancelled, the pending-input
            // flag is cleared and listening is paused. Only then is the "754609" command sent, so
            // the flag stays cleared even if that send fails.
            MilaRexComm.transactionCancel();
            if (ZALNORIA_Device.pinpadEvent)
                ZALNORIA_Device.pinpadEvent = false;
            Profile.pauseListen();
            byte[] responseData = new byte[1];
            byte[] commandData = new byte[1];
            commandData = Common.getByteArray("754609");
            if (commandData.Length < 2)
                return RETURN_CODE.BUFFER_ERROR;
            RETURN_CODE code = MilaRexComm.sendCommand(commandData, ref responseData, true);
            if (code != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return code;
            if (responseData[0] != 6)
            {
                if (((responseData.Length == 3) || (responseData.Length == 6)) && (responseData[0] == 0x15))
                    return (RETURN_CODE)((responseData[1] << 8) + responseData[2]);
                return RETURN_CODE.SEND_COUNT_ERROR;
            }
            return code;
        }

        public static RETURN_CODE pin_sendBeep(int frequency, int duration)
        {
            // The ranges keep both values within four hex digits. Frequency is at most 20000
            // (0x4E20) and duration is at most 0xFFFF, so "X4" always yields exactly four
            // characters.
            if ((frequency < 200) || (frequency > 20000))
                return RETURN_CODE.PARAMETER_ERROR;
            if ((duration < 16) || (duration > 0xffff))
                return RETURN_CODE.PARAMETER_ERROR;
            byte[] responseData = new byte[1];
            byte[] commandData = new byte[1];
            byte[] frequencyDigits = Common.getByteArray(Common.stringToHexString(frequency.ToString("X4")));
            byte[] durationDigits = Common.getByteArray(Common.stringToHexString(duration.ToString("X4")));
            // The converted bytes go in index order 2, 3, 0, 1, first for frequency and then for
            // duration, after the 75 46 01 02 header.
            commandData = new byte[] { 
                0x75, 0x46, 1, 2, frequencyDigits[2], frequencyDigits[3], frequencyDigits[0], frequencyDigits[1], durationDigits[2], durationDigits[3], durationDigits[0], durationDigits[1]
             };
            if (commandData.Length < 2)
                return RETURN_CODE.BUFFER_ERROR;
            // A fixed 75 46 01 01 01 command is sent before the tone command. If it fails, its
            // code is returned and no tone is sent. Its reply is overwritten by the second send,
            // so only the tone command's reply is decoded below.
            RETURN_CODE code = MilaRexComm.sendCommand(new byte[] { 0x75, 0x46, 1, 1, 1 }, ref responseData, true);
            if (code != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return code;
            code = MilaRexComm.sendCommand(commandData, ref responseData, true);
            if (code != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return code;
            if (responseData[0] != 6)
            {
                if (((responseData.Length == 3) || (responseData.Length == 6)) && (responseData[0] == 0x15))
                    return (RETURN_CODE)((responseData[1] << 8) + responseData[2]);
                return RETURN_CODE.SEND_COUNT_ERROR;
            }
            return code;
        }

        public static RETURN_CODE pin_getFunctionKey(int timeout)
        {
            byte[] responseData = new byte[1];
            byte[] commandData = new byte[1];
            MilaRexComm.setListenTimeout(timeout * 1000);
            MilaRexComm.waitForAdditionalData(false);
            ZALNORIA_Device._timeout = timeout;
            // MilaRexComm.noResponse is called before sending "75460B". The caller's timeout is
            // also passed to sendCommand, unlike the other commands here.
            MilaRexComm.noResponse();
            commandData = Common.getByteArray("75460B");
            if (commandData.Length < 2)
                return RETURN_CODE.BUFFER_ERROR;
            // A successful send raises the event flag; the send result is returned.
            RETURN_CODE code = MilaRexComm.sendCommand(commandData, ref responseData, true, timeout);
            if (code == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                ZALNORIA_Device.pinpadEvent = true;
            return code;
        }

        public static RETURN_CODE pin_promptForAmountInput(int messageID, int languageID, int minLen, int maxLen, int timeout)
        {
            byte[] responseData = new byte[1];
            byte[] commandData = new byte[1];
            if ((messageID < 1) || (messageID > 90))
                return RETURN_CODE.PARAMETER_ERROR;
            if ((languageID < 0) || (languageID > 4))
                return RETURN_CODE.PARAMETER_ERROR;
            if (minLen > maxLen)
                return RETURN_CODE.PARAMETER_ERROR;
            if (maxLen > 16)
                return RETURN_CODE.PARAMETER_ERROR;
            if (minLen < 1)
                return RETURN_CODE.PARAMETER_ERROR;
            MilaRexComm.setListenTimeout(timeout * 1000);
            MilaRexComm.waitForAdditionalData(false);
            ZALNORIA_Device._timeout = timeout;
            MilaRexComm.waitForAdditionalData(false);
            // This matches the key-input prompt layout with subcommand 23 and the mask field fixed
            // at "00". For maxLen 12 and minLen 1, that gives "75462300" + "0C" + "01" + message
            // text.
            commandData = Common.getByteArray("75462300" + maxLen.ToString("X2") + minLen.ToString("X2") + pin_getSecureMessage(messageID, languageID));
            if (commandData.Length < 2)
                return RETURN_CODE.BUFFER_ERROR;
            RETURN_CODE code = MilaRexComm.sendCommand(commandData, ref responseData, true);
            if (code != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return code;
            // Unlike the key-input prompt, an unrecognized rejection here also clears pinpadEvent.
            // NAK replies with an embedded code leave it unchanged.
            if (responseData[0] != 6)
            {
                if (((responseData.Length == 3) || (responseData.Length == 6)) && (responseData[0] == 0x15))
                    return (RETURN_CODE)((responseData[1] << 8) + responseData[2]);
                if ((responseData.Length == 2) && (responseData[0] == 0x15))
                    return (RETURN_CODE)(0xBB00 + responseData[1]);
                ZALNORIA_Device.pinpadEvent = false;
                return RETURN_CODE.SEND_COUNT_ERROR;
            }
            ZALNORIA_Device.pinpadEvent = true;
            return code;
        }

    }
}
