/*
 * Prefixes a remote path with "/Apps/" and the trimmed app name, adding a leading slash first,
 * unless the path already starts with that prefix.
 */
namespace CloudProviders.GoogleDrive.Misc;

internal static class Extensions
{
    public static string ToBRIDATIAFolder(this string path)
    {
        if (!path.StartsWith("/Apps/" + GlobalCloudConfig.AppName.Trim()))
        {
            if (!path.StartsWith("/"))
                path = "/" + path;

            path = "/Apps/" + GlobalCloudConfig.AppName.Trim() + path;
        }

        return path;
    }
}
