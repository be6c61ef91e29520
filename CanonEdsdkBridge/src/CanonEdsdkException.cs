using System;
using System.Globalization;

namespace CanonEdsdkBridge
{
    /// <summary>
    /// A failed EDSDK call; the message carries the SDK's error code in hex.
    /// </summary>
    internal sealed class CanonEdsdkException : Exception
    {
        private CanonEdsdkException(string message)
            : base(message)
        {
        }

        public static CanonEdsdkException ForError(uint err, string message)
        {
            return new CanonEdsdkException(string.Format(CultureInfo.InvariantCulture, "{0} (EDSDK error 0x{1:X8})", message, err));
        }
    }
}
