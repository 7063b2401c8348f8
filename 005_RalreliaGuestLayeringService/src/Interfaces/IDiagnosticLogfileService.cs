namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// Collects diagnostic logs and leaves them beside the user layer.
    /// </summary>
    public interface IDiagnosticLogfileService
    {
        string CollectPreDetachDiagnosticLogs(IWindowsId windowsId = null);

        string CollectPostDetachDiagnosticLogs(IWindowsId windowsId = null);

        void LeaveDiagnosticLogs(IRequestContext context, string postDetachLogs, string preDetachLogs);
    }
}
