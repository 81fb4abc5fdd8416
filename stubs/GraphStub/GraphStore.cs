// Part of the Graph stand-in (see Program.cs): the in-memory state and the request handling.
// One generic store does most of it: a collection is a path; GET lists it (paged, with an absolute
// @odata.nextLink), GET /{id} gives one, POST adds with a new id, PATCH merges, DELETE removes.
// Own handlers only where Graph is more than that: tokens, drives, sites by URL, users, messages.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GraphStub
{
    public partial class GraphStore
    {
        private const string GraphHost = "https://graph.microsoft.com";
        /// <summary>
        /// Every listing without its own page size uses 10 per page here, whereas Graph's default
        /// depends on the collection; users, for one, come 100 to a page.
        /// </summary>
        private const int DefaultPageSize = 10;
        // Graph pages a drive folder's children at 200 when no $top is given.
        private const int ChildrenPageSize = 200;

        private readonly object m_objLock = new object();
        private readonly JsonArray m_Tenants;
        private readonly HashSet<string> m_Tokens = new HashSet<string>();
        // Collections by their lower-case path; the same object may stand in several (a drive item in
        // its drive's items and in its parent's children).
        private readonly Dictionary<string, List<JsonObject>> m_Collections = new Dictionary<string, List<JsonObject>>();
        private readonly Dictionary<string, byte[]> m_Contents = new Dictionary<string, byte[]>();
        private readonly Dictionary<string, UploadSession> m_Sessions = new Dictionary<string, UploadSession>();

        public GraphStore(JsonObject tenantFile)
        {
            m_Tenants = tenantFile["tenants"].AsArray();
            foreach (var collection in tenantFile["collections"].AsObject())
            {
                foreach (var node in collection.Value.AsArray())
                {
                    Seed(collection.Key, node.DeepClone().AsObject());
                }
            }
        }

        private void Seed(string collectionPath, JsonObject item)
        {
            var list = Collection(collectionPath);
            item["id"] ??= NewId();
            list.Add(item);
            string itemPath = collectionPath + "/" + item["id"];
            if (item.Remove("drive", out var userDrive))
            {
                SeedDrive(new JsonObject { ["id"] = "drive-" + item["id"], ["name"] = "OneDrive", ["driveType"] = "business", ["owner"] = new JsonObject { ["user"] = new JsonObject { ["id"] = item["id"].ToString() } }, ["items"] = userDrive }, null);
            }
            if (item.Remove("drives", out var siteDrives))
            {
                Collection(itemPath + "/drives");
                foreach (var drive in siteDrives.AsArray())
                {
                    SeedDrive(drive.DeepClone().AsObject(), itemPath + "/drives");
                }
            }
            if (item.Remove("group", out var group))
            {
                Seed("groups", group.AsObject());
                item["_groupId"] = group["id"].ToString();
            }
            if (item["mime"] is JsonValue mime)
            {
                item.Remove("mime");
                item["_mime"] = mime.ToString();
                DescribeMime(item);
            }
        }

        private void SeedDrive(JsonObject drive, string siteDrivesPath)
        {
            drive["id"] ??= NewId();
            var items = drive["items"]?.AsArray() ?? new JsonArray();
            drive.Remove("items");
            Collection("drives").Add(drive);
            if (siteDrivesPath != null)
            {
                Collection(siteDrivesPath).Add(drive);
            }
            string driveId = drive["id"].ToString();
            var root = AddDriveItem(driveId, null, new JsonObject { ["id"] = "root-" + driveId, ["name"] = "root", ["root"] = new JsonObject(), ["folder"] = new JsonObject() });
            SeedDriveItems(driveId, root, items);
        }

        private void SeedDriveItems(string driveId, JsonObject parent, JsonArray items)
        {
            foreach (var node in items)
            {
                var item = node.DeepClone().AsObject();
                item.Remove("children", out var children);
                item.Remove("content", out var text);
                item.Remove("contentBase64", out var base64);
                item.Remove("permissions", out var permissions);
                item.Remove("versions", out var versions);
                if (children != null)
                {
                    item["folder"] = new JsonObject();
                    SeedDriveItems(driveId, AddDriveItem(driveId, parent, item), children.AsArray());
                    continue;
                }
                byte[] content = base64 != null ? Convert.FromBase64String(base64.ToString()) : Encoding.UTF8.GetBytes(text?.ToString() ?? "");
                AddDriveItem(driveId, parent, item);
                SetContent(driveId, item, content);
                string itemPath = $"drives/{driveId}/items/{item["id"]}";
                foreach (var permission in permissions?.AsArray() ?? new JsonArray())
                {
                    Seed(itemPath + "/permissions", permission.DeepClone().AsObject());
                }
                foreach (var version in versions?.AsArray() ?? new JsonArray())
                {
                    var versionItem = version.DeepClone().AsObject();
                    versionItem.Remove("content", out var versionText);
                    byte[] versionContent = Encoding.UTF8.GetBytes(versionText?.ToString() ?? "");
                    versionItem["size"] = versionContent.Length;
                    Seed(itemPath + "/versions", versionItem);
                    m_Contents[$"{driveId}/{item["id"]}/{versionItem["id"]}".ToLowerInvariant()] = versionContent;
                }
            }
        }

        private JsonObject AddDriveItem(string driveId, JsonObject parent, JsonObject item)
        {
            item["id"] ??= NewId();
            item["lastModifiedDateTime"] ??= DateTime.UtcNow.ToString("o");
            item["size"] ??= 0;
            if (item["folder"] != null)
            {
                item["folder"] = new JsonObject { ["childCount"] = 0 };
            }
            item["parentReference"] = parent == null
                ? new JsonObject { ["driveId"] = driveId }
                : new JsonObject { ["driveId"] = driveId, ["id"] = parent["id"].ToString() };
            Collection($"drives/{driveId}/items").Add(item);
            if (parent != null)
            {
                var siblings = Collection($"drives/{driveId}/items/{parent["id"]}/children");
                siblings.Add(item);
                parent["folder"]["childCount"] = siblings.Count;
            }
            return item;
        }

        private void SetContent(string driveId, JsonObject item, byte[] content)
        {
            m_Contents[$"{driveId}/{item["id"]}".ToLowerInvariant()] = content;
            item["size"] = content.Length;
            // Every file's facet gets application/octet-stream whatever its name. Graph instead
            // reports a MIME type that fits the file, such as text/plain for a .txt file.
            item["file"] = new JsonObject { ["mimeType"] = "application/octet-stream" };
            item["lastModifiedDateTime"] = DateTime.UtcNow.ToString("o");
        }

        // Collections by a lower-case key; to-do lists stand under the todo singleton.
        private static string Key(string path)
        {
            return path.ToLowerInvariant().Replace("/todo/lists", "/todolists");
        }

        private List<JsonObject> Collection(string path)
        {
            string key = Key(path);
            if (!m_Collections.TryGetValue(key, out var list))
            {
                list = new List<JsonObject>();
                m_Collections[key] = list;
            }
            return list;
        }

        private static string NewId()
        {
            return Guid.NewGuid().ToString("N");
        }

        // An item of a collection by its id, or by the other names Graph addresses it with.
        private JsonObject Find(string collectionPath, string id)
        {
            if (!m_Collections.TryGetValue(Key(collectionPath), out var list))
            {
                return null;
            }
            return list.FirstOrDefault(item =>
                Same(item["id"], id) || Same(item["userPrincipalName"], id) || Same(item["wellKnownName"], id)
                || (Same(id, "defaultTaskList") && Same(item["wellknownListName"], "defaultList")));
        }

        private static bool Same(object value, string text)
        {
            return value != null && string.Equals(value.ToString(), text, StringComparison.OrdinalIgnoreCase);
        }

        // Walks collection/id/collection/... and gives the collection path and, where the path ends in an id, the item.
        private bool Resolve(string path, out string collectionPath, out JsonObject item)
        {
            var segments = path.Split('/');
            collectionPath = segments[0];
            item = null;
            if (!m_Collections.ContainsKey(Key(collectionPath)))
            {
                return false;
            }
            for (int i = 1; i < segments.Length; i += 2)
            {
                item = Find(collectionPath, segments[i]) ?? FindNested(ref collectionPath, segments[i]);
                if (item == null)
                {
                    return false;
                }
                if (i + 1 < segments.Length)
                {
                    collectionPath = $"{collectionPath}/{item["id"]}/{segments[i + 1]}";
                    item = null;
                }
            }
            return true;
        }

        // Graph addresses a child mail or contact folder, and a subsite, by its own id wherever it stands in the tree.
        private JsonObject FindNested(ref string collectionPath, string id)
        {
            string prefix = Key(collectionPath) + "/";
            if (!Regex.IsMatch(prefix, "(folders|sites)/$"))
            {
                return null;
            }
            foreach (var key in m_Collections.Keys.Where(k => k.StartsWith(prefix) && (k.EndsWith("/childfolders") || k.EndsWith("/sites"))))
            {
                var item = Find(key, id);
                if (item != null)
                {
                    collectionPath = key;
                    return item;
                }
            }
            return null;
        }

        private static JsonObject Output(JsonObject item)
        {
            var copy = item.DeepClone().AsObject();
            foreach (var name in copy.Select(p => p.Key).Where(k => k.StartsWith('_')).ToList())
            {
                copy.Remove(name);
            }
            return copy;
        }

        private sealed class UploadSession
        {
            public string DriveId;
            public JsonObject Parent;
            public string Name;
            public byte[] Content;
            public long Received;
        }

        private sealed class Reply
        {
            public int Status;
            public JsonNode Json;
            public byte[] Bytes;
            public string ContentType;
            public Dictionary<string, string> Headers = new Dictionary<string, string>();

            public static Reply Of(int status, JsonNode json = null) => new Reply { Status = status, Json = json };

            /// <summary>
            /// The innerError here carries only a date, whereas Graph's error bodies also carry
            /// request-id and client-request-id values.
            /// </summary>
            public static Reply Error(int status, string code, string message) => Of(status,
                new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message, ["innerError"] = new JsonObject { ["date"] = DateTime.UtcNow.ToString("s") } } });
        }
    }
}
