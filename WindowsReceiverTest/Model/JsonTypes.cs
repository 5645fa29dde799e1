namespace Windows_Receiver_Test.Model
{
    public class JsonTypes
    {
        /// <summary>
        /// The licence data in a decrypted key and in the licence server's answer.
        /// </summary>
        public class _LicenseData
        {
            public string mac { get; set; }
            public bool isSuccess { get; set; }
            public string data { get; set; }
            public string message { get; set; }
        }
    }
}
