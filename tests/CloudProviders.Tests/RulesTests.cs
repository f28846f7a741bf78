/*
 * Checks the path and string helpers and the Google Drive hash matching on their own, without the
 * server. It covers remote path formatting, mapping local paths to remote ones and back through
 * the app folder, whole-string trims, and matching on each hash kind. The class joins the services
 * collection so it shares GlobalCloudConfig with the other test classes.
 */
using CloudProviders.GoogleDrive.Misc;
using Microsoft.Graph;
using System.Security.Cryptography;
using System.Text;

namespace CloudProviders.Tests;

[Collection("services")]
public class RulesTests
{
    [Fact]
    public void RemotePathsHaveOneLeadingSlashAndTheRootIsEmpty()
    {
        Assert.Equal("", "/".FormatRemotePath());
        Assert.Equal("", "".FormatRemotePath());
        // Backslashes become slashes, the doubled slash collapses and the trailing one is dropped.
        Assert.Equal("/docs/a.txt", "\\docs//a.txt/".FormatRemotePath());
        Assert.Equal("a.txt", "/docs/a.txt".GetRemoteFilename());
        Assert.Equal("/docs", "docs\\a.txt".GetDirectoryFromRemoteFilepath());
        Assert.Equal("", "/a.txt".GetDirectoryFromRemoteFilepath());
    }

    [Fact]
    public void LocalAndRemotePathsMapBothWays()
    {
        GlobalCloudConfig.AppName = "TestApp";
        Assert.Equal("/sub/deeper", "/src/sub/deeper\\".LocalToRemote("/src"));
        // Trailing separators on either side don't matter; the base folder itself maps to the root
        // "".
        Assert.Equal("", "/src\\".LocalToRemote("/src/"));
        Assert.Equal("/x", "C:\\src\\x\\".LocalToRemote("C:\\src"));
        Assert.Equal("/srcx", "/srcx\\".LocalToRemote("/"));

        string local = Path.Combine("/local", "docs", "a.txt");
        Assert.Equal(local, CloudProviderExtensions.RemoteToLocal("/Apps/TestApp/docs/a.txt", "/local"));
        Assert.Equal(local, CloudProviderExtensions.RemoteToLocal("docs\\a.txt", "/local"));
        // The app-folder prefix comes off only when the whole segment is TestApp, not a longer
        // name that starts with it.
        Assert.Equal(Path.Combine("/local", "Apps", "TestAppOther", "a.txt"), CloudProviderExtensions.RemoteToLocal("/Apps/TestAppOther/a.txt", "/local"));
    }

    [Fact]
    public void TrimStartAndTrimEndTakeOffAWholeStringOnce()
    {
        // Unlike string.TrimStart with characters, "ab" comes off once as a whole, leaving "ac"
        // rather than "c".
        Assert.Equal("ac", "abac".TrimStart("ab"));
        Assert.Equal("xab", "xab".TrimStart("ab"));
        Assert.Equal("xbin3", "xbin3.bin3".TrimEnd(".bin3"));
    }

    [Fact]
    public void IsSameFileMatchesOnEachHashKind()
    {
        byte[] data = Encoding.ASCII.GetBytes("123456789");
        string file = Services.Write(Services.NewLocalFolder(), "digits.txt", data);
        string sha1 = Convert.ToHexString(SHA1.HashData(data)), sha256 = Convert.ToHexString(SHA256.HashData(data));

        Assert.True(GoogleDriveHash.IsSameFile(file, new Hashes { Sha1Hash = sha1 }));
        // CRC-32 0xCBF43926, little-endian.
        Assert.True(GoogleDriveHash.IsSameFile(file, new Hashes { Crc32Hash = "2639F4CB" }));
        // A wrong SHA-1 doesn't decide the result: the lower-case SHA-256 still matches, so case
        // is ignored.
        Assert.True(GoogleDriveHash.IsSameFile(file, new Hashes { Sha1Hash = "00", Sha256Hash = sha256.ToLower() }));
        Assert.True(GoogleDriveHash.IsSameFile(file, new Hashes { QuickXorHash = "3190c10c6850031bdc0007390900000000000000" }));
        Assert.False(GoogleDriveHash.IsSameFile(file, new Hashes { Sha1Hash = sha256, Crc32Hash = "00000000" }));
        Assert.False(GoogleDriveHash.IsSameFile(file + ".missing", new Hashes { Sha1Hash = sha1 }));
    }

    [Fact]
    public void GetFirstValidHashTakesThePresentOnesInOrder()
    {
        // A blank SHA-1 counts as absent, and CRC-32 is taken before SHA-256.
        Assert.Equal("crc", new Hashes { Sha1Hash = " ", Crc32Hash = "crc", Sha256Hash = "sha256" }.GetFirstValidHash());
        Assert.Equal("xor", new Hashes { QuickXorHash = "xor" }.GetFirstValidHash());
        Assert.Equal("", new Hashes().GetFirstValidHash());
        Assert.Throws<NullReferenceException>(() => ((Hashes)null).GetFirstValidHash());
    }
}
