/*
 * Bundles the outcome of a message query: a success flag, the matching messages' ids with creation
 * times, and an error message and exception.
 */
using System;
using System.Collections.Generic;

namespace MOCommunicator
{
    public class MailMessageInfo
    {
        public string? MessageId { get; set; }
        public DateTime CreatedDateTime { get; set; }
    }
    public class MessageOperationResult
    {
        public bool IsSuccess { get; set; }
        /// <summary>
        /// Declared nullable, so callers should check for null before reading entries.
        /// </summary>
        public List<MailMessageInfo>? Data { get; set; }
        public string? ErrorMessage { get; set; }
        public Exception? Exception { get; set; }
    }
}
