/*
 * Pairs a success flag with raw MIME bytes, an error message and the exception behind it.
 */
using System;

namespace MOCommunicator
{
    public class MimeOperationResult
    {
        public bool IsSuccess { get; set; }
        public byte[] MimeBytes { get; set; }
        public string ErrorMessage { get; set; }
        public Exception Exception { get; set; }
    }
}
