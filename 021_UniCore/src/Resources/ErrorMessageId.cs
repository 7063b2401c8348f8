namespace Uni.Core.Resources
{
    /// <summary>
    /// Error messages; each names an entry of ErrorMessages.
    /// </summary>
    public enum ErrorMessageId
    {
        GenericFailure,
        AffectedItemsAreMissing,
        LogonStatusFailed,
        UplLoadFailed,
        UserLayerError,
        UserLayerDirectoryNotFound,
        UserLayerInvalidVersionFormatMessage,
        UserLayerOsDowngradeDefaultMessage,
        USERLAYERBOGUSSIZE,
        JAVAC_AltitudeCheck_error_message,
    }
}
