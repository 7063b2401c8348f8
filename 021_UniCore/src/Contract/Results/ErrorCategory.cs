namespace Uni.Core.Contract.Results
{
    /// <summary>
    /// What kind of error happened. A category's public properties fill the placeholders of the
    /// message, e.g. {DiskPath}; a property whose name ends in ResourceId names another message.
    /// </summary>
    public class ErrorCategory
    {
    }

    public class UnexpectedFailureCategory : ErrorCategory
    {
    }

    public class DirectoryNotFoundCategory : ErrorCategory
    {
    }

    public class UplLoadFailedCategory : ErrorCategory
    {
    }

    public class ItemNotFoundCategory : ErrorCategory
    {
        public string Item { get; set; }

        public string AdditionalInfo { get; set; }
    }

    public class DiskErrorCategory : ErrorCategory
    {
        public string DiskPath { get; set; }
    }

    public class AltitudeCheckErrorCategory : ErrorCategory
    {
        public string Context { get; set; }
    }

    public class InvalidVersionFormatCategory : ErrorCategory
    {
        public string VersionString { get; set; }
    }

    public class UserLayerBogusSizeCategory : ErrorCategory
    {
        public string SpecifiedSize { get; set; }

        public string MinimumSize { get; set; }

        public string MaximumSize { get; set; }
    }

    /// <summary>
    /// A user layer failure; MessageResourceId names the message shown to the user, or holds a
    /// FormattableResource with a share's own message.
    /// </summary>
    public class UserLayerErrorCategory : ErrorCategory
    {
        public string MessageResourceId { get; set; }
    }

    public class UserLayerOsDiskNotReverted : UserLayerErrorCategory
    {
    }

    public class DriversNotSignedCategory : UserLayerErrorCategory
    {
    }

    public class UserLayerLockedCategory : UserLayerErrorCategory
    {
    }

    public class UserLayerRepairCategory : UserLayerErrorCategory
    {
    }
}
