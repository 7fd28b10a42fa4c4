namespace _i.Backend
{
    // The session and runtime states that BackendClient.State reports.
    internal enum AuthState
    {
        LoggedOut,
        Authenticated,
        Authorized,
        RuntimeReconnecting,
        NetworkUnavailable,
        LicenseExpired,
        SessionExpired,
        SessionReplaced,
        UpdateRequired
    }

    // The login outcomes that LoginFeedback.From tells apart.
    internal enum LoginIssue
    {
        BadCredentials,
        Locked,
        TooFast,
        OtherDevice,
        SessionExpired,
        UpdateRequired,
        Server,
        Network
    }
}
