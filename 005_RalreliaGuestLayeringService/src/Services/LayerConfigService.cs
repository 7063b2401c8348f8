/*
 * Tracks elastic layers being attached to the guest, keeping each layer's state both in memory and
 * in a volatile registry subkey, and pushes configuration for attached layers into the filter
 * configuration service. Attach starts a background disk attach per layer, and a later
 * ConfigureDisksThatAreReady pass assigns config numbers and priorities to layers whose attach
 * finished, rescans volumes, then starts layer services and scripts. The constructor reloads
 * entries found under the registry path, so state survives a restart of the service. A volume
 * checker driven by CheckVolumeStateEvent flags layers for reattach when their volume vanishes,
 * and DetachUserLayer unmounts and detaches a user's layer. The service-wide _mutex serializes
 * configuration passes, volume checks and stopping the checker, while each config's own Mutex
 * guards its attach and detach.
 */
using Castle.Core;
using log4net;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Ralrelia.Guest.Core.Services.Interfaces;
using Ralrelia.Guest.Core.Services.VirtualDisks;
using Ralrelia.Guest.LayeringService.Events;
using Ralrelia.Guest.LayeringService.Interfaces;
using Ralrelia.Guest.LayeringService.Resources;
using Ralrelia.Guest.LayeringService.Services.Assignments.Layers;
using Uni.Core;
using Uni.Core.Attributes;
using Uni.Core.Base.Extensions;
using Uni.Core.Contract;
using Uni.Core.Converters;
using Uni.Core.EventManager.Interfaces;
using Uni.Core.Interfaces;
using Uni.Core.Services.Win32Registry;
using System.ServiceModel;

namespace Ralrelia.Guest.LayeringService.Services
{
	public class LayerConfigService : ILayerConfigService
	{
		private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
		private static readonly ILog EventLog = LogManager.GetLogger("Event." + MethodBase.GetCurrentMethod()?.DeclaringType);

		/// <summary>
		/// In-memory mirror of one layer's registry key: every property setter writes the new value
		/// to both the field and the key, reopening the key on each write.
		/// </summary>
		[Serializable]
		class LayerConfig : ILayerConfig
		{
			[NonSerialized]
			readonly IRegistryRoot _registryRoot;
			[NonSerialized]
			Task _attachTask;
			[NonSerialized]
			readonly ConcurrentQueue<string> _usersToGrantAccess = new ConcurrentQueue<string>();
			[NonSerialized]
			readonly Object _mutex = new Object();

			[NonSerialized]
			ElasticLayer _layer;
			Int32? _configNumber;
			Boolean _isUnmounted;
			String _label;
			String _path;
			Int32? _priority;
			Boolean _reattachNeeded;

			/// <summary>
			/// Rebuilds a config from a key left by an earlier run. AttachTask is created already
			/// finished, completed when a Label was stored and canceled otherwise, so
			/// ConfigureDisksThatAreReady only picks up the completed ones and Attach retries the
			/// canceled ones.
			/// </summary>
			public LayerConfig(IRegistryRoot registryRoot, ILayerConfigKey key)
			{
				_registryRoot = registryRoot;
				_layer = key.Layer;
				_configNumber = key.ConfigNumber;
				_isUnmounted = key.IsUnmounted;
				_label = key.Label;
				_path = key.Path;
				_priority = key.Priority;
				_reattachNeeded = key.ReattachNeeded;

				var source = new TaskCompletionSource<bool>();
				AttachTask = source.Task;
				if (Label != null)
				{
					source.SetResult(true);
				}
				else
				{
					source.SetCanceled();
				}
			}

			/// <summary>
			/// Used for a layer seen for the first time: writing Layer creates the volatile subkey.
			/// AttachTask stays null, so Attach will start the first attach.
			/// </summary>
			public LayerConfig(IRegistryRoot registryRoot, ElasticLayer layer)
			{
				_registryRoot = registryRoot;
				_layer = layer;

				using (var key = OpenKey())
				{
					key.Layer = layer;
				}
			}

			public Object Mutex => _mutex;

			public ElasticLayer Layer
			{
				get { return _layer; }
				set
				{
					using (var key = OpenKey())
					{
						// The Layer value is stored in the key as a string through the JSON
						// converter declared on ILayerConfigKey.
						key.Layer = _layer = value;
					}
				}
			}

			public String Label
			{
				get { return _label; }
				set
				{
					using (var key = OpenKey())
					{
						key.Label = _label = value;
					}
				}
			}

			public String LastPath
			{
				get { return _path; }
				set
				{
					using (var key = OpenKey())
					{
						key.Path = _path = value;
					}
				}
			}

			public Int32? ConfigNumber
			{
				get { return _configNumber; }
				set
				{
					using (var key = OpenKey())
					{
						key.ConfigNumber = _configNumber = value;
					}
				}
			}

			public Boolean ReattachNeeded
			{
				get { return _reattachNeeded; }
				set
				{
					using (var key = OpenKey())
					{
						key.ReattachNeeded = _reattachNeeded = value;
					}
				}
			}

			public Boolean IsUnmounted
			{
				get { return _isUnmounted; }
				set
				{
					using (var key = OpenKey())
					{
						key.IsUnmounted = _isUnmounted = value;
					}
				}
			}

			public Int32? Priority
			{
				get { return _priority;}
				set
				{
					using (var key = OpenKey())
					{
						key.Priority = _priority = value;
					}
				}
			}

			public ConcurrentQueue<String> UsersToGrantAccess => _usersToGrantAccess;
			public Task AttachTask
			{
				get { return _attachTask; }
				set { _attachTask = value; }
			}

			/// <summary>
			/// ConfigNumber is only set by a configuration pass or restored from the registry, so
			/// having one means the filter has been told about this layer.
			/// </summary>
			public Boolean IsConfigurationComplete => _configNumber.HasValue;
			/// <summary>
			/// True only when the last attach ran to completion and neither a lost volume nor a
			/// detach has flagged the layer since.
			/// </summary>
			public Boolean IsSuccessfullyAttached()
			{
				return AttachTask != null
						&& AttachTask.IsCompleted
						&& AttachTask.Status == TaskStatus.RanToCompletion
						&& !ReattachNeeded;
			}

			/// <summary>
			/// Queued SIDs are drained and granted by the next ConfigureDisksThatAreReady pass that
			/// visits this layer.
			/// </summary>
			public void GrantAccessTo(String sid)
			{
				UsersToGrantAccess.Enqueue(sid);
			}

			/// <summary>
			/// CreateSubKey opens the key if it exists and creates it otherwise, under
			/// ConfigKeyPath\{layer id}. The Volatile option keeps it out of the persisted hive, so
			/// it is gone after a reboot. It depends on _layer being set before any setter runs.
			/// </summary>
			ILayerConfigKey OpenKey()
			{
				return _registryRoot.LocalMachine.CreateSubKey(String.Format(ConfigKeyFormat, ConfigKeyPath, _layer.Id), RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryOptions.Volatile).As<ILayerConfigKey>(true);
			}
		}

		/// <summary>
		/// Typed view over the values of one layer's subkey, read by the restart constructor and
		/// written by every LayerConfig setter.
		/// </summary>
		public interface ILayerConfigKey : IDisposable
		{
			[RegistryValue(RegistryValueKind.String)]
			[TypeConverter(typeof(JsonConverter<ElasticLayer>))]
			ElasticLayer Layer { get; set; }

			Int32? ConfigNumber { get; set; }
			Boolean IsUnmounted { get; set; }
			String Label { get; set; }
			String Path { get; set; }
			Int32? Priority { get; set; }
			Boolean ReattachNeeded { get; set; }
		}

		public const String ConfigKeyPath = @"SYSTEM\CurrentControlSet\services\ULayer\Parameters\Volatile\Configs";
		public const String ConfigKeyFormat = @"{0}\{1}";

		/// <summary>
		/// One entry per layer id, added by Attach or the constructor. This class never removes an
		/// entry.
		/// </summary>
		readonly ConcurrentDictionary<ElasticLayerId, LayerConfig> _configs = new ConcurrentDictionary<ElasticLayerId, LayerConfig>();

		readonly IUnifltrConfigurationService _unifltrConfiguration;
		readonly ITaskFactory _taskFactory;
		readonly IRegistryRoot _registryRoot;
		readonly IWindowsServiceManager _windowsServiceManager;
		readonly IShellRunService _shellRunnerService;
		readonly IVolumeService _volumeService;
        readonly IEventManager _eventManager;
	    readonly IUserLayerAttachDetachService _userLayerAttachDetach;
	    readonly IUserLayerService _userLayerService;
	    readonly IWindowsSearchIndexService _windowsSearchIndexService;
        readonly IMachineIdentityService _identityService;
        readonly IFontService _fontService;
	    readonly ITaskScheduleService _taskScheduleService;
	    readonly IPerfMonService _perfMonService;
	    readonly ILayerAttachService _layerAttachService;
		readonly Int32 _maximumConfiguredVolumes;

		readonly Object _mutex = new Object();

		/// <summary>
		/// Next config number to hand out. It is always set by the constructor, so .Value below
		/// cannot fail.
		/// </summary>
		Int32? _configuredCount = null;
		Boolean _stopVolumeChecker;

		public LayerConfigService(IUnifltrConfigurationService unifltrConfiguration
			, ITaskFactory taskFactory
			, IRegistryRoot registryRoot
			, IWindowsServiceManager windowsServiceManager
			, IShellRunService shellRunnerService
			, IVolumeService volumeService
            , IEventManager eventManager
			, IUserLayerAttachDetachService userLayerAttachDetach
            , IMachineIdentityService identityService
			, IUserLayerService userLayerService
			, ILayerAttachService layerAttachService
            , IWindowsSearchIndexService windowsSearchIndexService
            , IFontService fontService
			, ITaskScheduleService taskScheduleService
			, IPerfMonService perfMonService)
		{
			_unifltrConfiguration = unifltrConfiguration;
			_taskFactory = taskFactory;
			_registryRoot = registryRoot;
			_windowsServiceManager = windowsServiceManager;
			_shellRunnerService = shellRunnerService;
			_volumeService = volumeService;
			_eventManager = eventManager;
            _identityService = identityService;
			_userLayerAttachDetach = userLayerAttachDetach;
			_userLayerService = userLayerService;
			_layerAttachService = layerAttachService;
            _windowsSearchIndexService = windowsSearchIndexService;
            _fontService = fontService;
		    _taskScheduleService = taskScheduleService;
		    _perfMonService = perfMonService;

            _maximumConfiguredVolumes = _unifltrConfiguration.MaximumConfiguredVolumes();
		    // V2 and V2EDR modes number configs from 0, and other modes from 1. This holds when no
		    // stored configs exist.
		    _configuredCount = _identityService.ElasticLayerMode == ElasticLayerMode.V2 || _identityService.ElasticLayerMode == ElasticLayerMode.V2EDR ? 0 : 1;

			using (var key = _registryRoot.LocalMachine.OpenSubKey(ConfigKeyPath, RegistryKeyPermissionCheck.ReadSubTree).As<IDisposableDictionary<ElasticLayerId, ILayerConfigKey>>(true))
			{
				if (key != null)
				{
					var maxConfigNum = 0;
					foreach (var item in key)
					{
						LayerConfig config = new LayerConfig(_registryRoot, item.Value);
						// Registry subkey names are unique, so TryAdd only skips an entry if the
						// same id shows up twice.
						_configs.TryAdd(item.Key, config); //-V3043

                        // Resuming after the highest stored number avoids reusing a slot. For
                        // example, stored numbers 0, 1 and 3 give 4. An entry without a number
                        // counts as 0, so a key with only unconfigured entries yields 1 even in V2
                        // mode.
                        maxConfigNum = Math.Max(config.ConfigNumber.GetValueOrDefault(), maxConfigNum);
					}
					_configuredCount = maxConfigNum + 1;
					Log.InfoFormat("Service restart: Repopulated layer configs with {0} entries", _configs.Count);
				}
			}
		}

		public IEnumerable<ILayerConfig> GetExistingConfigs()
		{
			return from i in _configs
				select i.Value;
		}

		/// <summary>
		/// Returns at once; callers wait on AttachTask. A running or successful attach is reused,
		/// and only a missing, faulted, canceled or reattach-flagged one starts a new attach.
		/// </summary>
		public ILayerConfig Attach(ElasticLayer layer, IRequestContext context)
		{
			Log.InfoFormat("Attaching ElasticLayer: Name '{0}' : FileName '{1}'", layer.Name, layer.FileName);
			LayerConfig config = _configs.GetOrAdd(layer.Id, k => new LayerConfig(_registryRoot, layer));

			// A user disk can come back under a different file path. The stored layer is replaced
			// so that later attaches and detaches use the new file, and the Layer setter writes it
			// to the registry.
			if (layer.IsUserDisk && (!String.Equals(layer.FileName, config.Layer.FileName, StringComparison.OrdinalIgnoreCase)))
			{
				Log.WarnFormat("Input param ElasticLayer.FileName != Existing LayerConfig.FileName {1}  New: '{0}' {1}  Old: '{2}')",
					layer.FileName, Environment.NewLine, config.Layer.FileName);
				config.Layer.FileName = layer.FileName;
				config.Layer = layer;
				Log.WarnFormat("User layer path updated to: '{0}'", config.Layer.FileName);

			}

			lock (config.Mutex)
			{
				if (config.AttachTask == null || (config.AttachTask.IsCompleted && (config.AttachTask.Status != TaskStatus.RanToCompletion || config.ReattachNeeded)))
				{
					// An exception thrown by AttachDisk faults this task, which makes the next
					// Attach call retry.
					config.AttachTask = _taskFactory.StartNew(() =>
					{
						AttachDisk(config, context);
					});
				}
			}

			return config;
		}

		/// <summary>
		/// The layers argument decides which not-yet-configured layers may be configured now.
		/// Layers that already have a config number are revisited on every pass for priority,
		/// unmount and access changes.
		/// </summary>
		public void ConfigureDisksThatAreReady(IEnumerable<ILayerConfig> layers, String restrictedUserSid = null)
		{
			HashSet<ILayerConfig> layersToConfig = layers.ToHashSet();
			lock (_mutex)
			{
				List<LayerStartInfo> layersToStart = new List<LayerStartInfo>();
				List<LayerConfig> newlyConfiguredLayers = new List<LayerConfig>();
				Boolean dirtyWdf = false;
				var nonUsePriority = 0;
				// Only layers whose attach ran to completion qualify. Ordering by layer priority
				// and then revision sets the order of the application-layer counter. For example,
				// three application layers sorted this way get priorities 1, 2 and 3, and user
				// disks don't advance the counter.
				foreach (var config in _configs
											.Select(i => new {kvp= i, c = i.Value})
											.Where(i => i.c.AttachTask != null && i.c.AttachTask.Status == TaskStatus.RanToCompletion && ( layersToConfig.Contains(i.c) || i.c.ConfigNumber.HasValue))
											.OrderBy(i => i.c.Layer.Priority)
											.ThenBy(i => i.c.Layer.Id.RevisionNumber)
											.Select(i => i.c))
				{
					if(config.Layer.IsUserDisk==false)
					{
						nonUsePriority ++;
						Log.InfoFormat("Elastic layer {0}.R{1}, priority {2}", config.Layer.Id.LayerId, config.Layer.Id.RevisionNumber, nonUsePriority);
					}
					else 
					{
						// A user disk must have priority -1, an id at or above the fixed lower
						// bound, and revision 1. Any violation throws and leaves the pass before
						// the rescan below.
						if(config.Layer.Priority!=-1)
						{
							Log.Error(String.Format("Invalid user disk priority {0}", config.Layer.Priority));
							throw new System.ArgumentException(String.Format("Invalid user disk priority {0}", config.Layer.Priority));
						}
						if(config.Layer.Id.LayerId < 2630102182384369664L)
						{
							Log.Error(String.Format("Invalid user disk layerId {0}", config.Layer.Id.LayerId));
							throw new System.ArgumentException(String.Format("Invalid user disk layerId {0}", config.Layer.Id.LayerId));
						}
						if(config.Layer.Id.RevisionNumber!=1)
						{
							Log.Error(String.Format("Invalid user disk revNum {0}", config.Layer.Id.RevisionNumber));
							throw new System.ArgumentException(String.Format("Invalid user disk revNum {0}", config.Layer.Id.RevisionNumber));
						}
						Log.InfoFormat("User layer, priority {0} (UL Service prio {1})", config.Layer.Priority, -1);
					}

					// At the volume limit, only an event-log entry is written and the layer stays
					// unconfigured, to be tried again on a later pass. For example, with a maximum
					// of 3 and a count of 3, nothing is configured.
					if (config.ConfigNumber == null)
					{
						if (_configuredCount >= _maximumConfiguredVolumes)
						{
							EventLog.ErrorFormat(EventLogMessages.TooManyConfiguredLayersError, config.Layer.Name, config.Layer.Id.RevisionNumber);
						}
						else
						{
							// Post-increment: the layer takes the current count and the count
							// moves on, so numbers are handed out one by one.
							config.ConfigNumber = _configuredCount++; 
							if(config.Layer.IsUserDisk==false)
								config.Priority = nonUsePriority;
							else
								config.Priority = (int)config.Layer.Priority;

							_unifltrConfiguration.ConfigureDisk(config.ConfigNumber.Value, config.Layer.Id.LayerId, config.Layer.Id.RevisionNumber, config.Label, config.Priority.Value, config.Layer.IsUserDisk);
							dirtyWdf = true;

							newlyConfiguredLayers.Add(config);
						}
					}
					else if (config.Layer.IsUserDisk)
					{
						// Clears the unmounted flag that DetachDisk set, so a user disk that was
						// detached earlier gets mounted again.
						if (_unifltrConfiguration.IsVolumeUnmounted(config.ConfigNumber.Value))
						{
							_unifltrConfiguration.SetVolumeUnmountedFlag(config.ConfigNumber.Value, 0);
							dirtyWdf = true;
						}
					}
					else if(config.Priority!= nonUsePriority)
					{
						config.Priority = nonUsePriority;
						_unifltrConfiguration.SetPackagePriority(config.ConfigNumber.Value, config.Priority.Value);
						dirtyWdf = true;
					}

					String userSid;
					// Grants queued through GrantAccessTo are applied here and taken off the
					// queue, so each grant is sent once.
					while (config.UsersToGrantAccess.TryDequeue(out userSid))
					{
						_unifltrConfiguration.AddAllowedPackage(userSid, config.Layer.Id.LayerId, config.Layer.Id.RevisionNumber);
						dirtyWdf = true;
                    }

                }

                if (restrictedUserSid != null && !_unifltrConfiguration.IsRestrictedUser(restrictedUserSid))
                {
                    // A restricted user is registered with layer id 0 and revision 0, only if the
                    // filter doesn't list the user already.
                    _unifltrConfiguration.AddAllowedPackage(restrictedUserSid, 0, 0);
                    dirtyWdf = true;
                }

                // The rescan happens only when this pass changed something. Services and scripts
                // are set up only for layers configured in this pass, and only after the rescan.
                if (dirtyWdf)
				{
					_unifltrConfiguration.RescanVolumes(_configuredCount.Value);

					foreach (var config in newlyConfiguredLayers)
					{
						var layerServices = _windowsServiceManager.CreateServices(new List<LayerConfig> {config});
						layersToStart.Add(new LayerStartInfo
						{
							Services = layerServices.ToList(),
							ScriptPath = config.Layer.ScriptPath,
							LayerId = config.Layer.Id.LayerId,
							RevisionNumber = config.Layer.Id.RevisionNumber,
							Priority = config.Priority.Value
						});
					}

					if (layersToStart.Any())
					{
						// The query is lazy: Count() enumerates it, and that is what starts each
						// task, one per layer. The tasks are not awaited, so the lock is released
						// while they run.
						var tasks = from startInfo in layersToStart
									select Task.Factory.StartNew(() =>
									{
										LayerStart(startInfo);
									});
						Log.InfoFormat("Started {0} LayerStartTasks", tasks.Count());
					}
				}
			}
		}

		public void StartVolumeChecker()
		{
			Log.InfoFormat("Starting volume checker...");
			// Resets the flag that StopVolumeChecker sets, so checks run again after a restart of
			// the checker.
			_stopVolumeChecker = false;
			_eventManager.Subscribe<CheckVolumeStateEvent>(OnCheckVolumeState);
		}

		public Task StopVolumeChecker()
		{
			Log.InfoFormat("Stopping volume checker...");
			// Taking _mutex makes the stop wait for a running check or configuration pass. The
			// flag stops a check event that was already dispatched from doing anything.
			return _taskFactory.StartNew(() =>
			{
				lock (_mutex)
				{
					_eventManager.Unsubscribe<CheckVolumeStateEvent>(OnCheckVolumeState);
					_stopVolumeChecker = true;
				}
			});
		}

		/// <summary>
		/// Any successfully attached layer whose last path is no longer among the enumerated
		/// volumes is dropped from the volume cache and flagged ReattachNeeded, which makes the
		/// next Attach reattach it.
		/// </summary>
		internal void OnCheckVolumeState(Object sender, CheckVolumeStateEvent eventObj)
		{
			lock (_mutex)
			{
				if (_stopVolumeChecker)
				{
					return;
				}

				//check layers
				var layers = _configs.Where(kvp => kvp.Value.IsSuccessfullyAttached()).Select(kvp => kvp.Value).ToList();
				var volumes = _volumeService.EnumerateVolumes().ToHashSet();
				foreach (var layer in layers)
				{
					lock (layer.Mutex)
					{
						if (!volumes.Contains(layer.LastPath))
						{
							Log.WarnFormat("Can't find the volume {0} @ {1}.  It will be reattached on the next login.", layer.Label, layer.LastPath);
							_volumeService.RemoveVolumeFromCache(layer.LastPath);
							layer.ReattachNeeded = true;
						}
					}
				}
			}
		}

        /// <summary>
        /// Starts the layer's services, then runs its script if it has one, waiting up to 30
        /// seconds for the started services first. V1 mode also registers search-index entries,
        /// fonts and performance counters. Scheduled tasks are added in every mode.
        /// </summary>
        void LayerStart(LayerStartInfo startInfo)
		{
			var startedServices = new List<Uni.Core.Contract.GuestServices.LayerWinServices.LayerWinService>();

			foreach (var service in startInfo.Services)
			{
				if (_windowsServiceManager.StartService(service).Started)
				{
					startedServices.Add(service);
				}
			}

			if (!String.IsNullOrEmpty(startInfo.ScriptPath))
			{
				if (startedServices.Any())
				{
					TimeSpan serviceTimeout = TimeSpan.FromSeconds(30);
					// There are layer paths which don't start services, so no need to wait (and there is 30 second timeout in the failure case)
					if (_windowsServiceManager.WaitForAllServicesRunning(startedServices, serviceTimeout))
					{
						Log.InfoFormat("All {0} services are running", startedServices.Count);
					}
					else
					{
						Log.WarnFormat("Not all services started within {0} seconds", serviceTimeout.TotalSeconds);
					}
				}

				// The call reports success separately from the script's exit code, so both are
				// checked below.
				var success = _shellRunnerService.Run(null, startInfo.ScriptPath, null, out var stdErr, out var stdOut, out var exitCode);
				if (success)
				{
					Log.InfoFormat("Execute script: {0} returned {1}", startInfo.ScriptPath, exitCode);
				}
				else
				{
					Log.ErrorFormat("Failed to execute script: {0} StdOut: {1} StdErr: {2}", startInfo.ScriptPath, stdOut.ToStringWithSeparator("\n"), stdErr.ToStringWithSeparator("\n"));
				}

				// A run that failed or returned a nonzero exit code also gets an event-log entry.
				if (exitCode != 0 || !success)
				{
					EventLog.InfoFormat(EventLogMessages.ScriptPathRunRetunedAStatus, startInfo.ScriptPath, success, exitCode);
				}
			}

            if (_identityService.ElasticLayerMode == ElasticLayerMode.V1)
            {
                _windowsSearchIndexService.AddSearchIndexEntriesFromLayer(startInfo.LayerId, startInfo.RevisionNumber, startInfo.Priority);
                _fontService.AddFontsFromLayer(startInfo.LayerId, startInfo.RevisionNumber, startInfo.Priority);
				_perfMonService.NotifyLayer(startInfo.LayerId, startInfo.RevisionNumber, startInfo.Priority);
            }

			_taskScheduleService.AddTasksFromLayer(
				startInfo.LayerId, startInfo.RevisionNumber, startInfo.Priority);
		}
		
		/// <summary>
		/// Runs on the task started by Attach. It records where the volume landed and clears the
		/// reattach and unmounted flags. On failure, the config is attached to the exception data
		/// and the exception is rethrown, faulting AttachTask.
		/// </summary>
		void AttachDisk(LayerConfig config, IRequestContext context)
		{
			try
			{
				VolumeInfo info = _layerAttachService.AttachDisk(context, config.Layer.FileName, config.Layer.IsUserDisk);
				config.Label = info.Label;
				config.LastPath = info.Path;
				config.ReattachNeeded = false;
				config.IsUnmounted = false;
			}
			catch (Exception ex)
			{
				ex.SetData((ILayerConfig)config);
				throw;
			}
		}

		/// <summary>
		/// User disks always carry revision 1, so the user's layer id plus revision 1 is used as
		/// the key. A layer that never got a config number only has to be marked unmounted, because
		/// the filter doesn't know it.
		/// </summary>
		public void DetachUserLayer(IRequestContext context)
		{
			var layerId = _userLayerService.GetLayerId(context.User);
			if (layerId == 0)
			{
				Log.WarnFormat("LayerId {0} was not found for user {1}", layerId, context.User.Name);
				return;
			}

			var id = new ElasticLayerId(layerId, 1);
			LayerConfig config;
			if (!_configs.TryGetValue(id, out config))
			{
				Log.WarnFormat("ElasticLayerId {0} was not found in the configured layers", id);
				return;
			}

			if (!config.Layer.IsUserDisk)
			{
				Log.WarnFormat("Layer name {0} with Id {1} is an application disk. Detach is not supported", config.Layer.Name, layerId);
				return;
			}

			if (!config.IsConfigurationComplete)
			{
				Log.InfoFormat("Layer {0} was not fully configured. Detach is not necessary", config.Layer.Name);
				config.IsUnmounted = true;
				return;
			}

			lock (config.Mutex)
			{
				Log.InfoFormat("Detaching layer {0} for user {1}'", config.Layer.Name, context.User.Name);
				DetachDisk(config, context);
			}


			// The diagnostic file is written under the user's identity after the detach, outside
			// the config lock.
			context.AsUser(() => _userLayerAttachDetach.LeaveDiagnosticFile(config.Layer.FileName, context.User, false, ""));
		}

		/// <summary>
		/// For a configured user disk, the unmounted flag is set in the filter before the rescan so
		/// the rescan drops the volume, and only then is the file detached. ReattachNeeded makes
		/// the next Attach reattach the disk, and the next configuration pass clears the flag.
		/// </summary>
		void DetachDisk(LayerConfig config, IRequestContext context)
		{
			Log.InfoFormat("Detaching disk: label '{0}', lastPath '{1}', file '{2}'", config.Label, config.LastPath, config.Layer.FileName);
			if (config.Layer.IsUserDisk)
			{
				if (config.ConfigNumber != null)
				{
					config.IsUnmounted = true;
					_unifltrConfiguration.SetVolumeUnmountedFlag(config.ConfigNumber.Value, 1);
				}
			}

			// Passes the count of config numbers handed out so far, matching the rescan done by
			// ConfigureDisksThatAreReady.
			_unifltrConfiguration.RescanVolumes(_configuredCount.Value);
			_layerAttachService.DetachDisk(context, config.Layer.FileName, config.Layer.IsUserDisk);

			config.ReattachNeeded = true;
		}
	}
}
