/*
 * Holds shared settable strings: the zip MIME type and two named code values.
 */
namespace CloudProviders.CloudHelpers
{
    public static class Constants
    {
        public static string AppZipMimeType = "application/x-zip-compressed";
        public static string RemCode1 = "REMCODE1_PLACEHOLDER";
        public static string RemCode2 = "REMCODE2_PLACEHOLDER";
    }
}
