/*
 * Developer command-line verbs, each a standalone action that calls one or two injected services
 * and prints its result to the console. The verbs cover several areas: writing share assignment
 * JSON files, creating a user layer disk, holding a file lock, configuring drivers and services,
 * showing identity and group SIDs, compositing a layer through the remote engine, stress-testing
 * VHD attach and detach, firing engine events and reading quotas. The only state is the set of
 * readonly service references filled by the constructor, so the verbs need no particular call
 * order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.ServiceProcess;
using System.Diagnostics;
using System.Threading.Tasks;
using Castle.Windsor;
using CLAP;
using Ralrelia.Guest.Core;
using Ralrelia.Guest.Core.Remote.Interfaces;
using Ralrelia.Guest.Core.Remote.Interfaces.Commands;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.Core.Services.Interfaces;
using Ralrelia.Guest.Core.Services.VirtualDisks;
using Ralrelia.Guest.LayeringService.Extensions;
using Ralrelia.Guest.LayeringService.Interfaces;
using Ralrelia.Guest.LayeringService.Services;
using Uni.Core.Base.Extensions;
using Uni.Core.Contract.GuestServices;
using Uni.Core.Interfaces;
using Uni.Core.Lifecycle;
using Uni.Core.Services;
using Uni.Core.Base;

namespace Ralrelia.Guest.LayeringService.CmdLine.Targets
{
	[ExcludeFromCodeCoverage]
	public class Dev
	{
		private readonly IUserLayerService _userLayerService;
		private readonly IUniRsdConfigurationService _rsdConfigService;
		private readonly IUnifltrConfigurationService _cfsConfigService;
		private readonly IWindowsServiceControl _serviceControl;
		private readonly IWindowsPassthroughService _windowsPassthroughService;
		private readonly IRemoteLayeringServiceFactory _remoteLayeringServiceFactory;
		private readonly IFileService _filePassthrough;
		private readonly ICoreHelperService _coreHelper;
		private readonly IFileLockingService _fileLocker; 
        private readonly IVirtualDiskService _virtualDiskService; 
        private readonly IVirtualDiskFactory _virtualDiskFactory;
        private readonly IActiveDirectoryQueryService _adQueryService;
        private readonly IQuotaService _quotaService;
        private readonly ITokenService _tokenService;
        private readonly IGuestFileProducerConsumer _guestFileProducer;
        private readonly ILayerSettingsService _settings;
        /// <summary>
        /// Read by ListShareAssignments. CreateShareAssignments does not go through this object; it
        /// writes its JSON files directly with the file producer.
        /// </summary>
        private readonly Services.Assignments.Interfaces.IAssignmentDatabase<ShareInfo> _shareAssignmentDatabase;
        private readonly IRequestService _requestService;
        private readonly IUserInfoService _userInfoService;

        /// <summary>
        /// Assigns each injected service to its field without checking it, so a null dependency
        /// only fails when a verb first uses it.
        /// </summary>
        public Dev(
			IUserLayerService userLayerService, 
            IUniRsdConfigurationService rsdConfigService, 
            IUnifltrConfigurationService cfsConfigService, 
            IWindowsServiceControl serviceControl,
			IWindowsPassthroughService windowsPassthroughService,
            IRemoteLayeringServiceFactory remoteLayeringServiceFactory,
            IFileService filePassthrough,
			ICoreHelperService coreHelper,
			IFileLockingService fileLocker,
            IVirtualDiskService virtualDiskService, 
            IVirtualDiskFactory virtualDiskFactory,
            IActiveDirectoryQueryService adQueryService,
            IQuotaService quotaService,
            ITokenService tokenService,
            IGuestFileProducerConsumer guestFileProducer,
            ILayerSettingsService settings,
            Services.Assignments.Interfaces.IAssignmentDatabase<ShareInfo> shareAssignmentDatabase,
            IRequestService requestService,
            IUserInfoService userInfoService
			)
		{
		    _virtualDiskFactory = virtualDiskFactory;
		    _virtualDiskService = virtualDiskService;
			_userLayerService = userLayerService;
		    _rsdConfigService = rsdConfigService;
		    _cfsConfigService = cfsConfigService;
		    _serviceControl = serviceControl;
			_windowsPassthroughService = windowsPassthroughService;
		    _remoteLayeringServiceFactory = remoteLayeringServiceFactory;
		    _filePassthrough = filePassthrough;
			_coreHelper = coreHelper;
		    _fileLocker = fileLocker;
		    _adQueryService = adQueryService; 
            _quotaService = quotaService;
		    _tokenService = tokenService;
		    _guestFileProducer = guestFileProducer;
		    _settings = settings;
		    _shareAssignmentDatabase = shareAssignmentDatabase;
		    _requestService = requestService;
		    _userInfoService = userInfoService;
		}

        /// <summary>
        /// Each argument has the form "sharePath=principal", and a share may appear in several
        /// arguments. If an argument has no '=', split[1] throws IndexOutOfRangeException. Any text
        /// after a second '=' is dropped.
        /// </summary>
        [Verb]
        public void CreateShareAssignments(string[] assignments)
        {
		    var assignmentsWithPriority = assignments.Select(s => new {s, split = s.Split('=') })
		        .Select(a => new {SharePath = a.split[0].Trim(), Principle = a.split[1].Trim()}).ToLookup(s => s.SharePath, s=>s.Principle, StringComparer.OrdinalIgnoreCase);
            var shareFile = new ShareInfoFile();
            var shareAssignments = new List<ShareAssignment>();
            foreach (var shareGroup in assignmentsWithPriority)
            {
                // The ids run 1, 2, 3… in first-appearance order, and Priority is set to the same
                // number. In the example above, \\srv\a gets Id and Priority 1 and \\srv\b gets 2.
                int id = shareFile.Shares.Count + 1;
                shareFile.Shares.Add(new ShareInfo() {Id = id, Path = shareGroup.Key, Priority = id});
                // NTAccount.Translate throws IdentityNotMappedException for a name it cannot
                // resolve. Because this happens inside the loop, neither file is written when that
                // occurs.
                shareAssignments.AddRange(shareGroup.Select(x => new ShareAssignment()
                {
                    ShareId = id,
                    Name = x,
                    Sid = new NTAccount(x).Translate(typeof(SecurityIdentifier)).ToString()
                }));
            }

            // Shares.json is written before ShareAssignments.json. If the second write throws, the
            // first file is already on disk.
            _guestFileProducer.SerializeToFile(Path.Combine(_settings.LayerRepositoryPath, "Shares.json"), shareFile);
            _guestFileProducer.SerializeToFile(Path.Combine(_settings.LayerRepositoryPath, "ShareAssignments.json"), shareAssignments);
        }

        [Verb]
        public void ListShareAssignments()
        {
            // Lists only the items assigned to the identity this process runs as.
            Console.WriteLine(_shareAssignmentDatabase.GetItemsAssignedTo(_windowsPassthroughService.GetCurrentId()).ToDebugString());
        }

        [Verb] 
        public void CreateUserLayer(string user)
        {
            try
            {
                // Any exception is caught and reported, and the layer disk creation goes ahead
                // regardless.
                _tokenService.EnableRequiredPrivileges();
            }
            catch (Exception)
            {
                Console.WriteLine("Failed to enable some privileges.  Continuing anyway.");
            }
            // With a user name, the request runs under a FakeWindowsId whose SID is the name with
            // " SID" appended. With no name, it runs as the calling account. The request context
            // is disposed once the disk check returns. The user gets its data first, as at logon.
            using (var ctx = _requestService.Start(user != null ? new FakeWindowsId(user, user+" SID", null) : _windowsPassthroughService.GetCurrentId()))
            {
                _userInfoService.Add(ctx.Value.User, new UserData());
                _userLayerService.EnsureUserLayerDiskExists(ctx.Value);
            }
        }

        [Verb] 
        public void Lock([Parameter(Required = true)] string file, bool exclusive)
        {
           
            // FileShare.ReadWrite lets other handles still open the file, so only the lock itself
            // contends. Exclusive mode opens the file for ReadWrite and shared mode opens it for
            // Read. The inner using is disposed first, so the lock is released before the stream
            // closes.
            using (var fs = new FileStream(file, FileMode.Open, exclusive ? FileAccess.ReadWrite : FileAccess.Read, FileShare.ReadWrite))
            using (_fileLocker.Aquire(fs.SafeFileHandle.DangerousGetHandle(), exclusive ? FileLockType.Exclusive : FileLockType.Shared, length: null))
            {
                Console.WriteLine("Lock {0} aquired.", exclusive ? "exclusive" : "shared");
                Console.WriteLine("Press any key to release lock...");
                // Blocks until a key is pressed, holding the lock until then. Passing true keeps
                // the key from being echoed.
                Console.ReadKey(true);
            }
            
        }

        [Verb(Description = "Configure unirsd.sys")]
        public void ConfigureUniRsd()
        {
            _rsdConfigService.Configure();
        }

        [Verb(Description = "Configure unifltr and unikc so you're ready to composite")]
        public void ConfigureCFS(string uepLabel)
        {
            // Throws before any configuration change when the label is null or empty.
            Guard.ArgumentNotNullOrEmpty(uepLabel, "uepLabel");
            _cfsConfigService.ConfigureVdiUserDisk(uepLabel);
        }

        [Verb]
		public void SetStartType([Parameter(Aliases = "s", Required = true)] string service, [Parameter(Aliases = "t", Required = true)] ServiceStartMode type)
		{
			_serviceControl.SetStartType(service, type);
		}

		[Verb]
        public void GetUsersGroupSids()
        {
            var id = _windowsPassthroughService.GetCurrentId();
            var sids = id.GroupSids;
            // A null list gets this message. An empty list instead prints the header line with no
            // entries.
            if (sids == null)
            {
                Console.WriteLine("Not a member of any groups");
                return;
            }
			// Formats each SID as "SID (DOMAIN\name)". The SecurityIdentifier constructor throws
			// on a malformed string, and Translate throws for a SID it cannot map; either aborts
			// the whole output, including the user's own SID in the header.
			Func<string, string> convert = s => $"{s} ({new SecurityIdentifier(s).Translate(typeof(NTAccount))})";
			Console.WriteLine(
				"Found group SIDs for user {0}: \r\n{1}", 
				convert(id.Sid), 
				sids.Select(convert).ToStringWithSeparator(Environment.NewLine)
            );
        }

        [Verb(Description = "Starts compositing the given layer on the current system.")]
        public void Composite(
            [Parameter(Required = true, Description = "The ID of the layer to composite.")]
            long id,
            [Parameter(Required = false, Aliases = "rev", Description = "The revision of the layer to composite.  If not provided, the latest revision is used.")]
            int? revision,
            [Parameter(Required = false, Aliases = "l", Description = "Path of file to launch after compositing has completed.")]
            string launch)
	    {
	        // The engine scope is disposed at the end of this block, before any launch attempt.
	        // The command's return value is not examined.
	        using (var engine = _remoteLayeringServiceFactory.ScopeResultOf(f => f.Create()))
	        {
                engine.Value.CompositeLayer(new CompositeLayerCommand()
                {
                    Id = id,
                    Revision = revision,
                });

	        }

            if (launch != null)
            {
                // vertical machines takes time to become logged in.  Repeatedly try until the host file appears 
                // and we can read it
                for (int i = 0; i < 10; i++) // try 10 times a second
                {
                    // If the file never becomes readable within the ten checks (about one second
                    // of 100 ms sleeps), the verb ends without launching anything and without a
                    // message.
                    if (_filePassthrough.FileExistsAndCanRead(launch))
                    {
                        var startInfo = new ProcessStartInfo(launch);
                        // Shell execution lets a document path open in its associated application.
                        // ErrorDialog shows a Windows error dialog if the start fails.
                        startInfo.UseShellExecute = true;
                        startInfo.ErrorDialog = true;
                        using (Process.Start(startInfo))
                        {
                            // we don't wait for termination, nor do we verify it's still running.  We just launch it then exit.
                        }

                        break;
                    }
                    else
                    {
                        _coreHelper.ThreadSleep(TimeSpan.FromMilliseconds(100));
                    }
                }
            }
	    }

        [Verb(Description = "Attaches and detaches all VHDs in the specified location, in parallel, in a random order. Reports attaches that take longer than specified.")]
        public void AttachThemAll(string path, [Parameter(Default=3)]int longAttachThresholdInSeconds)
        {
            // A three-letter extension pattern such as "*.vhd" also matches longer extensions that
            // begin with it, so ".vhdx" files are picked up too.
            var files = Directory.GetFiles(path, "*.vhd");
            if (files.Length == 0)
            {
                Console.WriteLine("No VHDs found. Nothing to do.");
                return;
            }

            // Seeding from a new GUID's hash gives a different order on each run.
            var randomizer = new Random(Guid.NewGuid().GetHashCode());

            // OrderBy is deferred, so each enumeration below draws new random keys. As a result,
            // the detach pass runs in a different random order from the attach pass.
            var randomizedFiles = files.OrderBy(x => randomizer.Next());

            // Runs one task per file and waits for every attach before any detach starts. If any
            // task throws, WaitAll raises an AggregateException once all tasks finish, and the
            // detach pass is skipped.
            Task.WaitAll(randomizedFiles.Select(file => Task.Factory.StartNew(() =>
            {
                var longAttachThreshold = TimeSpan.FromSeconds(longAttachThresholdInSeconds);
                var attachDuration = new Stopwatch();
                attachDuration.Start();
                // The open handle is disposed right after Commit. That is why the second pass
                // reopens each file by its path to detach it.
                using (var disk = _virtualDiskService.Open(file, VirtualDiskOpenMode.ReadOnly))
                    _virtualDiskService.Attach(disk.Disk, VirtualDiskAttachOptions.ReadOnly | VirtualDiskAttachOptions.NoDriveLetter | VirtualDiskAttachOptions.NoLocalHost)
                        .Commit();
                attachDuration.Stop();
                // The timing covers open, attach and disposal together. With the default threshold
                // of 3 (3000 ms), a 3200 ms attach prints a timestamp, then "Long Attach: 3.2s - "
                // followed by the file path.
                if (attachDuration.ElapsedMilliseconds > longAttachThreshold.TotalMilliseconds)
                    Console.WriteLine("{2} Long Attach: {0}s - {1}", TimeSpan.FromMilliseconds(attachDuration.ElapsedMilliseconds).TotalSeconds, file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            })).ToArray());

            Task.WaitAll(randomizedFiles.Select(file => Task.Factory.StartNew(() =>
            {
                using (var diskHolder = VirtualDiskHolder.Open(_virtualDiskFactory, file, VirtualDiskAccess.DetachReadWrite))
                {
                    diskHolder.Disk.Detach();
                }
            })).ToArray());
        }

        [Verb(Description = "Displays the groups we found for the machine.")]
        public void DisplayMachineGroups()
        {
            var machineName = Environment.MachineName;
            Console.WriteLine("Our name is: {0}", machineName);
            var groups = _adQueryService.GetSecurityGroupSidsForComputer(machineName);

            // Looks up groups by the machine's NetBIOS name from Environment.MachineName.
            Console.WriteLine("Found {0} result(s):", groups.Count);
            foreach (var groupSid in groups.ConvertSidsToNames())
                Console.WriteLine(groupSid);
        }

        [Verb(Description = "Fire any ILayeringServiceEvent to the EventManger.  Run without a parameter to see a list of all available events.")]
        public void Fire([Parameter(Required = false, Description = "The name of the event to fire.")] string eventToFire)
        {
            using (var engine = _remoteLayeringServiceFactory.ScopeResultOf(f => f.Create()))
            {
                var result = engine.Value.FireEvent(new FireEventCommand() {EventName = eventToFire});
                // When no event fired, a warning appears only if a name was given, followed by the
                // list of valid names. A successful fire prints nothing.
                if (!result.FiredEvent)
                {
                    if (eventToFire != null) Console.WriteLine($"WARNING: Failed to fire the event: {eventToFire}.  Confirm it is valid.");
                    Console.WriteLine("All available events:");
                    foreach (var e in result.AvailableEvents)
                    {
                        Console.WriteLine($"\t{e}");
                    }
                }
            }
        }

        [Verb(Description = "Check the Quota for the specified directory")]
        public void CheckQuotaOf(
            [Parameter(Required = true, Description = "The directory to check quota on")]
            string directory)
        {
            var quota = _quotaService.GetQuotaInBytesFor(directory);
            // A null quota prints as "Default"; otherwise the raw byte count is shown.
            Console.WriteLine("Quota: {0}", quota.HasValue ? quota.ToString() : "Default");
        }
    }
}
