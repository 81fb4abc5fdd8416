// Stand-in for Aspose.Email (a paid package no registry here serves): only the members that
// MailOperations calls. The MIME parsing is handed on to MimeKit.
using System.IO;
using MimeKit;

namespace Aspose.Email
{
    public class MailMessage
    {
        internal MimeMessage Mime { get; private set; }

        public static MailMessage Load(Stream stream)
        {
            return new MailMessage { Mime = MimeMessage.Load(stream) };
        }
    }
}
