/*
 * Keeps a thread-safe map from a Windows identity to its user data, comparing identities only by
 * SID and ignoring case, so two identity objects with the same SID share one entry. Add rejects
 * nulls and throws on a duplicate SID. Get and Remove return null when the SID is absent, and both
 * use DoCommonCacheAction for their null check.
 */
using System;
using System.Collections.Concurrent;
using Uni.Core.Base;
using Ralrelia.Guest.LayeringService.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    public class UserInfoService : IUserInfoService
    {
        /// <summary>
        /// Matches the signature of TryGetValue and TryRemove, so either can be passed to
        /// DoCommonCacheAction.
        /// </summary>
        private delegate bool CacheOutAction(IWindowsId winId, out IUserData item);

        private readonly ConcurrentDictionary<IWindowsId, IUserData> _infoCache;

        public UserInfoService()
        {
            _infoCache = new ConcurrentDictionary<IWindowsId, IUserData>(KeyEqualityComparer<IWindowsId>.Create(
                id => id.Sid,
                StringComparer.InvariantCultureIgnoreCase));
        }

        public void Add(IWindowsId winId, IUserData userData)
        {
            if (winId == null)
                throw new ArgumentNullException(nameof(winId));

            if (userData == null)
                throw new ArgumentNullException(nameof(userData));

            if (!_infoCache.TryAdd(winId, userData))
                throw new ArgumentException("Key already exists.");
        }

        public IUserData Remove(IWindowsId winId)
        {
            return DoCommonCacheAction(winId, _infoCache.TryRemove);
        }

        public IUserData Get(IWindowsId winId)
        {
            return DoCommonCacheAction(winId, _infoCache.TryGetValue);
        }

        private IUserData DoCommonCacheAction(IWindowsId winId, CacheOutAction action)
        {
            if (winId == null)
                throw new ArgumentNullException(nameof(winId));

            IUserData result;
            if (!action(winId, out result))
                return null;

            return result;
        }
    }
}
