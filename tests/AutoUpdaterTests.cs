using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Stubs;
using Xunit;

namespace Updater.Tests
{
    // One class, as the tests share the stand-in server, UPDATER_API (read once) and the current folder.
    public class AutoUpdaterTests
    {
        private static readonly string ServerFolder = NewFolder();

        static AutoUpdaterTests()
        {
            // Port 0 makes the OS choose a free port. The probe is stopped so the server can bind
            // the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string link = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Environment.SetEnvironmentVariable("UPDATER_API", link);
            // HttpListener prefixes must end in a slash.
            new UpdateServer(ServerFolder, "1.2.3", link + "/").Start();
            // The bootstrapper version answer includes the MD5 of injector.dll, so without this
            // file every bootstrapper query would get a 404.
            Serve("injector.dll", 10);
            Directory.SetCurrentDirectory(NewFolder());
        }

        private static string NewFolder()
        {
            // GetRandomFileName gives a new name on each call, so each call creates a separate
            // empty folder.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        private static byte[] Serve(string name, int size)
        {
            var bytes = new byte[size];
            new Random().NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(ServerFolder, name), bytes);
            return bytes;
        }

        [Fact]
        public async Task VerifyBootstrapperComparesTheGivenVersion()
        {
            // The server reports 1.2.3: an equal version gives true, and both 1.2.4 and null give
            // false.
            Assert.True(await AutoUpdater.VerifyObjectVersion(SentinelObject.ObjectBootstrapper, "1.2.3"));
            Assert.False(await AutoUpdater.VerifyObjectVersion(SentinelObject.ObjectBootstrapper, "1.2.4"));
            Assert.False(await AutoUpdater.VerifyObjectVersion(SentinelObject.ObjectBootstrapper, null));
        }

        [Theory]
        [InlineData(SentinelObject.ObjectClientDLL, "sentinel.dll", @"bin\sentinel.dll")]
        [InlineData(SentinelObject.ObjectInjectorDLL, "injector.dll", @"bin\injector.dll")]
        public async Task VerifyDLLComparesTheLocalFilesMD5(SentinelObject sentinelObject, string served, string local)
        {
            byte[] bytes = Serve(served, 1000);
            File.WriteAllBytes(local, bytes);
            Assert.True(await AutoUpdater.VerifyObjectVersion(sentinelObject, null));
            // Changing one byte changes the MD5, so the local copy no longer matches the served
            // hash.
            bytes[0]++;
            File.WriteAllBytes(local, bytes);
            Assert.False(await AutoUpdater.VerifyObjectVersion(sentinelObject, null));
            File.Delete(local);
            // A missing local file gives false rather than an exception.
            Assert.False(await AutoUpdater.VerifyObjectVersion(sentinelObject, null));
        }

        [Fact]
        public async Task VerifyThrowsWhenTheServerHasNoSuchBuild()
        {
            // Without the file, the server's Hash call throws an IOException and the server
            // answers 404. AutoUpdater turns that into this exception. The next Serve of
            // sentinel.dll restores the file.
            File.Delete(Path.Combine(ServerFolder, "sentinel.dll"));
            var e = await Assert.ThrowsAsync<Exception>(() => AutoUpdater.VerifyObjectVersion(SentinelObject.ObjectClientDLL, null));
            Assert.Equal("Failed to get version!", e.Message);
        }

        [Theory]
        [InlineData(SentinelObject.ObjectBootstrapper, "Sentinel.exe", "Sentinel_new.exe")]
        [InlineData(SentinelObject.ObjectClientDLL, "sentinel.dll", @"bin\sentinel.dll")]
        [InlineData(SentinelObject.ObjectInjectorDLL, "injector.dll", @"bin\injector.dll")]
        public async Task DownloadWritesTheServedBuild(SentinelObject sentinelObject, string served, string local)
        {
            // The bootstrapper download is written to Sentinel_new.exe rather than over
            // Sentinel.exe.
            byte[] bytes = Serve(served, 300000);
            var finished = new TaskCompletionSource<AsyncCompletedEventArgs>();
            bool progressed = false;
            // TrySetResult lets the test await completion instead of blocking a thread.
            AutoUpdater.DownloadObject(sentinelObject, (sender, e) => finished.TrySetResult(e), (sender, e) => progressed = true);
            Assert.Null((await finished.Task).Error);
            Assert.True(progressed);
            Assert.Equal(bytes, File.ReadAllBytes(local));
            // After the download, DLL checks match because the local bytes equal the served ones.
            // The bootstrapper check matches because 1.2.3 is the server's version.
            Assert.True(await AutoUpdater.VerifyObjectVersion(sentinelObject, "1.2.3"));
        }
    }
}
