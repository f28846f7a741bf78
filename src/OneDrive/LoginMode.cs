namespace CloudProviders.OneDrive
{
    /// <summary>
    /// Which account OneDriveAuth.Authorize signs in with.
    /// </summary>
    public enum LoginMode
    {
        /// <summary>The first account in the token cache, prompting only when none signs in silently.</summary>
        FirstOfAny,
        /// <summary>No cached account: the user is prompted.</summary>
        NewLogin,
        /// <summary>The account the operating system is signed in with.</summary>
        OSAccount
    }
}
