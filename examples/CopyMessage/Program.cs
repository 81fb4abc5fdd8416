// Example of the library's mail calls: copies the first message of one user's Inbox, attachments
// included, into a new folder of another user, then prints the new folder's messages.
// Against the Graph stand-in: bash stubs/with-graph.sh stubs/sample-tenant.json dotnet run --project examples/CopyMessage
using CommonAPI;
using MOCommunicator;

string source = args.Length > 0 ? args[0] : "adele@contoso.com";
string target = args.Length > 1 ? args[1] : "megan@contoso.com";
var logger = new LogGenerator("CopyMessage", "example");
var mail = new MailOperations(new TokkenHandler("contoso-tenant", "backend-app", "backend-secret", logger), logger, null);
string error = "";

var inbox = mail.GetMailFolders(ref error, source).First(f => f.displayName == "Inbox");
var message = mail.GetMessages(source, inbox.id, ref error).Data.First();
var mime = mail.GetMimeContent(source, message.MessageId, ref error);
var mapi = mail.ConvertMimeToMapi(mime.MimeBytes, ref error);
string json = mail.ConvertMapiMsgToJson(mapi, ref error);
string folderId = mail.CreateFolder("Copied " + DateTime.Now.ToString("yyyyMMdd_HHmmss"), null, target, ref error);
string newId = mail.CreateMail(json, folderId, target, ref error);
Console.WriteLine($"Copied \"{mapi.Subject}\" from {source} into {target}'s folder {folderId} as {newId}");

foreach (var copied in mail.GetMessages(target, folderId, ref error).Data)
{
    var copy = mail.ConvertMimeToMapi(mail.GetMimeContent(target, copied.MessageId, ref error).MimeBytes, ref error);
    Console.WriteLine($"- {copy.Subject} from {copy.SenderEmailAddress} to {string.Join(", ", copy.Recipients.Select(r => r.EmailAddress))}, "
        + $"attachments: {string.Join(", ", copy.Attachments.Select(a => $"{a.DisplayName} ({a.BinaryData.Length} bytes)"))}");
}
