using Microsoft.AspNetCore.Builder;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CloudProviders.Tests;

/// <summary>
/// The stand-in cloud server (in this process) and the real FTP server (pyftpdlib), each on a free
/// port of 127.0.0.1 and serving a folder of its own, with GlobalCloudConfig set for the tests.
/// </summary>
public sealed class Services : IDisposable
{
    public const string Token = "stand-in-access-token";
    public const string FtpUser = "tester", FtpPassword = "secret";

    private readonly WebApplication server;
    private readonly Process ftpServer;

    public string CloudFolder { get; } = Directory.CreateTempSubdirectory("cloud-").FullName;
    public string FtpFolder { get; } = Directory.CreateTempSubdirectory("ftp-").FullName;
    public string Url { get; }
    public int FtpPort { get; } = FreePort();

    public Services()
    {
        GlobalCloudConfig.AppName = "TestApp";
        GlobalCloudConfig.CacheContainer = Directory.CreateTempSubdirectory("cache-").FullName + "/";
        server = CloudServer.Create(CloudFolder, Token, new[] { "--urls", "http://127.0.0.1:0" });
        server.StartAsync().Wait();
        Url = server.Urls.First();

        ftpServer = Process.Start(new ProcessStartInfo("/usr/bin/python3",
            $"-m pyftpdlib -i 127.0.0.1 -p {FtpPort} -u {FtpUser} -P {FtpPassword} -d {FtpFolder} -w") { RedirectStandardError = true });
        ftpServer.ErrorDataReceived += (_, _) => { };
        ftpServer.BeginErrorReadLine();
        for (var until = DateTime.Now.AddSeconds(20); ; Thread.Sleep(100))
        {
            try { new TcpClient("127.0.0.1", FtpPort).Dispose(); break; }
            catch (SocketException) when (DateTime.Now < until) { }
        }
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Writes a file below a folder, making its folders, and gives its full path.</summary>
    public static string Write(string folder, string relativePath, byte[] data)
    {
        string path = Path.Combine(folder, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, data);
        return path;
    }

    public static byte[] RandomBytes(int count) => Random.Shared.GetItems(Enumerable.Range(0, 256).Select(i => (byte)i).ToArray(), count);

    public static string NewLocalFolder() => Directory.CreateTempSubdirectory("local-").FullName + Path.DirectorySeparatorChar;

    /// <summary>Waits until the condition holds, for 20 seconds at the most.</summary>
    public static bool WaitFor(Func<bool> condition)
    {
        for (var until = DateTime.Now.AddSeconds(20); DateTime.Now < until; Thread.Sleep(100))
            if (condition()) return true;
        return condition();
    }

    /// <summary>
    /// Starts the session on a new local folder and remoteName, then adds, changes (it has a local
    /// copy) and deletes a file in remoteFolder, the served folder behind remoteName. Gives the
    /// updates so far and the first one that holds all three: the handler says false to one that
    /// saw only a part, so that the part is reported again with the rest.
    /// </summary>
    public static async Task<(List<(List<string> Changes, List<string> Added, List<string> Deleted)> All, List<string> Changes, List<string> Added, List<string> Deleted)>
        ChangeWhilePolling(IMAMPChangePollingSession session, string remoteFolder, string remoteName)
    {
        Write(remoteFolder, "changed.txt", new byte[] { 1 });
        Write(remoteFolder, "deleted.txt", new byte[] { 2 });
        string local = NewLocalFolder();
        Write(local, remoteName + "/changed.txt", new byte[] { 1 });
        var updates = new List<(List<string> Changes, List<string> Added, List<string> Deleted)>();
        session.OnFilesUpdated += (changes, locale_changes, deletedFiles) =>
        {
            lock (updates) updates.Add((changes, locale_changes, deletedFiles));
            return deletedFiles.Count > 0;
        };
        session.PollingInterval = 0;

        await session.Start(local, remoteName);
        Write(remoteFolder, "added.txt", new byte[] { 3 });
        Write(remoteFolder, "changed.txt", new byte[] { 4, 4 });
        File.Delete(Path.Combine(remoteFolder, "deleted.txt"));

        Assert.True(WaitFor(() => { lock (updates) return updates.Any(u => u.Deleted.Count > 0); }));
        var update = updates.First(u => u.Deleted.Count > 0);
        return (updates, update.Changes, update.Added, update.Deleted);
    }

    public void Dispose()
    {
        server.StopAsync().Wait();
        ftpServer.Kill();
    }
}

[CollectionDefinition("services")]
public class ServicesCollection : ICollectionFixture<Services> { }
