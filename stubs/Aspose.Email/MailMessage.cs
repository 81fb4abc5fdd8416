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

// Namespaces that the project imports and uses nothing of.
namespace Aspose.Email.Mime { internal class Unused { } }
namespace Aspose.Email.Mail { internal class Unused { } }
namespace Aspose.Email.PopEmail { internal class Unused { } }
namespace Aspose.Email.Live.Demos.UI.Models { internal class Unused { } }
