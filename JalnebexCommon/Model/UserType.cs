namespace JalnebexCommon.Model
{
    /// <summary>
    /// The user type as the cloud service reports it in the user's record.
    /// </summary>
    public enum UserType : uint
    {
    }
}
