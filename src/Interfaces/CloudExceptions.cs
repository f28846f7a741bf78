/*
 * Four exception types, each carrying only a message: download, upload, sign-in and cancellation
 * failures.
 */
namespace CloudProviders.Interfaces
{
    public class CloudDownloadException(string message) : Exception(message) { }

    public class CloudUploadException(string message) : Exception(message) { }

    public class CloudAuthException(string message) : Exception(message) { }

    public class CloudCancelException(string message) : Exception(message) { }
}
