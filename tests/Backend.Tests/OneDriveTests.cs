using CommonAPI;
using MOCommunicator;

namespace Backend.Tests
{
    public class OneDriveTests
    {
        private readonly OneDriveOperations m_objDrive;

        public OneDriveTests()
        {
            var logger = Graph.Logger("onedrive");
            // This writes Data/onedrive/ExecutionStatus.xml as Running under the current directory
            // before operations start.
            m_objDrive = new OneDriveOperations(Graph.Tokens(logger), logger, Graph.Status("onedrive", StatusEnum.Running));
        }

        private byte[] Read(string user, OneDriveOperations.ItemDetails item)
        {
            string error = "";
            // The byte range is inclusive, so 0 to Size-1 reads the whole file. For size 1000 that
            // is bytes 0 to 999.
            return m_objDrive.GetBytesFromFile(user, item.Id, item.Size, 0, item.Size - 1, ref error);
        }

        [Fact]
        public void UploadedFilesReadBackEqual()
        {
            string error = "";
            var small = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();
            // 300000 bytes in 128 KiB chunks give 131072 + 131072 + 37856, which is three chunks
            // with a short last one.
            var large = Enumerable.Range(0, 300000).Select(i => (byte)(i * 13 + 1)).ToArray();
            string folderId = m_objDrive.CreateFolder("Uploads " + Guid.NewGuid().ToString("N"), null, "carl", ref error);
            // An empty parent id lists the drive root.
            Assert.Contains(m_objDrive.GetItems("", "carl", ref error), i => i.Id == folderId && !i.isFile);

            string smallId = m_objDrive.UploadFileWithoutChunk(folderId, "carl", "small file.bin", small, ref error);
            string uploadUrl = m_objDrive.GetUploadSession("large.bin", folderId, "carl", ref error);
            var results = new List<UploadResult>();
            for (int start = 0; start < large.Length; start += 128 * 1024)
            {
                // End is inclusive, hence the -1. The slice end + 1 is exclusive.
                int end = Math.Min(start + 128 * 1024, large.Length) - 1;
                results.Add(m_objDrive.UploadFileChunk(folderId, uploadUrl, "carl", large.Length, start, end, large[start..(end + 1)], ref error));
            }

            Assert.False(string.IsNullOrEmpty(smallId), error);
            Assert.Equal(3, results.Count);
            Assert.All(results, r => Assert.True(r.IsUploaded));
            // Only the chunk that completes the upload returns a file id. Earlier chunks return
            // null.
            Assert.Null(results[0].FileId);
            var items = m_objDrive.GetItems(folderId, "carl", ref error);
            // The folder lists items in upload order.
            Assert.Equal(new[] { "small file.bin", "large.bin" }, items.Select(i => i.Name));
            Assert.Equal(smallId, items[0].Id);
            Assert.Equal(results[2].FileId, items[1].Id);
            Assert.Equal(small, Read("carl", items[0]));
            Assert.Equal(large, Read("carl", items[1]));
            // The path form of GetItems must give the same ids as the folder id form.
            Assert.Equal(items.Select(i => i.Id), m_objDrive.GetItems($"carl/drive/items/{folderId}/children", ref error).Select(i => i.Id));
        }

        [Fact]
        public void FailedChunkReadGivesNoBytes()
        {
            string error = "";
            // A missing file gives null rather than empty bytes. Error carries the itemNotFound
            // code from Graph.
            Assert.Null(m_objDrive.GetBytesFromFile("carl", "no-such-file", 10, 0, 9, ref error));
            Assert.Contains("itemNotFound", error);
        }

        [Fact]
        public void PermissionsAreAddedUpdatedAndDeleted()
        {
            string error = "";
            var readme = m_objDrive.GetItems("", "alex", ref error).Single(i => i.Name == "readme.txt");
            string driveId = readme.DriveId;
            var before = m_objDrive.GetFilePermissions(driveId, readme.Id, ref error);
            // The seeded readme has an inherited owner and a direct read grant for bianca.
            Assert.Equal("alex@test.com:owner:True bianca@test.com:read:False", string.Join(" ", before.Select(p => $"{p.UserId}:{string.Join(",", p.Roles)}:{p.IsInherited}")));

            // One call grants write to both users.
            m_objDrive.AddPermissionsForGroup(driveId, readme.Id, new List<string> { "carl@test.com", "dora@test.com" }, new List<string> { "write" }, ref error);
            m_objDrive.UpdatePermission(driveId, readme.Id, "perm-bianca", new List<string> { "write" }, ref error);
            var added = m_objDrive.GetFilePermissions(driveId, readme.Id, ref error);
            // Carl's permission id is assigned by the service, so it is taken from the listing
            // after the add.
            m_objDrive.DeletePermission(driveId, readme.Id, added.Single(p => p.UserId == "carl@test.com").Id, ref error);
            var after = m_objDrive.GetFilePermissions(driveId, readme.Id, ref error);

            Assert.Equal("alex@test.com:owner bianca@test.com:write carl@test.com:write dora@test.com:write", string.Join(" ", added.Select(p => $"{p.UserId}:{string.Join(",", p.Roles)}")));
            Assert.Equal(new[] { "alex@test.com", "bianca@test.com", "dora@test.com" }, after.Select(p => p.UserId));
        }
    }
}
