namespace GardaTia
{
	/// <summary>
	/// Reports every reader event to the host; check state before using data or card.
	/// </summary>
	public delegate void CallBack(ZALNORIA_DEVICE_Types sender, DeviceState state, byte[] data,
		ZALNORIATransactionData card,
		EMV_Callback emvCallback, RETURN_CODE transactionResultCode);

	/// <summary>
	/// The native (C++) form of CallBack, set through setCallback(IntPtr, context).
	/// </summary>
	[System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
	public delegate void MFCCallBack(Parameters param);
}
