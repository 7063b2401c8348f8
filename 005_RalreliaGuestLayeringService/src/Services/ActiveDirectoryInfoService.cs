/*
 * Keeps an in-memory set of security group SIDs for the local computer and refreshes it from the
 * directory whenever a scheduled event fires. StartAdMachineGroupPolling subscribes the refresh
 * handler and sets the schedule to the startup interval. Each refresh asks the query service for
 * the computer's group SIDs, swaps in the new set when it differs, and moves the schedule to the
 * regular interval once a refresh has succeeded. StopAdMachineGroupPolling sets a stop flag and
 * unsubscribes on a background task, under the same lock the handler takes. Failures are written
 * to the event log once per run of errors, and a recovery message is written when a refresh first
 * succeeds again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Uni.Core.Base;
using Uni.Core.Base.Extensions;
using Uni.Core.EventManager.Interfaces;
using Uni.Core.Interfaces;
using Ralrelia.Guest.Core.Services;

using Ralrelia.Guest.LayeringService.Events;
using Ralrelia.Guest.LayeringService.Extensions;
using Ralrelia.Guest.LayeringService.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    public class ActiveDirectoryInfoService : IActiveDirectoryInfoService
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly log4net.ILog EventLog = log4net.LogManager.GetLogger("Event." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Set by StopAdMachineGroupPolling while holding the lock; the handler checks it after
        /// taking the lock and returns at once when it is set.
        /// </summary>
        private bool _stopAdPolling;
        /// <summary>
        /// Records whether the previous refresh threw, so a run of failures writes one warning and
        /// the next success writes one restored message.
        /// </summary>
        private bool _lastAdPollErrored;
        /// <summary>
        /// Stays false until the first successful refresh; while it is false, the schedule keeps
        /// using the startup interval.
        /// </summary>
        private bool _initialScanComplete;
        private readonly IEventManager _eventManager;
        private readonly IActiveDirectoryQueryService _adQueryService;
        private readonly ITaskFactory _taskFactory;
        private readonly IWindowsPassthroughService _windowsPassthrough;
        private readonly IAdjustablePeriodScheduleEvent<RefreshLocalMachineGroupsEvent> _scheduledEvent;
        private readonly ILayerSettingsService _settings;

        /// <summary>
        /// Serializes refreshes and stopping; the handler only tries this lock, so a refresh that
        /// fires while the lock is held is skipped, not queued.
        /// </summary>
        private readonly object _mutex = new object();
        /// <summary>
        /// Replaced by a new set when the groups change and never modified in place, so a set
        /// already handed out by MachineGroupSidList is not altered by later refreshes.
        /// </summary>
        private HashSet<string> _machineGroupSidList = new HashSet<string>();

        public ActiveDirectoryInfoService(IEventManager eventManager,
                                          IActiveDirectoryQueryService activeDirectoryQueryService,
                                          ITaskFactory taskFactory,
                                          IWindowsPassthroughService windowsPassthrough,
                                          IAdjustablePeriodScheduleEvent<RefreshLocalMachineGroupsEvent> scheduledEvent,
                                          ILayerSettingsService settings)
        {
            _eventManager = eventManager;
            _adQueryService = activeDirectoryQueryService;
            _taskFactory = taskFactory;
            _windowsPassthrough = windowsPassthrough;
            _scheduledEvent = scheduledEvent;
            _settings = settings;

        }

        public void StartAdMachineGroupPolling()
        {
            Log.Info("Starting AD Machine group polling");
            _stopAdPolling = false;

            // Subscribe to timer event for AD querying
            _eventManager.Subscribe<RefreshLocalMachineGroupsEvent>(OnRefreshLocalMachineGroups);
            // The schedule starts on the startup interval; the handler's finally block switches it
            // to the regular interval after the first successful scan.
            _scheduledEvent.SetPeriod(GetPeriod(true));
        }

        public Task StopAdMachineGroupPolling()
        {
            Log.InfoFormat("Stopping AD Machine group polling...");

            // The lock makes this task wait for any refresh in progress to finish, and the
            // returned task completes once the flag is set and the handler is unsubscribed.
            return _taskFactory.StartNew(() =>
            {
                lock (_mutex)
                {
                    _stopAdPolling = true;

                    // Unsubscribe from timer event for AD querying
                    _eventManager.Unsubscribe<RefreshLocalMachineGroupsEvent>(OnRefreshLocalMachineGroups);
                }
            });
        }

        public IEnumerable<String> MachineGroupSidList
        {
            get { return _machineGroupSidList; }
        }

        /// <summary>
        /// idempotent method that will update the local machine group list
        /// </summary>
        private void OnRefreshLocalMachineGroups(object sender, RefreshLocalMachineGroupsEvent eventObj)
        {
            var taken = false;
            // TryEnter with no timeout returns at once; taken stays false when another refresh or
            // a stop holds the lock.
            Monitor.TryEnter(_mutex, ref taken);
            if (!taken || _stopAdPolling)
            {
                return;
            }

            try
            {
                // The query throws ArgumentException when the computer is not found in the domain;
                // that and any other exception fall through to the catch below.
                var machineGrouSids = _adQueryService.GetSecurityGroupSidsForComputer(_windowsPassthrough.GetMachineName())
                                                     .ToHashSet();

                Log.DebugFormat("Machine Group SID(s) found: {0}",
                                machineGrouSids.ConvertSidsToNames()
                                               .ToStringWithSeparator());

                // SetEquals ignores order, so the same SIDs returned in a different order do not
                // count as a change and leave the set untouched.
                if (!_machineGroupSidList.SetEquals(machineGrouSids))
                {
                    _machineGroupSidList = machineGrouSids;
                    Log.InfoFormat("Machine Group SID(s): {0}",
                             _machineGroupSidList.ConvertSidsToNames()
                                                 .ToStringWithSeparator());
                }
                else
                {
                    Log.DebugFormat("Machine Groups have not changed");
                }

                if (_lastAdPollErrored)
                {
                    Log.InfoFormat(Resources.EventLogMessages.RefreshFromAdRestored);
                    EventLog.InfoFormat(Resources.EventLogMessages.RefreshFromAdRestored);
                }
                _lastAdPollErrored = false;
                GC.Collect();

                _initialScanComplete = true;

            }
            catch (Exception e)
            {
                if (!_lastAdPollErrored)
                {
                    Log.WarnFormat("Error encountered while refreshing machine groups from AD: {0}", e);
                    EventLog.WarnFormat(Resources.EventLogMessages.RefreshFromAdError);
                }
                _lastAdPollErrored = true;
            }
            finally
            {
                // Runs after both success and failure. For example, if the first refresh throws,
                // _initialScanComplete stays false and the startup interval is kept, so retries
                // continue at the startup pace until one succeeds.
                _scheduledEvent.SetPeriod(GetPeriod(startup: !_initialScanComplete));

                Monitor.Exit(_mutex);
            }
        }

        private TimeSpan GetPeriod(bool startup)
        {
            return startup ? _settings.StartupGroupRefreshInterval : _settings.GroupRefreshInterval;
        }
    }
}
