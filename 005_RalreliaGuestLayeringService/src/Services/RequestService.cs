/*
 * Tracks one request per logical call context, stored under RequestKey. Start rejects a second
 * request while one is current, stores a new context with an increasing id, and returns a
 * disposable wrapper. Disposing that wrapper calls EndRequest, which checks that the same context
 * is still current before freeing the slot.
 */
using System;
using System.Reflection;
using System.Threading;
using Ralrelia.Guest.LayeringService.Interfaces;
using Uni.Core.Base;
using Uni.Core.Base.Interfaces;
using Uni.Core.Interfaces;
using Ralrelia.Guest.Core.Services;
using log4net;

namespace Ralrelia.Guest.LayeringService.Services
{
    public class RequestService : IRequestService
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly ICallContext _callContext;
        private readonly ILayerSettingsService _settings;

        internal static readonly String RequestKey = typeof (RequestContext).FullName;

        /// <summary>
        /// Id counter shared by all requests. Atomic increments give concurrent Start calls
        /// distinct ids.
        /// </summary>
        private int _lastId;

        public RequestService(ICallContext callContext, ILayerSettingsService settings)
        {
            _callContext = callContext;
            _settings = settings;
        }

        public IDisposableValue<IRequestContext> Start(IWindowsIdentity user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            // The id is taken before the active-request check, so a rejected Start still uses up
            // an id.
            var requestId = Interlocked.Increment(ref _lastId);
            Log.InfoFormat("Starting request {0} on behalf of {1}", requestId, user.Name);
            if (Current != null)
            {
                throw new InvalidOperationException("There is already an active request on this thread.");
            }

            var requestConext = new RequestContext
            {
                Id = requestId,
                User = user,
                AsSelfApps = _settings.AsSelfAppAttach,
            };

            Current = requestConext;
            return requestConext.Create(EndRequest);
        }

        public IRequestContext Current
        {
            get
            {
                return _callContext.LogicalGetData(RequestKey) as IRequestContext;
            }
            private set
            {
                _callContext.LogicalSetData(RequestKey, value);
            }
        }

        private void EndRequest(RequestContext requestContext)
        {
            Log.InfoFormat("Ending request {0} started on behalf of {1}", requestContext.Id, requestContext.User.Name);
            // Reference comparison. On a mismatch it throws and the slot stays set.
            if (Current != requestContext)
            {
                throw new InvalidOperationException(
                    "A request must be ended from the same thread from which it started.");
            }

            _callContext.FreeNamedDataSlot(RequestKey);
        }

        [Serializable]
        private class RequestContext : IRequestContext
        {
            public IWindowsIdentity User { get; set; }

            public long Id { get; set; }

            public bool AsSelfApps { get; set; }

            IWindowsId IRequestContext.User
            {
                get { return User; }
            }

            public T AsUser<T>(Func<T> func)
            {
                return ((IIdentity)User).Execute(func);
            }

            /// <summary>
            /// With AsSelfApps set, the function runs directly in the service's own context;
            /// otherwise it goes through AsUser. AsConfigUser follows the same rule.
            /// </summary>
            public T AsAppUser<T>(Func<T> func)
            {
                return AsSelfApps ? func() : AsUser(func);
            }

            public T AsConfigUser<T>(Func<T> func)
            {
                return AsAppUser(func);
            }
        }
    }
}
