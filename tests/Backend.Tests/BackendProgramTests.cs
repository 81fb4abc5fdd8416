using System.Diagnostics;
using Xunit;

namespace Backend.Tests
{
    public class BackendProgramTests
    {
        // Runs the built Backend the way the front end starts it: "Backend <jobId>" in a working folder.
        internal static string RunBackend(string workingDirectory, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = workingDirectory,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Backend.dll"));
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using var process = Process.Start(start);
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(300000), "Backend did not end");
            return output;
        }

        [Fact]
        public void NoJobIdPrintsMissing()
        {
            string output = RunBackend(Path.GetTempPath());
            Assert.Equal("JobId argument is missing.", output.Trim());
        }
    }
}
