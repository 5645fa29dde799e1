namespace Windows_Receiver_Test.Model
{
    /// <summary>
    /// The steps of the licence-key dialog, from Trail (nothing entered) to the server's answer.
    /// </summary>
    public enum RegistKeyStatus
    {
        Trail,
        KeyInputUserKey,
        UserKeyDecrypted,
        UserKeyDecryptedFail,
        UserKeyAddMac,
        UserKeyAddMacEncrypted,
        ServerKeySuccess,
        ServerKeyFail
    }
}
