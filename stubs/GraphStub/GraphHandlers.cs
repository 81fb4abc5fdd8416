// Part of the Graph stand-in (see Program.cs): routing, the generic store's verbs and the own handlers.
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.WebUtilities;
using MimeKit;

namespace GraphStub
{
    public partial class GraphStore
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase;
        private static readonly System.Text.Json.JsonSerializerOptions JsonOutput = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public async Task Handle(HttpContext context)
        {
            var request = context.Request;
            using var buffer = new MemoryStream();
            await request.Body.CopyToAsync(buffer);
            Reply reply;
            lock (m_objLock)
            {
                reply = Route(request, buffer.ToArray());
            }
            context.Response.StatusCode = reply.Status;
            foreach (var header in reply.Headers)
            {
                context.Response.Headers[header.Key] = header.Value;
            }
            if (reply.Json != null)
            {
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(reply.Json.ToJsonString(JsonOutput));
            }
            else if (reply.Bytes != null)
            {
                context.Response.ContentType = reply.ContentType ?? "application/octet-stream";
                await context.Response.Body.WriteAsync(reply.Bytes);
            }
        }

        private Reply Route(HttpRequest request, byte[] body)
        {
            string path = request.Path.Value.Trim('/');
            if (string.Equals(path, "generate_204", StringComparison.OrdinalIgnoreCase))
            {
                return Reply.Of(204);
            }
            var match = Regex.Match(path, @"^([^/]+)/oauth2/v2\.0/token$", Options);
            if (match.Success && request.Method == "POST")
            {
                return Token(match.Groups[1].Value, QueryHelpers.ParseQuery(Encoding.UTF8.GetString(body)));
            }
            match = Regex.Match(path, @"^download/(.+)$", Options);
            if (match.Success && m_Contents.TryGetValue(match.Groups[1].Value.ToLowerInvariant(), out var download))
            {
                return Content(download, request);
            }
            match = Regex.Match(path, @"^upload/([^/]+)$", Options);
            if (match.Success && request.Method == "PUT")
            {
                return UploadChunk(match.Groups[1].Value, request, body);
            }
            match = Regex.Match(path, @"^(v1\.0|beta)/(.+)$", Options);
            if (!match.Success)
            {
                return Reply.Error(404, "UnknownPath", $"Resource '{path}' does not exist.");
            }
            string authorization = request.Headers.Authorization.ToString();
            // Here only the token's presence in m_Tokens is checked. This check reads no expiry,
            // although the token reply states 3599 seconds, and no application permissions, which
            // Graph checks on each call and answers with 403 when they are missing.
            if (!authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || !m_Tokens.Contains(authorization.Substring(7).Trim()))
            {
                return Reply.Error(401, "InvalidAuthenticationToken", "Access token is empty or invalid.");
            }
            return Graph(match.Groups[1].Value.ToLowerInvariant(), match.Groups[2].Value.Replace("/todo/lists", "/todoLists", StringComparison.OrdinalIgnoreCase), request, body);
        }

        private Reply Token(string tenantId, Dictionary<string, Microsoft.Extensions.Primitives.StringValues> form)
        {
            var tenant = m_Tenants.FirstOrDefault(t => Same(t["id"], tenantId) || Same(t["domain"], tenantId));
            if (tenant == null)
            {
                return AuthError(400, "invalid_request", $"AADSTS90002: Tenant '{tenantId}' not found.");
            }
            // Only the client-credentials grant is accepted here, and the scope field that the
            // Microsoft identity platform requires for that grant is never read. The real endpoint
            // also serves other grants, such as authorization code.
            if (!form.TryGetValue("grant_type", out var grant) || grant != "client_credentials")
            {
                return AuthError(400, "unsupported_grant_type", "AADSTS70003: The app requested an unsupported grant type.");
            }
            form.TryGetValue("client_id", out var clientId);
            form.TryGetValue("client_secret", out var secret);
            var app = tenant["apps"].AsArray().FirstOrDefault(a => Same(a["clientId"], clientId));
            if (app == null)
            {
                return AuthError(400, "unauthorized_client", $"AADSTS700016: Application with identifier '{clientId}' was not found in the directory.");
            }
            if (app["clientSecret"]?.ToString() != secret.ToString())
            {
                return AuthError(401, "invalid_client", "AADSTS7000215: Invalid client secret provided.");
            }
            // The token is two concatenated NewId values, not a signed JWT such as the identity
            // platform issues, so no claims or roles can be read from it.
            string token = NewId() + NewId();
            m_Tokens.Add(token);
            return Reply.Of(200, new JsonObject { ["token_type"] = "Bearer", ["expires_in"] = 3599, ["ext_expires_in"] = 3599, ["access_token"] = token });
        }

        private static Reply AuthError(int status, string error, string description)
        {
            return Reply.Of(status, new JsonObject { ["error"] = error, ["error_description"] = description });
        }

        private Reply Graph(string version, string path, HttpRequest request, byte[] body)
        {
            string method = request.Method;
            // A site addressed by its URL: sites/{host}:{path}[:/rest]
            var match = Regex.Match(path, @"^sites/([^/:]+):(/[^:]*?)(?::(/.*)?)?$", Options);
            if (match.Success)
            {
                var site = m_Collections.Where(c => Regex.IsMatch(c.Key, @"^sites(/[^/]+/sites)*$")).SelectMany(c => c.Value)
                    .FirstOrDefault(s => Uri.TryCreate(s["webUrl"]?.ToString(), UriKind.Absolute, out var url)
                        && Same(url.Host, match.Groups[1].Value) && Same(url.AbsolutePath.TrimEnd('/'), match.Groups[2].Value.TrimEnd('/')));
                if (site == null)
                {
                    return Reply.Error(404, "itemNotFound", "Requested site could not be found");
                }
                string rest = match.Groups[3].Value;
                if (Same(rest, "/group"))
                {
                    var group = site["_groupId"] == null ? null : Find("groups", site["_groupId"].ToString());
                    return group == null
                        ? Reply.Error(400, "invalidRequest", "Resource not found for the segment 'group'.")
                        : Reply.Of(200, Output(group));
                }
                path = $"sites/{site["id"]}{rest}";
            }
            match = Regex.Match(path, @"^users/([^/]+)/drive(/.*)?$", Options);
            if (match.Success)
            {
                var user = Find("users", match.Groups[1].Value);
                var drive = user == null ? null : Collection("drives").FirstOrDefault(d => Same(d["owner"]?["user"]?["id"], user["id"].ToString()));
                if (drive == null)
                {
                    return Reply.Error(404, "itemNotFound", "The user's drive could not be found.");
                }
                path = $"drives/{drive["id"]}{match.Groups[2].Value}";
            }
            path = Regex.Replace(path, @"^sites/[^/]+/drives/([^/]+)/(.+)$", "drives/$1/$2", Options);
            path = Regex.Replace(path, @"^drives/([^/]+)/(?:items/)?root(?=$|/|:)", "drives/$1/items/root-$1", Options);

            // A drive item addressed by a path below another: items/{parent}:/{a/b}:[/action]
            match = Regex.Match(path, @"^drives/([^/]+)/items/([^/:]+):/([^:]+):?(/.*)?$", Options);
            if (match.Success)
            {
                string driveId = match.Groups[1].Value;
                string action = match.Groups[4].Value.Trim('/');
                var names = match.Groups[3].Value.Split('/', StringSplitOptions.RemoveEmptyEntries);
                var parent = Find($"drives/{driveId}/items", match.Groups[2].Value);
                for (int i = 0; parent != null && i < names.Length - 1; i++)
                {
                    parent = Child(driveId, parent, names[i]);
                }
                if (parent == null)
                {
                    return Reply.Error(404, "itemNotFound", "The resource could not be found.");
                }
                string name = names[^1];
                var item = Child(driveId, parent, name);
                // A PUT of content is taken here at any size, unlike Graph, whose simple upload
                // has a size limit above which an upload session is required.
                if (Same(action, "content") && method == "PUT")
                {
                    bool created = item == null;
                    item ??= AddDriveItem(driveId, parent, new JsonObject { ["name"] = name });
                    SetContent(driveId, item, body);
                    return Reply.Of(created ? 201 : 200, Output(item));
                }
                if (Same(action, "createUploadSession") && method == "POST")
                {
                    string sessionId = NewId();
                    m_Sessions[sessionId] = new UploadSession { DriveId = driveId, Parent = parent, Name = name };
                    return Reply.Of(200, new JsonObject
                    {
                        ["uploadUrl"] = $"{GraphHost}/upload/{sessionId}",
                        ["expirationDateTime"] = DateTime.UtcNow.AddDays(1).ToString("o"),
                        ["nextExpectedRanges"] = new JsonArray("0-")
                    });
                }
                if (item == null)
                {
                    return Reply.Error(404, "itemNotFound", "The resource could not be found.");
                }
                path = $"drives/{driveId}/items/{item["id"]}" + match.Groups[4].Value;
            }

            match = Regex.Match(path, @"^drives/([^/]+)/items/([^/]+)(?:/(children|content|invite|versions/([^/]+)/content))?$", Options);
            var driveItem = match.Success ? Find($"drives/{match.Groups[1].Value}/items", match.Groups[2].Value) : null;
            if (driveItem != null)
            {
                var reply = DriveItem(match.Groups[1].Value, driveItem, match.Groups[3].Value, match.Groups[4].Value, version, path, request, body);
                if (reply != null)
                {
                    return reply;
                }
            }

            if (Same(path, "users") && method == "POST")
            {
                var user = JsonNode.Parse(body).AsObject();
                foreach (var required in new[] { "accountEnabled", "displayName", "mailNickname", "userPrincipalName", "passwordProfile" })
                {
                    if (user[required] == null)
                    {
                        return Reply.Error(400, "Request_BadRequest", $"Invalid value specified for property '{required}' of resource 'User'.");
                    }
                }
                user.Remove("passwordProfile");
                Seed("users", user);
                return Reply.Of(201, Output(user));
            }

            match = Regex.Match(path, @"^users/([^/]+)/messages$", Options);
            if (match.Success && method == "GET")
            {
                return List(version, path, request, Messages(match.Groups[1].Value).ToList());
            }
            match = Regex.Match(path, @"^users/([^/]+)/messages/([^/]+)(/\$value)?$", Options);
            if (match.Success && method == "GET")
            {
                var message = Messages(match.Groups[1].Value).FirstOrDefault(m => Same(m["id"], match.Groups[2].Value));
                if (message == null)
                {
                    return Reply.Error(404, "ErrorItemNotFound", "The specified object was not found in the store.");
                }
                return match.Groups[3].Success
                    ? new Reply { Status = 200, Bytes = MimeOf(message), ContentType = "message/rfc822" }
                    : Reply.Of(200, Output(message));
            }

            return Generic(version, path, request, body);
        }

        // Every message of a user's mail folders, child folders included.
        private IEnumerable<JsonObject> Messages(string userId)
        {
            var user = Find("users", userId);
            string prefix = $"users/{user?["id"]}/mailfolders/".ToLowerInvariant();
            return m_Collections.Where(c => c.Key.StartsWith(prefix) && c.Key.EndsWith("/messages")).SelectMany(c => c.Value);
        }

        private Reply DriveItem(string driveId, JsonObject item, string part, string versionId, string version, string path, HttpRequest request, byte[] body)
        {
            string method = request.Method;
            string key = $"{driveId}/{item["id"]}".ToLowerInvariant();
            if (Same(part, "children") && method == "POST")
            {
                var folder = JsonNode.Parse(body).AsObject();
                // The conflict-behavior annotation is removed before AddDriveItem sees it, so the
                // fail, replace or rename choice that Graph applies on a name clash is not taken
                // from it here.
                folder.Remove("@microsoft.graph.conflictBehavior");
                return Reply.Of(201, Output(AddDriveItem(driveId, item, folder)));
            }
            if (Same(part, "content") && method == "GET" && m_Contents.TryGetValue(key, out var content))
            {
                return Content(content, request);
            }
            if (Same(part, "content") && method == "PUT")
            {
                SetContent(driveId, item, body);
                return Reply.Of(200, Output(item));
            }
            if (versionId.Length > 0 && method == "GET" && m_Contents.TryGetValue($"{key}/{versionId}".ToLowerInvariant(), out var versionContent))
            {
                return Content(versionContent, request);
            }
            if (Same(part, "invite") && method == "POST")
            {
                var invite = JsonNode.Parse(body).AsObject();
                var granted = new JsonArray();
                foreach (var recipient in invite["recipients"].AsArray())
                {
                    string email = recipient["email"].ToString();
                    var permission = new JsonObject
                    {
                        ["roles"] = invite["roles"].DeepClone(),
                        ["grantedToV2"] = new JsonObject { ["user"] = new JsonObject { ["email"] = email, ["displayName"] = email } }
                    };
                    Seed($"drives/{driveId}/items/{item["id"]}/permissions", permission);
                    granted.Add(Output(permission));
                }
                return Reply.Of(200, new JsonObject { ["value"] = granted });
            }
            if (part.Length == 0 && method == "GET")
            {
                var output = Output(item);
                if (item["file"] != null)
                {
                    output["@microsoft.graph.downloadUrl"] = $"{GraphHost}/download/{key}";
                }
                return Reply.Of(200, output);
            }
            return null;
        }

        private JsonObject Child(string driveId, JsonObject parent, string name)
        {
            return Collection($"drives/{driveId}/items/{parent["id"]}/children").FirstOrDefault(c => Same(c["name"], name));
        }

        private static Reply Content(byte[] content, HttpRequest request)
        {
            var range = Regex.Match(request.Headers.Range.ToString(), @"bytes=(\d+)-(\d*)");
            if (!range.Success)
            {
                return new Reply { Status = 200, Bytes = content };
            }
            long start = long.Parse(range.Groups[1].Value);
            long end = range.Groups[2].Length > 0 ? Math.Min(long.Parse(range.Groups[2].Value), content.Length - 1) : content.Length - 1;
            if (start >= content.Length || end < start)
            {
                return Reply.Error(416, "invalidRange", "The requested range is not satisfiable.");
            }
            var reply = new Reply { Status = 206, Bytes = content[(int)start..(int)(end + 1)] };
            reply.Headers["Content-Range"] = $"bytes {start}-{end}/{content.Length}";
            return reply;
        }

        private Reply UploadChunk(string sessionId, HttpRequest request, byte[] body)
        {
            var range = Regex.Match(request.Headers.ContentRange.ToString(), @"bytes (\d+)-(\d+)/(\d+)");
            if (!m_Sessions.TryGetValue(sessionId, out var session))
            {
                return Reply.Error(404, "itemNotFound", "The upload session was not found.");
            }
            long start = range.Success ? long.Parse(range.Groups[1].Value) : -1;
            long end = range.Success ? long.Parse(range.Groups[2].Value) : -1;
            // Chunks of any size are accepted here, in any order. Graph requires every chunk but
            // the last to be a multiple of 320 KiB and requires consecutive ranges.
            if (!range.Success || end - start + 1 != body.Length || end >= long.Parse(range.Groups[3].Value))
            {
                return Reply.Error(400, "invalidRequest", "The Content-Range header does not match the request body.");
            }
            session.Content ??= new byte[long.Parse(range.Groups[3].Value)];
            body.CopyTo(session.Content, start);
            session.Received += body.Length;
            if (session.Received < session.Content.Length)
            {
                return Reply.Of(202, new JsonObject
                {
                    ["expirationDateTime"] = DateTime.UtcNow.AddDays(1).ToString("o"),
                    ["nextExpectedRanges"] = new JsonArray($"{end + 1}-")
                });
            }
            m_Sessions.Remove(sessionId);
            var item = Child(session.DriveId, session.Parent, session.Name)
                ?? AddDriveItem(session.DriveId, session.Parent, new JsonObject { ["name"] = session.Name });
            SetContent(session.DriveId, item, session.Content);
            return Reply.Of(201, Output(item));
        }

        private Reply Generic(string version, string path, HttpRequest request, byte[] body)
        {
            if (!Resolve(path, out string collectionPath, out var item))
            {
                return Reply.Error(404, "itemNotFound", $"Resource '{path}' does not exist or one of its queried reference-property objects are not present.");
            }
            switch (request.Method)
            {
                case "GET":
                    return item != null ? Reply.Of(200, Select(Output(item), request)) : List(version, collectionPath, request);
                case "POST" when item == null:
                    var added = JsonNode.Parse(body).AsObject();
                    added.Remove("id");
                    if (collectionPath.EndsWith("/messages", StringComparison.OrdinalIgnoreCase))
                    {
                        DescribeNewMessage(added, collectionPath);
                    }
                    Seed(collectionPath, added);
                    return Reply.Of(201, Output(added));
                case "PATCH" when item != null:
                    foreach (var property in JsonNode.Parse(body).AsObject())
                    {
                        item[property.Key] = property.Value?.DeepClone();
                    }
                    return Reply.Of(200, Output(item));
                case "DELETE" when item != null:
                    Collection(collectionPath).Remove(item);
                    return Reply.Of(204);
                default:
                    return Reply.Error(405, "methodNotAllowed", $"{request.Method} is not allowed on '{path}'.");
            }
        }

        private Reply List(string version, string collectionPath, HttpRequest request, List<JsonObject> list = null)
        {
            list ??= Collection(collectionPath);
            // Of the query options, only $top, $skip and $select are read on this path. $filter,
            // $orderby and $expand leave the list as stored, whereas Graph applies them.
            int top = int.TryParse(request.Query["$top"], out int t) && t > 0 ? t
                : collectionPath.EndsWith("/children", StringComparison.OrdinalIgnoreCase) ? ChildrenPageSize : DefaultPageSize;
            int skip = int.TryParse(request.Query["$skip"], out int s) && s > 0 ? s : 0;
            var page = new JsonArray(list.Skip(skip).Take(top).Select(i => (JsonNode)Select(Output(i), request)).ToArray());
            var result = new JsonObject
            {
                ["@odata.context"] = $"{GraphHost}/{version}/$metadata#{collectionPath}",
                ["value"] = page
            };
            if (skip + top < list.Count)
            {
                var query = request.Query.Where(q => q.Key != "$skip").Select(q => q.Key + "=" + Uri.EscapeDataString(q.Value.ToString()));
                result["@odata.nextLink"] = $"{GraphHost}{request.Path.ToUriComponent()}?{string.Join("&", query.Append("$skip=" + (skip + top)))}";
            }
            return Reply.Of(200, result);
        }

        private static JsonObject Select(JsonObject item, HttpRequest request)
        {
            string select = request.Query["$select"].ToString();
            if (select.Length == 0 || select == "*")
            {
                return item;
            }
            var wanted = select.Split(',').Select(w => w.Trim()).Append("id").ToList();
            foreach (var name in item.Select(p => p.Key).Where(k => !k.StartsWith('@') && !wanted.Any(w => Same(w, k))).ToList())
            {
                item.Remove(name);
            }
            return item;
        }

        // A message created through Graph gets the fields that the server sets.
        private static void DescribeNewMessage(JsonObject message, string collectionPath)
        {
            string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            message["createdDateTime"] = now;
            message["lastModifiedDateTime"] = now;
            message["sentDateTime"] ??= now;
            message["receivedDateTime"] ??= message["sentDateTime"].DeepClone();
            message["parentFolderId"] = collectionPath.Split('/')[^2];
            message["hasAttachments"] = message["attachments"] is JsonArray attachments && attachments.Count > 0;
        }

        // A message held in the tenant file as MIME is listed with the fields parsed from it.
        private static void DescribeMime(JsonObject message)
        {
            var mime = MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(message["_mime"].ToString())));
            string date = mime.Date.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ");
            message["subject"] = mime.Subject;
            message["createdDateTime"] = date;
            message["sentDateTime"] = date;
            message["receivedDateTime"] = date;
            message["hasAttachments"] = mime.Attachments.Any();
            var from = mime.From.Mailboxes.FirstOrDefault();
            if (from != null)
            {
                message["from"] = new JsonObject { ["emailAddress"] = new JsonObject { ["name"] = from.Name, ["address"] = from.Address } };
            }
            message["toRecipients"] = new JsonArray(mime.To.Mailboxes.Select(m => (JsonNode)new JsonObject { ["emailAddress"] = new JsonObject { ["name"] = m.Name, ["address"] = m.Address } }).ToArray());
        }

        // The MIME of a message: as held, or rendered from its Graph JSON.
        private static byte[] MimeOf(JsonObject message)
        {
            if (message["_mime"] != null)
            {
                return Encoding.UTF8.GetBytes(message["_mime"].ToString());
            }
            var mime = new MimeMessage { Subject = message["subject"]?.ToString() ?? "" };
            AddAddresses(mime.From, message["from"] is JsonObject from ? new JsonArray(from.DeepClone()) : null);
            AddAddresses(mime.To, message["toRecipients"]?.AsArray());
            AddAddresses(mime.Cc, message["ccRecipients"]?.AsArray());
            AddAddresses(mime.Bcc, message["bccRecipients"]?.AsArray());
            if (DateTimeOffset.TryParse(message["sentDateTime"]?.ToString(), out var sent))
            {
                mime.Date = sent;
            }
            if (message["categories"] is JsonArray categories && categories.Count > 0)
            {
                mime.Headers.Add(HeaderId.Keywords, string.Join(", ", categories.Select(c => c.ToString())));
            }
            var builder = new BodyBuilder();
            string content = message["body"]?["content"]?.ToString() ?? "";
            if (Same(message["body"]?["contentType"], "html"))
            {
                builder.HtmlBody = content;
            }
            else
            {
                builder.TextBody = content;
            }
            foreach (var attachment in message["attachments"]?.AsArray() ?? new JsonArray())
            {
                var part = (MimePart)builder.Attachments.Add(attachment["name"]?.ToString() ?? "attachment", Convert.FromBase64String(attachment["contentBytes"].ToString()),
                    ContentType.Parse(attachment["contentType"]?.ToString() ?? "application/octet-stream"));
                part.ContentTransferEncoding = ContentEncoding.Base64;
            }
            mime.Body = builder.ToMessageBody();
            using var output = new MemoryStream();
            mime.WriteTo(new FormatOptions { NewLineFormat = NewLineFormat.Dos }, output);
            return output.ToArray();
        }

        private static void AddAddresses(InternetAddressList list, JsonArray recipients)
        {
            foreach (var recipient in recipients ?? new JsonArray())
            {
                string address = recipient?["emailAddress"]?["address"]?.ToString();
                if (!string.IsNullOrEmpty(address))
                {
                    list.Add(new MailboxAddress(recipient["emailAddress"]["name"]?.ToString() ?? "", address));
                }
            }
        }
    }
}
