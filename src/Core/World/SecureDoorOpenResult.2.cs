namespace LCDrone.Core.World
{
    /// <summary>
    /// What opening a secure door reported back.
    /// </summary>
    public readonly struct SecureDoorOpenResult
    {
        /// <summary>
        /// Values are made only through Success and Error. A default value skips this constructor
        /// and leaves Message null.
        /// </summary>
        private SecureDoorOpenResult(bool isError, string message)
        {
            IsError = isError;
            // Message is never null when made here.
            Message = message ?? "";
        }

        /// <summary>
        /// True when the message is a refusal to show in red rather than news to show in green.
        /// </summary>
        public bool IsError { get; }
        public string Message { get; }

        public static SecureDoorOpenResult Success(string message) => new SecureDoorOpenResult(false, message);
        public static SecureDoorOpenResult Error(string message) => new SecureDoorOpenResult(true, message);
    }
}
