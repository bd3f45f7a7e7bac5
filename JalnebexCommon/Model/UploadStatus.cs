namespace JalnebexCommon.Model
{
    /// <summary>
    /// A seam file's status; the cloud service answers its numeric value.
    /// </summary>
    public enum UploadStatus
    {
        FileNotFound,
        FoundInDatabase,
        FoundInErrorFolder,
        FoundInIncomingFolder,
        UploadError,
        UploadedSuccessfully,
        UserNotFound,
        JalnebexLicenseExpired,
        SystemAdminDisallowed
    }
}
