using System.Runtime.InteropServices;

namespace Ralrelia.Guest.LayeringService.Services.TaskScheduleServiceSupport
{
    /// <summary>
    /// Task Scheduler 2.0 (taskschd.dll) interfaces, as taskschd.h declares them. Members the
    /// service does not call keep their vtable slots as _VtblGap placeholders.
    /// </summary>
    [ComImport, Guid("2FABA4C7-4DA9-4013-9697-20CC3FD40F85"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ITaskService
    {
        ITaskFolder GetFolder([In, MarshalAs(UnmanagedType.BStr)] string path);

        /// <summary>GetRunningTasks.</summary>
        void _VtblGap1_1();

        ITaskDefinition NewTask([In] uint flags);

        void Connect([In, Optional, MarshalAs(UnmanagedType.Struct)] object serverName,
            [In, Optional, MarshalAs(UnmanagedType.Struct)] object user,
            [In, Optional, MarshalAs(UnmanagedType.Struct)] object domain,
            [In, Optional, MarshalAs(UnmanagedType.Struct)] object password);

        bool Connected { [return: MarshalAs(UnmanagedType.VariantBool)] get; }

        /// <summary>TargetServer.</summary>
        void _VtblGap2_1();

        string ConnectedUser { [return: MarshalAs(UnmanagedType.BStr)] get; }

        string ConnectedDomain { [return: MarshalAs(UnmanagedType.BStr)] get; }
    }

    [ComImport, Guid("8CFAC062-A080-4C15-9A88-AA7C2AF80DFC"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ITaskFolder
    {
        /// <summary>Name, Path.</summary>
        void _VtblGap1_2();

        ITaskFolder GetFolder([In, MarshalAs(UnmanagedType.BStr)] string path);

        /// <summary>GetFolders.</summary>
        void _VtblGap2_1();

        ITaskFolder CreateFolder([In, MarshalAs(UnmanagedType.BStr)] string subFolderName,
            [In, Optional, MarshalAs(UnmanagedType.Struct)] object sddl);

        /// <summary>DeleteFolder, GetTask, GetTasks, DeleteTask, RegisterTask.</summary>
        void _VtblGap3_5();

        IRegisteredTask RegisterTaskDefinition([In, MarshalAs(UnmanagedType.BStr)] string path,
            [In] ITaskDefinition definition,
            [In] TaskCreation flags,
            [In, MarshalAs(UnmanagedType.Struct)] object userId,
            [In, MarshalAs(UnmanagedType.Struct)] object password,
            [In] TaskLogonType logonType,
            [In, Optional, MarshalAs(UnmanagedType.Struct)] object sddl);
    }

    [ComImport, Guid("9C86F320-DEE3-4DD1-B972-A303F26B061E"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IRegisteredTask
    {
        /// <summary>Name, Path.</summary>
        void _VtblGap1_2();

        TaskState State { get; }

        bool Enabled { [return: MarshalAs(UnmanagedType.VariantBool)] get; }

        /// <summary>Enabled's setter.</summary>
        void _VtblGap2_1();

        /// <summary>
        /// Returns the IRunningTask.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        object Run([In, MarshalAs(UnmanagedType.Struct)] object parameters);

        /// <summary>RunEx, GetInstances, LastRunTime, LastTaskResult, NumberOfMissedRuns, NextRunTime.</summary>
        void _VtblGap3_6();

        ITaskDefinition Definition { get; }
    }

    [ComImport, Guid("F5BC8FC5-536D-4F77-B852-FBC1356FDEB6"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ITaskDefinition
    {
        /// <summary>RegistrationInfo's getter and setter.</summary>
        void _VtblGap1_2();

        ITriggerCollection Triggers { get; }

        /// <summary>Triggers' setter, Settings and Data.</summary>
        void _VtblGap2_5();

        IPrincipal Principal { get; }

        /// <summary>Principal's setter, Actions, XmlText's getter.</summary>
        void _VtblGap3_4();

        string XmlText { [param: In, MarshalAs(UnmanagedType.BStr)] set; }
    }

    [ComImport, Guid("D98D51E5-C9B4-496A-A9C1-18980261CF0F"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IPrincipal
    {
        /// <summary>Id, DisplayName, UserId.</summary>
        void _VtblGap1_6();

        TaskLogonType LogonType { get; }
    }

    [ComImport, Guid("85DF5081-1B24-4F32-878A-D9D14DF4CB77"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ITriggerCollection
    {
        int Count { get; }

        /// <summary>
        /// The first trigger is at 1.
        /// </summary>
        ITrigger this[int index] { get; }
    }

    [ComImport, Guid("09941815-EA89-4B5B-89E0-2A773801FAC3"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ITrigger
    {
        TaskTriggerType Type { get; }

        /// <summary>Id, Repetition, ExecutionTimeLimit, StartBoundary, EndBoundary.</summary>
        void _VtblGap1_10();

        bool Enabled { [return: MarshalAs(UnmanagedType.VariantBool)] get; }
    }

    /// <summary>
    /// The Task Scheduler coclass.
    /// </summary>
    [ComImport, Guid("0F87369F-A4E5-4CFC-BD3E-73E6154572DD")]
    public class TaskSchedulerClass
    {
    }

    /// <summary>TASK_CREATION.</summary>
    public enum TaskCreation
    {
        CreateOrUpdate = 6,
    }

    /// <summary>TASK_STATE.</summary>
    public enum TaskState
    {
        Ready = 3,
    }

    /// <summary>TASK_TRIGGER_TYPE2.</summary>
    public enum TaskTriggerType
    {
        Boot = 8,
        Logon = 9,
    }

    /// <summary>TASK_LOGON_TYPE.</summary>
    public enum TaskLogonType
    {
    }
}
