/*
 * Starts and stops the layering service's background components. Start and Stop each create their
 * task only once through Lazy, so repeat calls return the same task. Startup runs in a single task
 * in a fixed order, and CatchAndLog decides which failures are only logged and which fault the
 * task and skip the remaining steps. Stop waits for that startup task before shutting the
 * components down. ServiceManagerStartResult holds a service, a started flag and an exception.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using log4net;
using log4net.Core;
using Uni.Core.Base.Extensions;
using static Uni.Core.Contract.GuestServices.LayerWinServices;
using Uni.Core.EventManager.Interfaces;
using Uni.Core.Interfaces;
using Ralrelia.Guest.LayeringService.Interfaces;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.Core.Services.Interfaces;
using log4net.Util;

namespace Ralrelia.Guest.LayeringService.Services
{
    public class ServiceLifecycleManager : IServiceLifecycleManager
    {
        private static readonly Type ThisType = MethodBase.GetCurrentMethod().DeclaringType;
        private static readonly ILog Log = LogManager.GetLogger(ThisType);
        /// <summary>
        /// Lazy in its default thread-safe mode runs InternalStart once, even when Start is called
        /// concurrently. Stop checks IsValueCreated on this field to tell whether startup ever
        /// began.
        /// </summary>
        private readonly Lazy<Task> _startTask;
        private readonly Lazy<Task> _stopTask;
        private readonly ISessionEventRegistrar _sessionEventRegistrar;
        private readonly ITokenService _tokenService;
        private readonly ILayerSettingsService _layerSettingsService;
        private readonly IDynamicLayeringService _dynamicLayeringService;
        private readonly ITaskFactory _taskFactory;
        private readonly ILayerConfigService _layerConfigService;
        private readonly IScheduler _scheduler;
        private readonly IActiveDirectoryInfoService _adInfoService;
        private readonly ILocalBrokerConfigService _localBrokerConfigService;

        public ServiceLifecycleManager(ISessionEventRegistrar sessionEventRegistrar, ITokenService tokenService, ILayerSettingsService layerSettingsService,
            IDynamicLayeringService dynamicLayeringService, ITaskFactory taskFactory, ILayerConfigService layerConfigService, IScheduler scheduler, IActiveDirectoryInfoService adInfoService, ILocalBrokerConfigService localBrokerConfigService)
        {
            _sessionEventRegistrar = sessionEventRegistrar;
            _tokenService = tokenService;
            _layerSettingsService = layerSettingsService;
            _dynamicLayeringService = dynamicLayeringService;
            _taskFactory = taskFactory;
            _layerConfigService = layerConfigService;
            _scheduler = scheduler;
            _adInfoService = adInfoService;
            _localBrokerConfigService = localBrokerConfigService;
            _startTask = new Lazy<Task>(InternalStart);
            _stopTask = new Lazy<Task>(InternalStop);
        }

        public Task Start()
        {
            return _startTask.Value;
        }

        public Task Stop()
        {
            return _stopTask.Value;
        }

        private Task InternalStart()
        {
            Log.Info("Creating start up task...");
            return _taskFactory.StartNew(() =>
            {
                Log.Info("Start up task is running...");

                Log.Info("Attempting to request the required registry and volume privileges");

                // Only volume clearing and temp directory creation rethrow; a failure there faults
                // the start task and skips every later step. Failures in privileges, assembly
                // loading and SCCM startup are logged, and startup continues.
                CatchAndLog(() => _tokenService.EnableRequiredPrivileges(), false, Level.Warn,
                    "Attempting to run without required privileges: {0}");

                CatchAndLog(() => _dynamicLayeringService.ClearVolumesIfNeeded(), true, Level.Error,
                    "Error encountered while Clearing Volumes: {0}");

                CatchAndLog(() => LoadAssemblies("ServiceLifeCycleManager", 0), false, Level.Warn,
                    "Unable to Load All Assemblies: {0}");

                CatchAndLog(() => _layerSettingsService.EnsureTempDiskDirectoryExists(), true, Level.Error,
                    "Unable to create temporary disk directory: {0}");

                // These calls are not wrapped, so an exception from any of them also faults the
                // start task and stops the steps after it.
                _sessionEventRegistrar.Register();
                _layerConfigService.StartVolumeChecker();
                _adInfoService.StartAdMachineGroupPolling();

                _localBrokerConfigService.UpdateAutoLogonTimeout();

                _scheduler.Start();

                CatchAndLog(() => _dynamicLayeringService.StartSCCMService(), false, Level.Warn,
                    "Problem encountered while attempting to start SCCM service: {0}");
            });
        }

        /// <summary>
        /// Walks the executing assembly's reference graph with a depth limit of 0, which means no
        /// limit. The logged count includes the starting assembly.
        /// </summary>
        private void LoadAssemblies(string caller, uint maxDepth)
        {
            Log.InfoFormat("Loading {0} .NET assemblies", caller);
            var assemblyCount = LoadReferencedAssemblies(Assembly.GetExecutingAssembly(), 0, 0);
            Log.InfoFormat("Loaded {0} .NET assemblies", assemblyCount);
        }

        /// <summary>
        /// Returns 1 for this assembly plus, for each reference not yet in the app domain that
        /// loads, that assembly's own count one level deeper. Example: references A (already
        /// loaded) and B (loads, and references unloaded C) give 1 + (1 + 1) = 3. References that
        /// fail to load add nothing.
        /// </summary>
        private int LoadReferencedAssemblies(Assembly assembly, uint maxDepth, uint depth)
        {
            return 1 + ((maxDepth > 0 && depth >= maxDepth) ? 0 :
                assembly.GetReferencedAssemblies()
                    .Where(name => AppDomain.CurrentDomain.GetAssemblies().All(a => a.FullName != name.FullName))
                    .Select(name => TryLoadAssembly(name, depth))
                    .Where(a => a != null)
                    .Sum(a => LoadReferencedAssemblies(a, maxDepth, depth + 1)));
        }

        private Assembly TryLoadAssembly(AssemblyName name, uint depth)
        {
            try
            {
                Log.DebugFormat("Loading {0} at depth {1}", Assembly.Load(name), depth);
                return Assembly.Load(name);
            }
            catch (Exception)
            {
                Log.WarnFormat("Unable to load .NET assembly {0} - skipping", name);
                return null;
            }
        }

        /// <summary>
        /// StartNew with an async lambda returns Task&lt;Task&gt;, unwrapped so the returned task
        /// completes when shutdown finishes. Stop does nothing if Start was
        /// never called. Otherwise it waits for startup, then stops components in reverse order of
        /// their start.
        /// </summary>
        private Task InternalStop()
        {
            return _taskFactory.StartNew(async () =>
            {
                if (_startTask.IsValueCreated)
                {
                    // If startup faulted, this await rethrows, so none of the stop steps run and
                    // the stop task faults as well.
                    await _startTask.Value;

                    await _layerConfigService.StopVolumeChecker();
                    await _adInfoService.StopAdMachineGroupPolling();

                    await  _sessionEventRegistrar.Unregister();

                    _scheduler.Stop();
                }
            }).Unwrap();
        }

        /// <summary>
        /// The exception is passed as the {0} argument of logFormat and formatted with the
        /// invariant culture. With rethrow set, the bare throw keeps the original stack trace.
        /// </summary>
        private void CatchAndLog(Action action, bool rethrow, Level logLevel, string logFormat)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Log.Logger.Log(ThisType, logLevel, new SystemStringFormat(CultureInfo.InvariantCulture, logFormat, ex), null);
                if (rethrow)
                {
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// Used in service start.
    /// </summary>
    public class ServiceManagerStartResult
    {
        public LayerWinService Service { get; set; }

        public bool Started { get; set; }

        public Exception Exception { get; set; }
    }
}
