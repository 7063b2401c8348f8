using System;

namespace Uni.Core.Interfaces
{
    /// <summary>
    /// The members of System.Environment that are used, with the same names.
    /// </summary>
    public interface IEnvironment
    {
        bool Is64BitOperatingSystem { get; }
        string ExpandEnvironmentVariables(string name);
        string GetFolderPath(Environment.SpecialFolder folder);
    }

    /// <summary>
    /// The logical call context, which flows with async calls.
    /// </summary>
    public interface ICallContext
    {
        object LogicalGetData(string name);
        void LogicalSetData(string name, object data);
        void FreeNamedDataSlot(string name);
    }
}
