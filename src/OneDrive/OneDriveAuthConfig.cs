namespace CloudProviders.OneDrive
{
    /// <summary>
    /// Auth settings for the OneDrive provider; OneDriveAuth checks each of them.
    /// </summary>
    public class OneDriveAuthConfig
    {
        public string AppID { get; set; } = null;
        public string RedirectUrl { get; set; } = null;
        public string[] Scopes { get; set; } = null;
        public string Tenant { get; set; } = "consumers";
        /// <summary>Optional pages shown in the browser after an interactive sign-in.</summary>
        public string SuccessHtmlPath { get; set; } = null;
        public string FailureHtmlPath { get; set; } = null;
    }
}
