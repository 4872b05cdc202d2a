using System;
using System.Runtime.InteropServices;

namespace GardaTia
{
	/// <summary>
	/// Reader models; each value fits in one byte, as the connect callback sends it.
	/// </summary>
	public enum ZALNORIA_DEVICE_Types
	{
		ZALNORIA_DEVICE_NONE = 0,
		ZALNORIA_DEVICE_BTPAY,
		ZALNORIA_DEVICE_BTMAG,
		ZALNORIA_DEVICE_UNIPAY,
		ZALNORIA_DEVICE_UNIPAYIII,
		ZALNORIA_DEVICE_VP4880,
		ZALNORIA_DEVICE_PISCES,
		ZALNORIA_DEVICE_UNIPAYI_V,
		ZALNORIA_DEVICE_UNIMAG,
		ZALNORIA_DEVICE_SPECTRUM_PRO,
		ZALNORIA_DEVICE_MINISMARTII,
		ZALNORIA_DEVICE_AUGUSTA,
		ZALNORIA_DEVICE_AUGUSTA_KB,
		ZALNORIA_DEVICE_KIOSKIII,
		ZALNORIA_DEVICE_CM100,
		ZALNORIA_DEVICE_VENDI,
		ZALNORIA_DEVICE_L100,
		ZALNORIA_DEVICE_VENDIII
	}

	public class ZALNORIATransactionData
	{
		public EMV_RESULT_CODE emv_resultCode;
		public EVENT_NOTIFICATION_Types Notification;
	}

	/// <summary>
	/// One EMV callback frame as parserEMVCallback reads it.
	/// </summary>
	public class EMV_Callback
	{
		public EMV_CALLBACK_TYPE callbackType;
		public EMV_LCD_DISPLAY_MODE lcd_displayMode;
		public int lcd_entryTimeout;
		public int lcd_entryTimeoutMinor;
		public byte[] language;
		public byte[] lcd_messages;
		public ushort lcd_backlightTimeout;
		public bool maskEntry;
		public EMV_PIN_MODE pin_pinMode;
		public byte[] pin_KSN;
		public byte[] pin_truncatedPAN;
		public int pin_entryStartTimeout;
		public int pin_entryInterval;
	}

	/// <summary>
	/// What the native callback receives; card and emvCallback are GCHandle pointers.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct Parameters
	{
		public int sender;
		public int state;
		public IntPtr data;
		public int dataSize;
		public IntPtr card;
		public IntPtr emvCallback;
		public int transactionResultCode;
	}
}
