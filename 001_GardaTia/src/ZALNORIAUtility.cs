namespace GardaTia
{
	/// <summary>
	/// Reports every reader event to the host; check state before using data or card.
	/// </summary>
	public delegate void CallBack(ZALNORIA_DEVICE_Types sender, DeviceState state, byte[] data,
		ZALNORIATransactionData card,
		EMV_Callback emvCallback, RETURN_CODE transactionResultCode);
}
