using Uni.Core.Interfaces;

namespace Ralrelia.Guest.Core.Registry
{
    /// <summary>
    /// The local machine's registry opened with backup and restore semantics: with the backup and
    /// restore privileges enabled, its keys are reached whatever their access lists say.
    /// </summary>
    public interface IBackupRegistryRoot
    {
        IRegKey LocalMachine { get; }
    }
}
