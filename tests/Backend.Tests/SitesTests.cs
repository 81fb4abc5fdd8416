/*
 * Exercises SitesOperations end to end: listing sites, sub-sites and drives, browsing drive
 * folders, fetching pages, downloading files, backing up a whole drive tree, and chunked downloads
 * that report progress and honour a stop status. xUnit builds a new class instance for each test,
 * so each test gets its own SitesOperations and a token from Graph.Token(). Results are checked by
 * comparing names, counts and the contents of files written to disk. A job's status must be set
 * through Graph.Status before the chunked download that reads it.
 */
using System.Text;
using CommonAPI;
using LocalOprations;
using MOCommunicator;

namespace Backend.Tests
{
    public class SitesTests
    {
        private readonly SitesOperations m_objSites = new SitesOperations(Graph.Tenant, Graph.ClientId, Graph.Secret);
        private readonly string m_Token = Graph.Token();

        [Fact]
        public async Task SitesCarryTheirGroupVisibility()
        {
            // Passed by ref to GetSites and GetSubSites, but its value is never checked
            // afterwards.
            string error = "";
            var sites = m_objSites.GetSites(m_Token, ref error, Graph.Logger("sites"));

            // A site without a group reports the visibility "No Group Site" instead of Private or
            // Public.
            Assert.Equal("Team:Private News:Public Old:No Group Site", string.Join(" ", sites.Select(s => $"{s.Name}:{s.Visibility}")));
            // Single() fails unless the team site has exactly one sub-site; the logger argument
            // here is null.
            var sub = m_objSites.GetSubSites(m_Token, "site-team", ref error, null).Single();
            Assert.Equal("Sub", sub.Name);
            Assert.Equal(new[] { ("drive-sub-docs", "Documents") }, await m_objSites.GetDrivesAsync(m_Token, sub.Id, Graph.Logger("sites")));
        }

        [Fact]
        public async Task BrowsesDrivesPagesAndDownloadsFiles()
        {
            // The site can be given in host:/path form as well as by id.
            var drives = await m_objSites.GetDrivesAsync(m_Token, "contoso.sharepoint.com:/sites/team", Graph.Logger("sites"));
            Assert.Equal(new[] { ("drive-team-docs", "Shared Documents"), ("drive-team-other", "Other") }, drives);
            var root = await m_objSites.GetDriveRootFolderAsync(m_Token, "site-team", "drive-team-docs");
            Assert.Equal("Specs/True overview.txt/False", string.Join(" ", root.Select(i => $"{i.Name}/{i.IsFolder}")));
            // Relies on the root listing putting the Specs folder first, as the assert above
            // requires.
            string specsId = root[0].Id;
            // The (string)null cast selects the overload whose fifth parameter is a string rather
            // than a logger.
            var specs = await m_objSites.GetSharePointItemsAsync(m_Token, "site-team", "drive-team-docs", specsId, (string)null);
            Assert.Equal(new[] { "api.txt", "deep" }, specs.Select(i => i.Name));
            // Both overloads must return all 201 entries of the deep folder.
            Assert.Equal(201, (await m_objSites.GetSharePointItemsAsync(m_Token, "site-team", "drive-team-docs", specs[1].Id, (string)null)).Count);
            Assert.Equal(201, (await m_objSites.GetSharePointItemsAsync(m_Token, "site-team", "drive-team-docs", specs[1].Id, Graph.Logger("sites"))).Count);
            // Passing api.txt's id as the string argument narrows the result to that single item.
            var api = (await m_objSites.GetSharePointItemsAsync(m_Token, "site-team", "drive-team-docs", specsId, specs[0].Id)).Single();
            Assert.Equal(11, api.Size);
            Assert.Equal(new[] { "drive-team-docs", "drive-team-other" }, (await m_objSites.GetSharePointItemsAsync(m_Token, "site-team/drives")).Select(d => d.Id));
            Assert.Equal("api.txt", (await m_objSites.GetSharePointItemsAsync(m_Token, "site-team", "drive-team-docs", specsId, Graph.Logger("sites")))[0].Name);
            Assert.Equal("Home", (await m_objSites.GetPageDetail(m_Token, "site-team")).Single().Title);
            await Assert.ThrowsAnyAsync<Exception>(() => m_objSites.GetPageDetail(m_Token, "no-such-site"));

            var (size, url, name) = await m_objSites.GetFileDetailsAsync(m_Token, "drive-team-docs", api.Id);
            string folder = Directory.CreateTempSubdirectory("sites-").FullName;
            await m_objSites.DownloadFileAsync(url, name, folder);
            // The final argument of 6 matches the six bytes of "draft\n" expected for version 1.0.
            await m_objSites.DownloadLargeFileInChunks(m_Token, "drive-team-docs", api.Id, "1.0", Path.Combine(folder, "api.v1"), 6);

            Assert.Equal(11, size);
            Assert.Equal("GET /items\n", File.ReadAllText(Path.Combine(folder, "api.txt")));
            Assert.Equal("draft\n", File.ReadAllText(Path.Combine(folder, "api.v1")));
        }

        [Fact]
        public async Task BacksUpTheDocumentsDriveTree()
        {
            // On Windows the second path is rooted, so Path.Combine returns it and drops the
            // current directory. The asserts below read backup files from this path.
            string backup = Path.Combine(Directory.GetCurrentDirectory(), "C:\\new\\Team_backup_" + DateTime.Now.ToString("yyyyMMdd"));
            if (Directory.Exists(backup))
            {
                // Clears an earlier run's backup so the file count below only includes this run's
                // files.
                Directory.Delete(backup, true);
            }

            var result = await m_objSites.GetFilesFromSiteAsync(m_Token, "site-team", "Team");
            Assert.DoesNotContain(result, line => line.StartsWith("Download Error"));
            Assert.Equal("GET /items\n", File.ReadAllText(Path.Combine(backup, "Specs", "api.txt")));
            Assert.Equal("n1\nn2\n", File.ReadAllText(Path.Combine(backup, "Specs", "deep", "notes.txt")));
            Assert.Equal("Team overview\n", File.ReadAllText(Path.Combine(backup, "overview.txt")));
            // 201 entries from deep, plus api.txt and overview.txt, gives 203.
            Assert.Equal(203, Directory.GetFiles(backup, "*", SearchOption.AllDirectories).Length);
            Assert.Equal("11\n", File.ReadAllText(Path.Combine(backup, "Specs", "deep", "page11.txt")));
            Assert.Equal("200\n", File.ReadAllText(Path.Combine(backup, "Specs", "deep", "page200.txt")));
        }

        [Fact]
        public async Task LargeDownloadWritesProgressAndObeysUserStop()
        {
            var file = (await m_objSites.GetDriveRootFolderAsync(m_Token, "site-team", "drive-team-docs")).Single(i => i.Name == "overview.txt");
            string folder = Directory.CreateTempSubdirectory("sites-").FullName;
            string progressFile = Path.Combine(Directory.GetCurrentDirectory(), "Data", "FileProgress.xml");
            // Sets the job to Running before the download so it runs to completion.
            Graph.Status("sites-progress", StatusEnum.Running);

            var progress = new FileProgressStatus();
            // The last four arguments are a fresh progress object, the job name used for the
            // status check and a logger; file.Size (14) is the expected length.
            await m_objSites.DownloadLargeFileInChunks(m_Token, "drive-team-docs", file.Id, Path.Combine(folder, "done.txt"), file.Size, progress, "sites-progress", Graph.Logger("sites"));

            Assert.Equal("Team overview\n", File.ReadAllText(Path.Combine(folder, "done.txt")));
            var written = Graph.ReadXml<FileProgress>(progressFile);
            Assert.True(written.Finished);
            Assert.Equal("14", written.Progress.FileSize);
            Assert.Equal("14", written.Progress.UploadedBytes);
            // Expecting 20 bytes when only 14 arrive makes the download throw.
            var incomplete = await Assert.ThrowsAsync<Exception>(() => m_objSites.DownloadLargeFileInChunks(m_Token, "drive-team-docs", file.Id, Path.Combine(folder, "short.txt"), file.Size + 6, new FileProgressStatus(), "sites-progress", Graph.Logger("sites")));
            Assert.StartsWith("Incomplete download!", incomplete.Message);

            // A unique job name keeps earlier records out of the Single() read below.
            string stopJob = "sites-stop-" + Guid.NewGuid().ToString("N");
            Graph.Status(stopJob, StatusEnum.User_Stop);
            await m_objSites.DownloadLargeFileInChunks(m_Token, "drive-team-docs", file.Id, Path.Combine(folder, "stopped.txt"), file.Size, new FileProgressStatus(), stopJob, Graph.Logger("sites"));

            // Under User_Stop the target file is still created, but with zero bytes written.
            Assert.Equal(0, new FileInfo(Path.Combine(folder, "stopped.txt")).Length);
            var stopped = new XmlUserMappingService().Read(stopJob).Single();
            // The stop is recorded with the file id, type "Files", status "Stopped" and remark
            // "stopped by user".
            Assert.Equal($"{file.Id} Files Stopped stopped by user", $"{stopped.Id} {stopped.Type} {stopped.Status} {stopped.Remark}");
            // The progress file is still marked Finished after a user stop.
            Assert.True(Graph.ReadXml<FileProgress>(progressFile).Finished);
        }
    }
}
