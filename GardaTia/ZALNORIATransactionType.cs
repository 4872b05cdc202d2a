using System;
using System.Runtime.InteropServices;

namespace GardaTia
{
	/// <summary>
	/// Types of card capture.
	/// </summary>
	public enum CAPTURE_CARD_TYPE
	{
		///Capture card type is unknown.
		CAPTURE_CARD_TYPE_UNKNOWN = 0,
		///Contact EMV card reader.
		CAPTURE_CARD_TYPE_CONTACT = 1,
		///Contactless EMV mode.
		CAPTURE_CARD_TYPE_CTLS_EMV = 2,
		///Contactless MSD (Magnetic Stripe Data) or magstripe mode.
		CAPTURE_CARD_TYPE_CTLS_MSD = 3,
		///Card was captured in magnetic stripe mode.
		CAPTURE_CARD_TYPE_MSR = 4
	}

	/// <summary>
	/// Types of Cardholder data encoding standard.
	/// </summary>
	public enum CAPTURE_ENCODE_TYPE
	{
		///Encode type is unknown.
		CAPTURE_ENCODE_TYPE_UNKNOWN = 0,
		///ISO Financial Transaction card adhering to ANSI X4.16 standards.
		CAPTURE_ENCODE_TYPE_ISOABA = 1,
		///Driver’s License card.
		CAPTURE_ENCODE_TYPE_AAMVA = 2,
		///Other unsupported encoding methods.
		CAPTURE_ENCODE_TYPE_Other = 3,
		///Cardholder data is captured in RAW data format.
		CAPTURE_ENCODE_TYPE_Raw = 4,
		///JisI and JisII Standards.
		CAPTURE_ENCODE_TYPE_JisI_II = 5
	}

	/// <summary>
	/// Types of encryption schemes.
	/// </summary>
	public enum CAPTURE_ENCRYPT_TYPE
	{
		///Unknown encryption type.
		CAPTURE_ENCRYPT_TYPE_UNKNOWN = 0,
		///Triple DES Encryption.
		CAPTURE_ENCRYPT_TYPE_TDES = 1,
		///AES Encryption.
		CAPTURE_ENCRYPT_TYPE_AES = 2,
		///No encryption.
		CAPTURE_ENCRYPT_TYPE_NONE = 3,
		///TransArmor Encryption.
		CAPTURE_ENCRYPT_TRANS_ARMOUR = 4
	}

	/// <summary>
	/// Card action types for card swipe or card insertion.
	/// </summary>
	public enum CARD_ACTION
	{
		///Card insertion Card Action. The card has been inserted into the device's EMV smart card reader.
		CARD_ACTION_INSERT = 1,
		///Card removal Card Action. The card has been removed from EMV smart card reader.
		CARD_ACTION_REMOVE = 2,
		///Swipe Card Action. The card has been swiped.
		CARD_ACTION_SWIPE = 4,
		///Tap Card Action. A contactless EMV card has been tapped.
		CARD_ACTION_TAP = 8,
		///Reinsert card Card Action.
		CARD_ACTION_REINSERT = 16,
		///Swipe card and try the transaction again Card Action.
		CARD_ACTION_SWIPE_AGAIN = 32,
		///Tap card and try the transaction again Card Action.
		CARD_ACTION_TAP_AGAIN = 64
	}

	/// <summary>
	/// Types of callbacks to API application during a transaction.
	/// </summary>
	public enum EMV_CALLBACK_TYPE
	{
		///Interact with end user on LCD prompt.
		EMV_CALLBACK_TYPE_LCD = 1,
		///Key press during PIN entry.
		EMV_CALLBACK_TYPE_PINPAD = 2,
		///MSR callback.
		EMV_CALLBACK_MSR = 3
	}

	/// <summary>
	/// Types of interface between the device and the host.
	/// </summary>
	public enum DEVICE_INTERFACE_Types
	{
		///Device interface type is unknown.
		DEVICE_INTERFACE_UNKNOWN = 0,
		///Device is interfaced to the host using 3.5 mm audio jack.
		DEVICE_INTERFACE_AUDIO_JACK = 1,
		///Device is interfaced to the host using USB.
		DEVICE_INTERFACE_USB = 2,
		///Device is interfaced to the host using Bluetooth low energy.
		DEVICE_INTERFACE_BLE = 3,
		///Device is interfaced to the host using a serial port.
		DEVICE_INTERFACE_SERIAL = 4,
		///Device is interfaced to the host using Bluetooth Classic.
		DEVICE_INTERFACE_BT = 5
	}

	/// <summary>
	/// Types of Device communication protocol.
	/// </summary>
	public enum DEVICE_PROTOCOL_Types
	{
		///Device protocol type is unknown.
		DEVICE_PROTOCOL_UNKNOWN = 0,
		///Device is using New Generation Architecture protocol.
		DEVICE_PROTOCOL_NGA = 1,
		///Device is using IDG protocol.
		DEVICE_PROTOCOL_IDG = 2,
		///Device is using a keyboard wedge protocol.
		DEVICE_PROTOCOL_KB = 3
	}

	/// <summary>
	/// Connection, transaction and other communication events between the Device and Host device.
	/// </summary>
	public enum DeviceState
	{
		/// Transaction data is received.
		TransactionData,
		/// Device is connected and has initialized.
		Connected,
		/// The connection is not successfully established.
		ConnectionFailed,
		/// Data is received from the device.
		DataReceived,
		/// Data is sent to the device.
		DataSent,
		/// Device is now disconnected.
		Disconnected,
		/// MSR card swipe is cancelled.
		SwipeCanceled,
		/// Attempt to connect to device.
		ToConnect,
		/// Timeout has occured before receiving a response from the device.
		CommandTimeout,
		/// Transaction times out waiting for card swipe.
		SwipeTimeout,
		/// Transaction times out from device responding.
		DeviceTimeout,
		/// An event of EMVCallback type has occured.
		EMVCallback,
		/// Transaction was cancelled by pressing the cancel key or cancel button.
		TransactionCancelled,
		/// Transaction has failed.
		TransactionFailed,
		/// Wrong MSR encoding type was captured during a transaction.
		MSRDecodeError,
		/// The device to connect to by default has changed.
		DefaultDeviceTypeChange,
		/// An event notification occured during a transaction.
		Notification,
		/// Key is pressed during a PIN entry transaction.
		PINpadKeypress,
		/// User enters CANCEL during PIN entry transaction.
		PINCancelled,
		/// PIN entry transaction has timed out.
		PINTimeout,
		/// Firmware update is successful during an update process.
		FirmwareUpdate,
		/// Device configuration group is being changed.
		ConfigurationGroup,
		/// ICC card action has occured.
		CardAction,
        /// <summary>
        /// Members of this enum have no explicit values, so each takes its position, counting from
        /// zero. Signature is last, and it is the only member that can be appended without changing
        /// any other value. Inserting or reordering members above it renumbers everything below,
        /// which matters wherever a DeviceState is stored or compared as an integer.
        /// </summary>
        Signature
	}

	/// <summary>
	/// Type of LCD display interaction during a transaction.
	/// </summary>
	public enum EMV_LCD_DISPLAY_MODE
	{
		///User has decided to cancel the transaction.
		EMV_LCD_DISPLAY_MODE_CANCEL = 0,
		///Application can choose from multiple applications on the screen.
		EMV_LCD_DISPLAY_MODE_MENU = 1,
		///Prompt the user to compare information with the associated text.
		EMV_LCD_DISPLAY_MODE_PROMPT = 2,
		///Display a message to the user.
		EMV_LCD_DISPLAY_MODE_MESSAGE = 3,
		///Allow the user to select the display language.
		EMV_LCD_DISPLAY_MODE_LANGUAGE_SELECT = 8,
		///Clear the LCD message.
		EMV_LCD_DISPLAY_MODE_CLEAR_SCREEN = 16
	}

	/// <summary>
	/// Types of PIN entry during a transactions.
	/// </summary>
	public enum EMV_PIN_MODE
	{
		///User cancels PIN entry.
		EMV_PIN_MODE_CANCEL = 0,
		///User chooses to enter the Online PIN DUKPT.
		EMV_PIN_MODE_ONLINE_DUKPT = 1,
		///User chooses to enter the Online PIN MKSK.
		EMV_PIN_MODE_ONLINE_MKSK = 2,
		///Offline PIN entry.
		EMV_PIN_MODE_OFFLINE = 3
	}

	/// <summary>
	/// Result Codes of an EMV transaction.
	/// </summary>
	public enum EMV_RESULT_CODE
	{
		/// done, approved offline
		EMV_RESULT_CODE_APPROVED_OFFLINE = 0,
		/// done, denied offline
		EMV_RESULT_CODE_DECLINED_OFFLINE = 1,
		/// done, approved online
		EMV_RESULT_CODE_APPROVED = 2,
		/// done, denied online
		EMV_RESULT_CODE_DECLINED = 3,
		/// continue, want to go on line
		EMV_RESULT_CODE_GO_ONLINE = 4,
		/// terminate, can not manually get a arc
		EMV_RESULT_CODE_CALL_YOUR_BANK = 5,
		/// terminate, not accepted by the app (blacklist)
		EMV_RESULT_CODE_NOT_ACCEPTED = 6,
		/// fallback to MSR
		EMV_RESULT_CODE_FALLBACK_TO_MSR = 7,
		/// terminate, timeout during transaction
		EMV_RESULT_CODE_TIMEOUT = 8,
		/// go ctls online
		EMV_RESULT_CODE_GO_ONLINE_CTLS = 9,
		/// continue need card to authenticate transaction
		EMV_RESULT_CODE_AUTHENTICATE_TRANSACTION = 16,
		/// transaction canceled by user
		EMV_RESULT_CODE_TRANSACTION_CANCELED = 18,
		/// contact: swipe card
		EMV_RESULT_CODE_SWIPE_NON_ICC = 17,
		/// ctls: two or more card, try again
		EMV_RESULT_CODE_CTLS_TWO_CARDS = 122,
		/// ctls: terminate transaction for card blocked or not an ctls card
		EMV_RESULT_CODE_CTLS_TERMINATE = 126,
		/// ctls: terminate, card need further process
		EMV_RESULT_CODE_CTLS_TERMINATE_TRY_ANOTHER = 125,
		/// captured an MSR signal
		EMV_RESULT_CODE_MSR_SWIPE_CAPTURED = 128,
		/// terminate, device lost communication
		EMV_RESULT_CODE_UNABLE_TO_REACH_HOST = 255,
		/// file argument invalid
		EMV_RESULT_CODE_FILE_ARG_INVALID = 4097,
		/// file open failed
		EMV_RESULT_CODE_FILE_OPEN_FAILED = 4098,
		/// file operation failed
		EMV_RESULT_CODE_FILE_OPERATION_FAILED = 4099,
		/// memory not enough
		EMV_RESULT_CODE_MEMORY_NOT_ENOUGH = 8193,
		/// smart card ok
		EMV_RESULT_CODE_SMARTCARD_OK = 12289,
		/// smart card not right
		EMV_RESULT_CODE_SMARTCARD_FAIL = 12290,
		/// terminate, terminal chip not found
		EMV_RESULT_CODE_SMARTCARD_INIT_FAILED = 12291,
		/// contact: fallback to MSR
		EMV_RESULT_CODE_FALLBACK_SITUATION = 12292,
		/// smart card not found
		EMV_RESULT_CODE_SMARTCARD_ABSENT = 12293,
		/// smart card time out
		EMV_RESULT_CODE_SMARTCARD_TIMEOUT = 12294,
		/// terminate, MSR card error
		EMV_RESULT_CODE_MSR_CARD_ERROR = 12295,
		/// card returned error format tags
		EMV_RESULT_CODE_PARSING_TAGS_FAILED = 20481,
		/// card returned duplicate tags
		EMV_RESULT_CODE_CARD_DATA_ELEMENT_DUPLICATE = 20482,
		/// data format incorrect
		EMV_RESULT_CODE_DATA_FORMAT_INCORRECT = 20483,
		/// terminate, no application supported by both sides
		EMV_RESULT_CODE_APP_NO_TERM = 20484,
		/// no application matched during application selection
		EMV_RESULT_CODE_APP_NO_MATCHING = 20485,
		/// terminate, mandatory tag sent by card is missing
		EMV_RESULT_CODE_MANDATORY_OBJECT_MISSING = 20486,
		/// program terminates immediately, try to select an other app
		EMV_RESULT_CODE_APP_SELECTION_RETRY = 20487,
		/// get amount error
		EMV_RESULT_CODE_AMOUNT_ERROR_GET = 20488,
		/// card rejection response
		EMV_RESULT_CODE_CARD_REJECTED = 20489,
		/// AIP returned by card is missing
		EMV_RESULT_CODE_AIP_NOT_RECEIVED = 20496,
		/// AFL returned by card is missing
		EMV_RESULT_CODE_AFL_NOT_RECEIVED = 20497,
		/// length of the AFL out of range
		EMV_RESULT_CODE_AFL_LEN_OUT_OF_RANGE = 20498,
		/// SFI out of range
		EMV_RESULT_CODE_SFI_OUT_OF_RANGE = 20499,
		/// SFI and record number overlapped
		EMV_RESULT_CODE_AFL_INCORRECT = 20500,
		/// expire date check failed
		EMV_RESULT_CODE_EXP_DATE_INCORRECT = 20501,
		/// effective date check failed
		EMV_RESULT_CODE_EFF_DATE_INCORRECT = 20502,
		/// Issuer Code Table Index error
		EMV_RESULT_CODE_ISS_COD_TBL_OUT_OF_RANGE = 20503,
		/// Cryptogram type from card error
		EMV_RESULT_CODE_CRYPTOGRAM_TYPE_INCORRECT = 20504,
		/// card not support PSE method
		EMV_RESULT_CODE_PSE_BY_CARD_NOT_SUPPORTED = 20505,
		/// <summary>
		/// The values are not contiguous: this one follows 20505 with no members in between, and
		/// another gap follows 20521. Code that walks a numeric range, or casts a raw integer into
		/// this enum, can produce undefined members, so check with Enum.IsDefined before relying on
		/// a name.
		/// </summary>
		EMV_RESULT_CODE_USER_LANGUAGE_SELECTED = 20512,
		/// card decline the transaction
		EMV_RESULT_CODE_SERVICE_NOT_ALLOWED = 20513,
		/// the expected tag not found
		EMV_RESULT_CODE_NO_TAG_FOUND = 20514,
		/// card decline the transaction
		EMV_RESULT_CODE_CARD_BLOCKED = 20515,
		/// length not correct
		EMV_RESULT_CODE_LEN_INCORRECT = 20516,
		/// read data from card error
		EMV_RESULT_CODE_CARD_COM_ERROR = 20517,
		/// transaction counter not increased
		EMV_RESULT_CODE_TSC_NOT_INCREASED = 20518,
		/// hash value not identical
		EMV_RESULT_CODE_HASH_INCORRECT = 20519,
		/// card did not presence ARC tag
		EMV_RESULT_CODE_ARC_NOT_PRESENCED = 20520,
		/// card ARPC verify error
		EMV_RESULT_CODE_ARC_INVALID = 20521,
		/// host not reachable
		EMV_RESULT_CODE_COMM_NO_ONLINE = 20528,
		/// transaction type not supported
		EMV_RESULT_CODE_TRAN_TYPE_INCORRECT = 20529,
		/// application does not supported
		EMV_RESULT_CODE_APP_NO_SUPPORT = 20530,
		/// application has not been selected
		EMV_RESULT_CODE_APP_NOT_SELECT = 20531,
		/// language has not been selected
		EMV_RESULT_CODE_LANG_NOT_SELECT = 20532,
		/// <summary>
		/// This is the last member of the block that starts at 20481. Adding members to that block
		/// must keep them below the CVM block that starts next, or the two groups will overlap.
		/// </summary>
		EMV_RESULT_CODE_TERM_DATA_NOT_PRESENCED = 20533,
		/// <summary>
		/// The cardholder verification codes start here, in a separate numeric block from the card
		/// and application errors above.
		/// </summary>
		EMV_RESULT_CODE_CVM_TYPE_UNKNOWN = 24577,
		/// <summary>
		/// This belongs to the cardholder verification block. Values run in steps of one from
		/// 24577, with no gaps shown.
		/// </summary>
		EMV_RESULT_CODE_CVM_AIP_NOT_SUPPORTED = 24578,
		/// <summary>
		/// This code is in the same verification block. Its name refers to tag 8E as the shown name
		/// gives it.
		/// </summary>
		EMV_RESULT_CODE_CVM_TAG_8E_MISSING = 24579,
		/// <summary>
		/// Tag 8E was present but could not be parsed, as distinct from the missing case just
		/// above.
		/// </summary>
		EMV_RESULT_CODE_CVM_TAG_8E_FORMAT_ERROR = 24580,
		/// <summary>
		/// The verification code read from the list is not handled.
		/// </summary>
		EMV_RESULT_CODE_CVM_CODE_IS_NOT_SUPPORTED = 24581,
		/// <summary>
		/// The condition attached to a verification entry is not handled. It is kept separate from
		/// the unsupported code above.
		/// </summary>
		EMV_RESULT_CODE_CVM_COND_CODE_IS_NOT_SUPPORTED = 24582,
		/// <summary>
		/// No verification entries remain to be tried.
		/// </summary>
		EMV_RESULT_CODE_CVM_NO_MORE = 24583,
		/// <summary>
		/// This is the last value in the 24577 block. New verification codes should go after it and
		/// stay below 65535.
		/// </summary>
		EMV_RESULT_CODE_PIN_BYPASSED_BEFORE = 24584,
		/// <summary>
		/// This is the largest value in the enum, equal to the largest unsigned 16-bit number. The
		/// name is spelled as shown; renaming it breaks every caller that uses it. It is distinct
		/// from CEMV_APP_ERROR_STATE_UNKNOWN, which is 255.
		/// </summary>
		EMV_RESULT_CODE_UNKONWN = 65535

	}

	/// <summary>
	/// Event notification types.
	/// </summary>
	public enum EVENT_NOTIFICATION_Types
	{
		///Event notification type is unknown.
		EVENT_NOTIFICATION_UNKNOWN = 0,
		///Card is not inserted in ICC reader.
		EVENT_NOTIFICATION_ICC_Card_Not_Seated = 1,
		///Card is inserted in ICC reader.
		EVENT_NOTIFICATION_ICC_Card_Seated = 2,
		///Card is swiped in MSR Reader.
		EVENT_NOTIFICATION_MSR_Swipe_Card = 3
	}

	/// <summary>
	/// Transaction event types.
	/// </summary>
	public enum EVENT_TRANSACTION_DATA_Types
	{
		///Transaction event type unknown.
		EVENT_TRANSACTION_DATA_UNKNOWN = 0,
		///Card data of the transaction.
		EVENT_TRANSACTION_DATA_CARD_DATA = 1,
		///EMV data.
		EVENT_TRANSACTION_DATA_EMV_DATA = 2,
		///MSR cancel key pressed.
		EVENT_TRANSACTION_DATA_MSR_CANCEL_KEY = 3,
		///MSR backspace key pressed.
		EVENT_TRANSACTION_DATA_MSR_BACKSPACE_KEY = 4,
		///MSR ENTER key pressed.
		EVENT_TRANSACTION_DATA_MSR_ENTER_KEY = 5,
		///MSR streaming data error.
		EVENT_TRANSACTION_DATA_MSR_DATA_ERROR = 6,
		///User PIN during PIN entry.
		EVENT_TRANSACTION_PIN_DATA = 7
	}

	/// <summary>
	/// Type of card application to use during a transaction method.
	/// </summary>
	public enum CTLS_APPLICATION
	{
		///No card application.
		CTLS_APPLICATION_NONE = 0,
		///MasterCard EMV contactless.
		CTLS_APPLICATION_MASTERCARD = 1,
		///Visa Card EMV contactless.
		CTLS_APPLICATION_VISA = 2,
		///American Express EMV contactless.
		CTLS_APPLICATION_AMEX = 3,
		///Discover Card EMV contactless.
		CTLS_APPLICATION_DISCOVER = 4,
		///SpeedPass Card EMV contactless.
		CTLS_APPLICATION_SPEEDPASS = 5,
		///Gift Card EMV contactless.
		CTLS_APPLICATION_GIFT_CARD = 6,
		///Diners Card EMV contactless.
		CTLS_APPLICATION_DINERS_CLUB = 7,
		///EnRoute Card EMV contactless.
		CTLS_APPLICATION_EN_ROUTE = 8,
		///JCB Card EMV contactless.
		CTLS_APPLICATION_JCB = 9,
		///Vivo Diagnostic EMV contactless.
		CTLS_APPLICATION_VIVO_DIAGNOSTIC = 10,
		///HID GO contactless.
		CTLS_APPLICATION_HID = 11,
		///MSR Swipe contactless.
		CTLS_APPLICATION_MSR_SWIPE = 12,
		///Reserved.
		CTLS_APPLICATION_RESERVED = 13,
		///DES Fire Card which returns DESFire track data.
		CTLS_APPLICATION_DES_FIRE_TRACK_DATA = 14,
		///DES Fire Card which returns DESFire raw data.
		CTLS_APPLICATION_DES_FIRE_RAW_DATA = 15,
		///Vivo RBS contactless.
		CTLS_APPLICATION_RBS = 17,
		///Vivo card contactless.
		CTLS_APPLICATION_VIVO_COMM = 20
	}

    /// <summary>
    /// Types of the EMV application errors.
    /// </summary>
    public enum CEMV_APP_ERROR_FN
    {
        /// None function, no error
        CEMV_APP_ERROR_FN_NONE = 0,
        /// CEMV_APP_ERROR_FN_CEMV_INITIALIZE
        CEMV_APP_ERROR_FN_CEMV_INITIALIZE = 1,
        /// CEMV_APP_ERROR_FN_CEMV_INITIATE_TRANSACTION
        CEMV_APP_ERROR_FN_CEMV_INITIATE_TRANSACTION = 2,
        /// CEMV_APP_ERROR_FN_CEMV_BUILD_CANDIDATE_LIST
        CEMV_APP_ERROR_FN_CEMV_BUILD_CANDIDATE_LIST = 3,
        /// CEMV_APP_ERROR_FN_CEMV_FINAL_APPLICATION_SELECTION
        CEMV_APP_ERROR_FN_CEMV_FINAL_APPLICATION_SELECTION = 4,
        /// CEMV_APP_ERROR_FN_CEMV_INITIATE_APPLICATION
        CEMV_APP_ERROR_FN_CEMV_INITIATE_APPLICATION = 5,
        /// CEMV_APP_ERROR_FN_CEMV_READ_APPLICATION_DATA
        CEMV_APP_ERROR_FN_CEMV_READ_APPLICATION_DATA = 6,
        /// CEMV_APP_ERROR_FN_CEMV_OFFLINE_DATA_AUTHENTICATION
        CEMV_APP_ERROR_FN_CEMV_OFFLINE_DATA_AUTHENTICATION = 7,
        /// CEMV_APP_ERROR_FN_CEMV_PROCESS_RESTRICTIONS
        CEMV_APP_ERROR_FN_CEMV_PROCESS_RESTRICTIONS = 8,
        /// CEMV_APP_ERROR_FN_CEMV_CARDHOLDER_VERIFICATION
        CEMV_APP_ERROR_FN_CEMV_CARDHOLDER_VERIFICATION = 9,
        /// CEMV_APP_ERROR_FN_CEMV_CARDHOLDER_VERIFICATION_CONTINUE
        CEMV_APP_ERROR_FN_CEMV_CARDHOLDER_VERIFICATION_CONTINUE = 10,
        /// CEMV_APP_ERROR_FN_CEMV_TERMINAL_RISK_MANAGEMENT
        CEMV_APP_ERROR_FN_CEMV_TERMINAL_RISK_MANAGEMENT = 11,
        /// CEMV_APP_ERROR_FN_CEMV_TERMINAL_ACTION_ANALYSIS
        CEMV_APP_ERROR_FN_CEMV_TERMINAL_ACTION_ANALYSIS = 12,
        /// CEMV_APP_ERROR_FN_CEMV_CARD_ACTION_ANALYSIS
        CEMV_APP_ERROR_FN_CEMV_CARD_ACTION_ANALYSIS = 13,
        /// CEMV_APP_ERROR_FN_CEMV_COMPLETION
        CEMV_APP_ERROR_FN_CEMV_COMPLETION = 14,
        /// CEMV_APP_ERROR_FN_CEMV_TRANSACTION_MODE
        CEMV_APP_ERROR_FN_CEMV_TRANSACTION_MODE = 15,
        /// CEMV_APP_ERROR_FN_CEMV_GET_APPLICATION_NAME
        CEMV_APP_ERROR_FN_CEMV_GET_APPLICATION_NAME = 16,
        /// CEMV_APP_ERROR_FN_CEMV_SET_DATA_ELEMENTS
        CEMV_APP_ERROR_FN_CEMV_SET_DATA_ELEMENTS = 17,
        /// CEMV_APP_ERROR_FN_CEMV_GET_DATA_ELEMENTS
        CEMV_APP_ERROR_FN_CEMV_GET_DATA_ELEMENTS = 18,
        /// CEMV_APP_ERROR_FN_CEMV_UPDATE_EMV_KERNEL_CONFIG_FILE
        CEMV_APP_ERROR_FN_CEMV_UPDATE_EMV_KERNEL_CONFIG_FILE = 19,
        /// CEMV_APP_ERROR_FN_UI_DISPLAY_CLEAR
        CEMV_APP_ERROR_FN_UI_DISPLAY_CLEAR = 32,
        /// CEMV_APP_ERROR_FN_UI_DISLAY_TEXT
        CEMV_APP_ERROR_FN_UI_DISLAY_TEXT = 33,
        /// CEMV_APP_ERROR_FN_UI_DISPLAY_BUTTON
        CEMV_APP_ERROR_FN_UI_DISPLAY_BUTTON = 34,
        /// CEMV_APP_ERROR_FN_UI_LIST_CREATE
        CEMV_APP_ERROR_FN_UI_LIST_CREATE = 35,
        /// CEMV_APP_ERROR_FN_UI_LIST_ADD_ITEM
        CEMV_APP_ERROR_FN_UI_LIST_ADD_ITEM = 36,
        /// CEMV_APP_ERROR_FN_UI_LIST_READ_BUTTON
        CEMV_APP_ERROR_FN_UI_LIST_READ_BUTTON = 37,
        /// CEMV_APP_ERROR_FN_UI_LIST_GET_SELECTED_ITEM
        CEMV_APP_ERROR_FN_UI_LIST_GET_SELECTED_ITEM = 38,
        /// CEMV_APP_ERROR_FN_PCI_START_CUSTOM_DISPLAY_MODE
        CEMV_APP_ERROR_FN_PCI_START_CUSTOM_DISPLAY_MODE = 48
    }

    /// <summary>
    /// Types of the EMV state.
    /// </summary>
    public enum CEMV_APP_ERROR_STATE
    {
        /// No error in the state
        CEMV_APP_ERROR_STATE_NONE = 0,
        /// CEMV_APP_ERROR_STATE_SERIAL_COMM
        CEMV_APP_ERROR_STATE_SERIAL_COMM = 1,
        /// CEMV_APP_ERROR_STATE_VALIDATE_COMMAND
        CEMV_APP_ERROR_STATE_VALIDATE_COMMAND = 2,
        /// CEMV_APP_ERROR_STATE_TRANSACTION
        CEMV_APP_ERROR_STATE_TRANSACTION = 3,
        /// CEMV_APP_ERROR_STATE_CANDIDATE_SELECTION
        CEMV_APP_ERROR_STATE_CANDIDATE_SELECTION = 4,
        /// CEMV_APP_ERROR_STATE_DISPLAY_APP_MENU
        CEMV_APP_ERROR_STATE_DISPLAY_APP_MENU = 5,
        /// CEMV_APP_ERROR_STATE_LOAD_CONFIG_GROUP
        CEMV_APP_ERROR_STATE_LOAD_CONFIG_GROUP = 6,
        /// CEMV_APP_ERROR_STATE_CARD_REMOVAL
        CEMV_APP_ERROR_STATE_CARD_REMOVAL = 7,
        /// CEMV_APP_ERROR_STATE_UNKNOWN
        CEMV_APP_ERROR_STATE_UNKNOWN = 255
    }
}
