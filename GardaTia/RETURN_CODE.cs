namespace GardaTia
{
	/// <summary>
	/// Result of every SDK command. The named codes lie above 0xFFFF so that they never meet a
	/// reader's own status, which the modules cast in as (hi << 8) + lo or 0xBB00 + b.
	/// </summary>
	public enum RETURN_CODE
	{
		RETURN_CODE_DO_SUCCESS = 0,
		RETURN_CODE_FAILED = 0x10001,
		RETURN_CODE_ERR_DISCONNECT,
		RETURN_CODE_ERR_TIMEDOUT,
		RETURN_CODE_BUSY,
		RETURN_CODE_COMMAND_UNAVAILABLE,
		RETURN_CODE_MISSING_DLL,
		RETURN_CODE_SDK_BUSY_MSR,
		RETURN_CODE_SDK_BUSY_PINPAD,
		RETURN_CODE_SDK_BUSY_CTLS,
		RETURN_CODE_SDK_BUSY_EMV,
		RETURN_CODE_SDK_BUSY_FIRMWARE_UPDATE,
		INVALID_PARAMETER,
		PARAMETER_ERROR,
		BUFFER_ERROR,
		SEND_COUNT_ERROR,
		STRUCTURED_PACKET_SIZE_ERROR,
		TIMEOUT_WAITING_FOR_RESPONSE,
		GENERAL_ERROR_CODE
	}

	public class errorCode
	{
		/// <summary>
		/// Common.getIDGError puts an IDG status byte here, above every reader NAK code.
		/// </summary>
		public const int IDG_STATUS_BASE = 0x20000;

		public static string getErrorString(RETURN_CODE eCode)
		{
			switch (eCode)
			{
				case RETURN_CODE.RETURN_CODE_DO_SUCCESS:
					return "Success";
				case RETURN_CODE.RETURN_CODE_FAILED:
					return "Failed: the reply is not a valid frame";
				case RETURN_CODE.RETURN_CODE_ERR_DISCONNECT:
					return "No reader is connected";
				case RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT:
					return "Timed out waiting for the reader";
				case RETURN_CODE.RETURN_CODE_BUSY:
					return "Another command is in progress";
				case RETURN_CODE.RETURN_CODE_COMMAND_UNAVAILABLE:
					return "Command not available for this reader";
				case RETURN_CODE.RETURN_CODE_MISSING_DLL:
					return "This reader has no module for the command";
				case RETURN_CODE.RETURN_CODE_SDK_BUSY_MSR:
					return "SDK busy: waiting for a card swipe";
				case RETURN_CODE.RETURN_CODE_SDK_BUSY_PINPAD:
					return "SDK busy: waiting for PIN pad entry";
				case RETURN_CODE.RETURN_CODE_SDK_BUSY_CTLS:
					return "SDK busy: contactless transaction in progress";
				case RETURN_CODE.RETURN_CODE_SDK_BUSY_EMV:
					return "SDK busy: EMV transaction in progress";
				case RETURN_CODE.RETURN_CODE_SDK_BUSY_FIRMWARE_UPDATE:
					return "SDK busy: firmware update in progress";
				case RETURN_CODE.INVALID_PARAMETER:
					return "Invalid parameter";
				case RETURN_CODE.PARAMETER_ERROR:
					return "Parameter out of range";
				case RETURN_CODE.BUFFER_ERROR:
					return "Command buffer error";
				case RETURN_CODE.SEND_COUNT_ERROR:
					return "Unexpected reply from the reader";
				case RETURN_CODE.STRUCTURED_PACKET_SIZE_ERROR:
					return "Command frame could not be built";
				case RETURN_CODE.TIMEOUT_WAITING_FOR_RESPONSE:
					return "No response from the reader";
				case RETURN_CODE.GENERAL_ERROR_CODE:
					return "General error";
			}
			int code = (int)eCode;
			if ((code & ~0xFF) == IDG_STATUS_BASE)
			{
				return string.Format("Reader status 0x{0:X2}", code & 0xFF);
			}
			return string.Format("Reader error 0x{0:X4}", code);
		}
	}
}
