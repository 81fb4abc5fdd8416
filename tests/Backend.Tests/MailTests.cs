using MOCommunicator;

namespace Backend.Tests
{
    public class MailTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so no MailOperations is shared between tests.
        /// </summary>
        private readonly MailOperations m_objMail = new MailOperations(Graph.Tokens(), Graph.Logger("mail"), null);

        private string NewFolder(string user, string parentId = null)
        {
            string error = "";
            // A Guid in the name keeps folders from repeated runs and other tests apart.
            string folderId = m_objMail.CreateFolder("Folder " + Guid.NewGuid().ToString("N"), parentId, user, ref error);
            Assert.False(string.IsNullOrEmpty(folderId), error);
            return folderId;
        }

        private Aspose.Email.Mapi.MapiMessage Read(string user, string messageId)
        {
            string error = "";
            var mime = m_objMail.GetMimeContent(user, messageId, ref error);
            // The MIME fetch must succeed before conversion, or the conversion would get no bytes.
            Assert.True(mime.IsSuccess, error);
            return m_objMail.ConvertMimeToMapi(mime.MimeBytes, ref error);
        }

        [Fact]
        public void CopiedMessageKeepsSubjectRecipientsBodyAndAttachment()
        {
            string error = "";
            // Alex's inbox holds exactly one message. Both the principal name and the bare id name
            // the same mailbox.
            var source = Read("alex@test.com", m_objMail.GetMailItemList("alex", "inbox", ref error).Single().MessageId);
            string json = m_objMail.ConvertMapiMsgToJson(source, ref error);
            // The target is a child of a new folder, so creating with a parent id is exercised.
            string folderId = NewFolder("bianca@test.com", NewFolder("bianca@test.com"));

            string newId = m_objMail.CreateMail(json, folderId, "bianca@test.com", ref error);

            Assert.False(string.IsNullOrEmpty(newId), error);
            var copy = Read("bianca", m_objMail.GetMessages("bianca", folderId, ref error).Data.Single().MessageId);
            Assert.Equal("Budget with sheet", copy.Subject);
            // The copy's sender is the mailbox it was created in.
            Assert.Equal("bianca@test.com", copy.SenderEmailAddress);
            Assert.Equal(new[] { "MAPI_TO alex@test.com", "MAPI_CC carl@test.com" }, copy.Recipients.Select(r => $"{r.RecipientType} {r.EmailAddress}"));
            Assert.Equal("The budget sheet is attached.", copy.Body.Trim());
            Assert.Equal(new[] { "sheet.bin", "notes.txt" }, copy.Attachments.Select(a => a.DisplayName));
            // The first attachment is 768 bytes running 0 to 255 three times, so any dropped or
            // reordered block shows.
            Assert.Equal(Enumerable.Range(0, 768).Select(i => (byte)(i % 256)), copy.Attachments[0].BinaryData);
            // The CRLF line endings must survive byte for byte.
            Assert.Equal("Line one\r\nLine two\r\nLine three\r\nThe end.\r\n"u8.ToArray(), copy.Attachments[1].BinaryData);
            // The comparison is in UTC, so the machine's time zone does not matter.
            Assert.Equal(new DateTime(2026, 11, 3, 10, 0, 0, DateTimeKind.Utc), copy.DeliveryTime.ToUniversalTime());
        }

        [Fact]
        public void UploadedMessagesAreListedAcrossEveryPage()
        {
            string error = "";
            var message = Read("alex", "alex-budget");
            string folderId = NewFolder("carl", NewFolder("carl"));

            for (int i = 0; i < 12; i++)
            {
                Assert.True(m_objMail.UploadMsg(message, folderId, "carl", ref error), error);
            }

            var byFolder = m_objMail.GetMessages("carl", folderId, ref error);
            Assert.True(byFolder.IsSuccess, error);
            // Twelve distinct ids show that each upload of the same message makes a new item.
            Assert.Equal(12, byFolder.Data.Select(m => m.MessageId).Distinct().Count());
            Assert.Equal(12, m_objMail.GetMessages("carl", ref error, $"carl/mailFolders/{folderId}").Data.Count);
            // The whole mailbox lists the same ids in the same order, so carl must hold no other
            // messages when this runs.
            Assert.Equal(byFolder.Data.Select(m => m.MessageId), m_objMail.GetMessages("carl", ref error, "carl").Data.Select(m => m.MessageId));
            Assert.Equal(12, m_objMail.GetMailItemList("carl", folderId, ref error).Count);
            Assert.Equal("Budget with sheet", Read("carl", byFolder.Data[11].MessageId).Subject);
        }

        [Fact]
        public void CreateFolderRefusesEmptyNameOrUser()
        {
            string error = "";
            // A name of only whitespace counts as empty. The result is "", not null, and error
            // names the field.
            Assert.Equal("", m_objMail.CreateFolder(" ", null, "alex", ref error));
            Assert.Contains("name", error);
            error = "";
            Assert.Equal("", m_objMail.CreateFolder("Reports", null, "", ref error));
            Assert.Contains("UserId", error);
        }

        [Fact]
        public void GetMailFoldersFollowsEveryPage()
        {
            string error = "";
            string parentId = NewFolder("alex");
            // 53 children are created, and they must come back in creation order with nothing lost
            // between pages.
            var created = Enumerable.Range(0, 53).Select(_ => NewFolder("alex", parentId)).ToList();

            var children = m_objMail.GetMailFolders(ref error, "alex", parentId);

            Assert.Equal(created, children.Select(f => f.id));
            Assert.Contains(m_objMail.GetMailFolders(ref error, "alex"), f => f.id == parentId);
        }
    }
}
