namespace L100_pin
{
    internal partial class MilaRex_pin
    {
        /// <summary>
        /// The secure message the prompts end with, as hex: the message id, then the language id.
        /// </summary>
        private static string pin_getSecureMessage(int messageID, int languageID)
        {
            return messageID.ToString("X2") + languageID.ToString("X2");
        }
    }
}
