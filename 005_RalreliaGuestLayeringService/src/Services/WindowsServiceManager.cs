/*
 * Creates and starts Windows services listed in layer service files, then waits for them to run.
 * CreateServices reads each layer's service file from its last path and creates every listed
 * service through IWindowsServiceControl. It returns only the services created without error, and
 * callers pass those to StartService and WaitForAllServicesRunning. Failures are logged per
 * service rather than thrown.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;
using Uni.Core.Base.Extensions;
using static Uni.Core.Contract.GuestServices.LayerWinServices;
using Uni.Core.Services;
using Ralrelia.Guest.Core.Services.Interfaces;
using Ralrelia.Guest.LayeringService.Interfaces;

#endregion

namespace Ralrelia.Guest.LayeringService.Services
{
	public class WindowsServiceManager : IWindowsServiceManager
	{
		private readonly IWindowsServiceControl _windowsServiceControl;
		private readonly ILayerServiceFileReader _layerServiceFileReader;

		private readonly ICoreHelperService _coreHelperService;
		private readonly IUserServicesService _userServicesService;

		private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public WindowsServiceManager(IWindowsServiceControl windowsServiceControl,
			ILayerServiceFileReader layerServiceFileReader, ICoreHelperService coreHelperService,
			IUserServicesService userServicesService)
		{
			_windowsServiceControl = windowsServiceControl;
			_layerServiceFileReader = layerServiceFileReader;
			_coreHelperService = coreHelperService;
			_userServicesService = userServicesService;
		}
		
		// Creates all services and returns a list of created services
		public IEnumerable<LayerWinService> CreateServices(IEnumerable<ILayerConfig> layerConfigs)
		{
			var servicesCreated = new List<LayerWinService>();
			layerConfigs.ForEach(x =>
			{
				var path = x.LastPath;
				// A null container means the layer contributes no services.
				var container = _layerServiceFileReader.ReadLayerServiceFile(path, x.Layer.Id.LayerId);
				if (container != null)
				{
					foreach (var layerService in container.Services)
					{
						try
						{
							// The user layer's start value is only compared and logged; the
							// service is still created with the layer's own value.
							var startValue = _userServicesService.GetStartValueForUserService(layerService, layerService.Start);
							if (startValue != layerService.Start)
							{
								Log.Info(
									$"Service '{layerService.Name}' start value ({layerService.Start}) in the layer {x.Layer.Id.LayerId} " +
									$"doesn't match user layer start value {startValue}");
							}
							Log.InfoFormat("Creating service '{0}'", layerService.Name);
							var startAsUint = (uint) layerService.Start;
							// Boot (0) and system (1) start types are created as automatic (2),
							// but the LayerWinService object keeps its original value.
							if (layerService.Start == 0x0 || layerService.Start == 0x1)
							{
								Log.Info($"Service '{layerService.Name}' has a start value of {layerService.Start}. Setting it to 2.");
								startAsUint = 0x2;
							}
							_windowsServiceControl.CreateService(layerService.Name, layerService.DisplayName,
								layerService.ImagePath,
								(uint) layerService.Type, startAsUint, (uint) layerService.ErrorControl,
								layerService.ObjectName);
							servicesCreated.Add(layerService);
						}
						catch (Exception)
						{
							Log.WarnFormat("Could not create service '{0}' so we will not try to start it", layerService.Name);
						}
					}
				}
			});
			return servicesCreated;
		}

		public ServiceManagerStartResult StartService(LayerWinService service)
		{
			try
			{
				// Start values 0 to 2 are started. CreateServices keeps the original value on the
				// object, so boot and system start services are still started here. Demand (3) and
				// disabled (4) services are skipped.
				if (service.Start == 0 || service.Start == 1 || service.Start == 2)
				{
					Log.InfoFormat("Starting service '{0}'", service.Name);
					_windowsServiceControl.StartService(service.Name, 30000, false);
					return new ServiceManagerStartResult {Service = service, Started = true};
				}
				Log.InfoFormat("Skipping service '{0}'", service.Name);
				return new ServiceManagerStartResult {Service = service, Started = false};
			}
			catch (Exception ex)
			{
				Log.Info("Skipping the service '" + service.Name + "' due to internal error. It is likely not configured properly.");
				return new ServiceManagerStartResult {Service = service, Started = false, Exception = ex};
			}
		}

		public bool WaitForAllServicesRunning(List<LayerWinService> services, TimeSpan maxWait)
		{
			var intervalTime = TimeSpan.FromSeconds(5);
			// Example: a maxWait of 12 s gives 12 / 5 = 2, plus 1, so 3 checks. Each failed check
			// is followed by a 5 s sleep, so a false result can take up to 15 s. An empty list
			// returns true on the first check.
			var numTriesPossible = ((int) (maxWait.TotalSeconds/intervalTime.TotalSeconds)) + 1;

			while (numTriesPossible-- > 0)
			{
				if (services.All(s => _windowsServiceControl.IsServiceRunning(s.Name)))
					return true;

				_coreHelperService.ThreadSleep(intervalTime);
			}
			return false;
		}
	}
}
