using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace tg_cloud_bot.Tests
{
    public class BotTests
    {
        static string NewFolder() => Directory.CreateTempSubdirectory("tg cloud ").FullName;

        static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The port is released before use, so it is only likely to be free. Nothing listens on
            // it afterwards.
            listener.Stop();
            return port;
        }

        static string Run(string folder, string key, string url = null)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "tg-cloud-bot.dll"))
            {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            info.Environment["user_key"] = key;
            info.Environment["code_url"] = url;

            using (Process proc = Process.Start(info))
            {
                // Closing stdin gives the bot end-of-input at once, so a read from the console
                // returns instead of hanging the test.
                proc.StandardInput.Close();
                // Output is read to the end before waiting, or a full pipe buffer would block the
                // child and WaitForExit would never return.
                string output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                return output;
            }
        }

        static void WithCodeServer(Action<string> test)
        {
            int port = FreePort();

            using (Process server = Process.Start(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/code-server"), port.ToString()))
            {
                try
                {
                    // Polls up to 100 times, 100 ms apart (about 10 s), until the stub accepts
                    // connections.
                    for (int i = 0; i < 100; i++)
                    {
                        try { new TcpClient("127.0.0.1", port).Dispose(); break; }
                        catch (SocketException) { Thread.Sleep(100); }
                    }
                    test($"http://127.0.0.1:{port}/tg-cloud-code.cpy");
                }
                finally
                {
                    // Kills the whole process tree so no stub process outlives the test.
                    server.Kill(true);
                }
            }
        }

        [Fact]
        public void WrongKeyIsRefused()
        {
            string folder = NewFolder();

            Assert.Contains("No Tiene Autorizacion De La Api!", Run(folder, "wrong"));
            Assert.False(File.Exists(Path.Combine(folder, "code.zip")));
        }

        [Fact]
        public void DeleteRemovesNestedFoldersAndSkipsMissingOnes()
        {
            string folder = NewFolder();
            Directory.CreateDirectory(Path.Combine(folder, "a", "b"));
            File.WriteAllText(Path.Combine(folder, "a", "b", "file"), "x");
            File.WriteAllText(Path.Combine(folder, "file"), "x");

            Bot.Delete(new DirectoryInfo(folder));
            Assert.False(Directory.Exists(folder));

            // A second call on a folder that no longer exists must not throw.
            Bot.Delete(new DirectoryInfo(folder));
        }

        [Fact]
        public void DownloadsExtractsAndRunsKeepingTheDatabase() => WithCodeServer(url =>
        {
            string folder = NewFolder();

            Assert.Contains("Run 1", Run(folder, ApiInfo.Key, url));

            string output = Run(folder, ApiInfo.Key, url);
            Assert.Contains("Saving Database...", output);
            Assert.Contains("Run 2", output);
            Assert.True(File.Exists(Path.Combine(folder, "code", "main.py")));
            Assert.Equal("2", File.ReadAllText(Path.Combine(folder, "code", "database.jdb")));

            // Without the file name the download is not a zip archive, so extraction fails and the
            // saved database stays "2".
            Assert.Contains("End of Central Directory", Run(folder, ApiInfo.Key, url.Replace("tg-cloud-code.cpy", "")));
            Assert.Equal("2", File.ReadAllText(Path.Combine(folder, "code", "database.jdb")));
        });

        [Fact]
        public void FailedDownloadLeavesCodeAsItWas() => WithCodeServer(url =>
        {
            string folder = NewFolder();
            Run(folder, ApiInfo.Key, url);

            // A port with no listener makes the download fail with a refused connection.
            string output = Run(folder, ApiInfo.Key, $"http://127.0.0.1:{FreePort()}/tg-cloud-code.cpy");
            Assert.Contains("Connection refused", output);
            Assert.DoesNotContain("Extracting Code...", output);
            Assert.Equal("1", File.ReadAllText(Path.Combine(folder, "code", "database.jdb")));
            Assert.True(File.Exists(Path.Combine(folder, "code", "main.py")));
        });
    }
}
