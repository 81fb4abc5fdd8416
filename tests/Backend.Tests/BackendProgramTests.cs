using System.Diagnostics;
using CommonAPI;

namespace Backend.Tests
{
    public class BackendProgramTests
    {
        // Runs the built Backend the way the front end starts it: "Backend <jobId>" in a working folder.
        private static string RunBackend(string workingDirectory, params string[] args)
        {
            // Runs the built Backend.dll through the dotnet host, so Backend.dll has to be copied
            // next to the test assembly.
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = workingDirectory,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            // ArgumentList passes each argument as one item, so a working folder or job id with
            // spaces still arrives whole.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Backend.dll"));
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using var process = Process.Start(start);
            // Output is read to the end before waiting. If the test waited first, a full output
            // pipe could block the child and the wait would time out.
            string output = process.StandardOutput.ReadToEnd();
            // The limit is 300000 ms, five minutes, which leaves room for the 23 MiB download in
            // the Drive job.
            Assert.True(process.WaitForExit(300000), "Backend did not end");
            return output;
        }

        // The files the front end writes for a job of two Drive users and one Mail item.
        private static string WriteJob(string jobId, StatusEnum? status = null)
        {
            // Each job gets a new temp folder, so jobs never share Data or Backup files.
            string folder = Directory.CreateTempSubdirectory("backend-").FullName;
            // The backend looks for Data/<jobId>/ under its working directory, which RunBackend
            // sets to this folder.
            string data = Path.Combine(folder, "Data", jobId);
            Graph.WriteXml(Path.Combine(data, "Job.xml"), new Job { Id = jobId, Name = "test job", DestinationPath = Path.Combine(folder, "Backup"), isDriveSelected = true });
            Graph.WriteXml(Path.Combine(data, "Credentials.xml"), new Credentials { TenantId = Graph.Tenant, ClientId = Graph.ClientId, ClientSecret = Graph.Secret });
            // Drive ids come in both forms, a principal name and a bare id. Each becomes the
            // folder name under Backup as given. The Mail item adds no file under Backup.
            Graph.WriteXml(Path.Combine(data, "UserMapping.xml"), new List<Items>
            {
                new Items { Id = "alex@test.com", Type = "Drive" },
                new Items { Id = "bianca", Type = "Drive" },
                new Items { Id = "alex", Type = "Mail" }
            });
            // Without a status there is no ExecutionStatus.xml, and the job runs.
            if (status != null)
            {
                Graph.Status(jobId, status.Value, folder);
            }
            return folder;
        }

        // Every file below a folder by its user and its path under that user's backup folder (Backup/<user>/OneDrive_Backup<time>/...).
        private static Dictionary<string, byte[]> Files(string folder)
        {
            // A Backup folder that was never created counts as no files, so a stopped job can
            // pass.
            if (!Directory.Exists(folder))
            {
                return new Dictionary<string, byte[]>();
            }
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories).ToDictionary(
                f => string.Join('/', Path.GetRelativePath(folder, f).Split(Path.DirectorySeparatorChar).Where((_, i) => i != 1)), File.ReadAllBytes);
        }

        [Fact]
        public void NoJobIdPrintsMissing()
        {
            string output = RunBackend(Path.GetTempPath());
            Assert.Equal("JobId argument is missing.", output.Trim());
        }

        [Fact]
        public async Task JobBacksUpEveryDriveUserByteForByte()
        {
            // The size is 23 MiB plus 17 bytes, which is not a whole number of MiB. Seed 7 gives
            // the same bytes every run.
            var large = new byte[23 * 1024 * 1024 + 17];
            new Random(7).NextBytes(large);
            using (var client = Graph.Client())
            {
                // The file is uploaded straight through Graph, so the backend finds it in alex's
                // Projects folder next to the seeded files.
                var put = await client.PutAsync("https://graph.microsoft.com/v1.0/users/alex/drive/root:/Projects/large.bin:/content", new ByteArrayContent(large));
                Assert.True(put.IsSuccessStatusCode, await put.Content.ReadAsStringAsync());
            }
            string folder = WriteJob("drive-job");

            string output = RunBackend(folder, "drive-job");

            Assert.Contains("JobId received: drive-job", output);
            var mapping = Graph.ReadXml<List<Items>>(Path.Combine(folder, "Data", "drive-job", "UserMapping.xml"));
            Assert.Equal(3, mapping.Count);
            // Every mapping entry reads Running afterwards, the Mail entry included.
            Assert.All(mapping, item => Assert.Equal("Running", item.Status));
            var files = Files(Path.Combine(folder, "Backup"));
            Assert.Equal(new[] { "alex@test.com/Projects/data/numbers.csv", "alex@test.com/Projects/large.bin", "alex@test.com/Projects/plan.txt", "alex@test.com/readme.txt", "bianca/Photos/list.txt" }, files.Keys.Order());
            Assert.Equal("step one\nstep two\n", System.Text.Encoding.UTF8.GetString(files["alex@test.com/Projects/plan.txt"]));
            Assert.Equal("1,2,3\n4,5,6\n", System.Text.Encoding.UTF8.GetString(files["alex@test.com/Projects/data/numbers.csv"]));
            Assert.Equal("beach.jpg\nhill.jpg\n", System.Text.Encoding.UTF8.GetString(files["bianca/Photos/list.txt"]));
            Assert.Equal(large, files["alex@test.com/Projects/large.bin"]);
        }

        [Fact]
        public void StoppedJobBacksUpNobody()
        {
            // The status is written before the backend starts, so the backend must read it before
            // backing anyone up.
            string folder = WriteJob("stopped-job", StatusEnum.Stopped);

            RunBackend(folder, "stopped-job");

            Assert.Empty(Files(Path.Combine(folder, "Backup")));
        }
    }
}
