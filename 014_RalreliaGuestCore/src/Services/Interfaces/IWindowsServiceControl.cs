using System.ServiceProcess;

namespace Ralrelia.Guest.Core.Services.Interfaces
{
    /// <summary>
    /// Every method waits in milliseconds, with -1 meaning no limit.
    /// </summary>
    public interface IWindowsServiceControl
    {
        /// <summary>
        /// The numeric types and control values are passed through as unsigned integers.
        /// </summary>
        void CreateService(string serviceName, string displayName, string imagePath, uint serviceType, uint startType, uint errorControl, string objectName);

        /// <summary>
        /// Starts a service.
        /// </summary>
        /// <param name="serviceName">Name of the service to start.</param>
        /// <param name="timeoutMilliseconds">Optional wait timeout; defaults to 30 seconds; -1 to indicate an infinite wait.</param>
        /// <param name="noThrow">Optional; default is to throw; specify true to not throw an exception for common errors.</param>
        void StartService(string serviceName, int timeoutMilliseconds = 30000, bool noThrow = false);

        /// <summary>
        /// Stops a service.
        /// </summary>
        /// <param name="serviceName">Name of the service to stop.</param>
        /// <param name="timeoutMilliseconds">Optional wait timeout; defaults to 30 seconds; -1 to indicate an infinite wait.</param>
        void StopService(string serviceName, int timeoutMilliseconds = 30000);

        /// <summary>
        /// Loads an installable file system driver
        /// </summary>
        /// <param name="filterName">Filter name.</param>
        /// <param name="timeoutMilliseconds">Optional wait timeout; defaults to 30 seconds; -1 to indicate an infinite wait.</param>
        void LoadFiltMc(string filterName, int timeoutMilliseconds = 30000);

        /// <summary>
        /// Determines if the service is running.
        /// </summary>
        /// <param name="serviceName">Name of the service to query.</param>
        /// <returns>True if the service is running; otherwise, false.</returns>
        bool IsServiceRunning(string serviceName);

        /// <summary>
        /// Determines if the service exists.
        /// </summary>
        /// <param name="serviceName">Name of the service to query.</param>
        /// <returns>True if the service exists; otherwise, false.</returns>
        bool DoesServiceExist(string serviceName);

        /// <summary>
        /// Sets a service's start type.
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        /// <param name="type">Service start type.</param>
        void SetStartType(string serviceName, ServiceStartMode type);

        /// <summary>
        /// Gets a service's start type.
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        /// <returns>Service start type.</returns>
        ServiceStartMode GetStartType(string serviceName);
    }
}
