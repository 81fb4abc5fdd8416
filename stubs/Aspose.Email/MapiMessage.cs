// Stand-in for Aspose.Email's MAPI message (a paid package no registry here serves): only the members
// that MailOperations reads, filled from the MimeKit message that MailMessage.Load parsed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MimeKit;

namespace Aspose.Email.Mapi
{
    public enum BodyContentType
    {
        PlainText,
        Html
    }

    public enum MapiRecipientType
    {
        MAPI_TO,
        MAPI_CC,
        MAPI_BCC
    }

    public class MapiRecipient
    {
        public MapiRecipientType RecipientType { get; set; }
        public string DisplayName { get; set; }
        public string EmailAddress { get; set; }
    }

    public class MapiAttachment
    {
        public string DisplayName { get; set; }
        public string MimeTag { get; set; }
        public byte[] BinaryData { get; set; }
    }

    public class MapiMessage
    {
        public string Subject { get; set; }
        public string Body { get; set; }
        public string BodyHtml { get; set; }
        public BodyContentType BodyType { get; set; }
        public DateTime DeliveryTime { get; set; }
        public string SenderName { get; set; }
        public string SenderEmailAddress { get; set; }
        public List<MapiRecipient> Recipients { get; } = new List<MapiRecipient>();
        public List<string> Categories { get; } = new List<string>();
        public List<MapiAttachment> Attachments { get; } = new List<MapiAttachment>();

        public static MapiMessage FromMailMessage(MailMessage message)
        {
            MimeMessage mime = message.Mime;
            var sender = mime.From.Mailboxes.FirstOrDefault();
            var mapi = new MapiMessage
            {
                Subject = mime.Subject,
                Body = mime.TextBody,
                BodyHtml = mime.HtmlBody,
                BodyType = mime.HtmlBody != null ? BodyContentType.Html : BodyContentType.PlainText,
                DeliveryTime = mime.Date == DateTimeOffset.MinValue ? DateTime.MinValue : mime.Date.LocalDateTime,
                SenderName = sender?.Name,
                SenderEmailAddress = sender?.Address
            };
            AddRecipients(mapi, mime.To, MapiRecipientType.MAPI_TO);
            AddRecipients(mapi, mime.Cc, MapiRecipientType.MAPI_CC);
            AddRecipients(mapi, mime.Bcc, MapiRecipientType.MAPI_BCC);

            // Outlook writes a message's categories into the Keywords header.
            foreach (var keywords in mime.Headers.Where(h => h.Id == HeaderId.Keywords))
            {
                mapi.Categories.AddRange(keywords.Value.Split(',').Select(k => k.Trim()).Where(k => k.Length > 0));
            }

            foreach (var part in mime.Attachments.OfType<MimePart>())
            {
                using (var content = new MemoryStream())
                {
                    part.Content.DecodeTo(content);
                    mapi.Attachments.Add(new MapiAttachment
                    {
                        DisplayName = part.FileName,
                        MimeTag = part.ContentType.MimeType,
                        BinaryData = content.ToArray()
                    });
                }
            }
            return mapi;
        }

        private static void AddRecipients(MapiMessage mapi, InternetAddressList addresses, MapiRecipientType type)
        {
            foreach (var mailbox in addresses.Mailboxes)
            {
                mapi.Recipients.Add(new MapiRecipient { RecipientType = type, DisplayName = mailbox.Name, EmailAddress = mailbox.Address });
            }
        }
    }
}
