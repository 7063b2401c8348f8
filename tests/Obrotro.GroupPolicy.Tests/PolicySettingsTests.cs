using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Obrotro.GroupPolicy.Accessors;
using Obrotro.ICA;
using Xunit;

namespace Obrotro.GroupPolicy.Tests
{
    /// <summary>
    /// Runs on Mono's registry in the folder MONO_REGISTRY_PATH names; each test starts with no
    /// Obrotro keys.
    /// </summary>
    public class PolicySettingsTests
    {
        /// <summary>
        /// The policy path is read before the local one unless the lock setting says otherwise.
        /// </summary>
        private const string Policy = @"SOFTWARE\Policies\Obrotro\WinstationSettings";
        private const string Local = @"SOFTWARE\Obrotro\WinstationSettings";

        public PolicySettingsTests()
        {
            // Passing false makes a missing key no error, so the first test on a clean registry
            // works too.
            foreach (string key in new[] { @"SOFTWARE\Policies\Obrotro", @"SOFTWARE\Obrotro", @"SYSTEM\CurrentControlSet\Control\Obrotro" })
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
        }

        private static void Set(string key, string name, object value)
        {
            // CreateSubKey opens the key if it is already there, so Set can write to any path
            // again.
            using (RegistryKey registryKey = Registry.LocalMachine.CreateSubKey(key)) registryKey.SetValue(name, value);
        }

        [Fact]
        public void AccessorReturnsThePolicyValueInItsTypeAndItsDefaultWhenAbsent()
        {
            // Built before anything is written; with a bypassed cache the same accessor reads the
            // values written later.
            var winstation = new WinstationAccessors(LockSetting.CachedPolicy, CacheSetting.BypassCache);
            var io = new IOSettingsAccessors(LockSetting.FORCE_USE_ICAFILE, CacheSetting.CACHE_PASS_FORWARD);
            // With no keys, each setting returns its default: 1, true, -1 and an empty list.
            Assert.Equal(1, winstation.WsConfigCount);
            Assert.True(winstation.WsConfigEnable);
            Assert.Equal(-1, new LegacyAudioSettingsAccessors(1).SndRecSleep);
            Assert.Empty(io.VirtualClipboardAdditionalFormats);

            Set(Policy, "WsConfigCount", 3);
            // A stored 0 reads back as false.
            Set(Policy, "WsConfigEnable", 0);
            Set(@"SOFTWARE\Policies\Obrotro\IOSettings", "VirtualClipboardAdditionalFormats", new[] { "HTML Format", "Rich Text Format" });
            Assert.Equal(3, winstation.WsConfigCount);
            Assert.False(winstation.WsConfigEnable);
            Assert.Equal(new[] { "HTML Format", "Rich Text Format" },
                new IOSettingsAccessors(LockSetting.FORCE_USE_ICAFILE, CacheSetting.CACHE_PASS_FORWARD).VirtualClipboardAdditionalFormats);
        }

        [Fact]
        public void SettingIsFoundUnderItsBasePathOrTheRootForAnEmptyPathByItsPropertyName()
        {
            // The seamless settings live under their own base path outside SOFTWARE;
            // EnforceAutoLogon sits directly under the policy root.
            Set(@"SYSTEM\CurrentControlSet\Control\Obrotro\Wfshell\TWI", "PublishedAppCommandLineFlag", 7);
            Set(@"SOFTWARE\Policies\Obrotro", "EnforceAutoLogon", 0);
            Assert.Equal(7, new SeamlessAccessors(LockSetting.Forced, CacheSetting.Bypass).PublishedAppCommandLineFlags);
            Assert.False(new ICASettingsAccessors(LockSetting.Local, CacheSetting.BypassOnCacheFailure).EnforceAutoLogon);
        }

        [Fact]
        public void ValueWrittenForASessionIsReadForThatSessionOnlyUntilCleaned()
        {
            Set(Policy, "WsConfigCount", 3);
            // The value written for session 5 is read only by session 5; session 6 still gets the
            // policy value.
            PolicyWriter.SetSetting(typeof(WinstationAccessors), 5, "WsConfigCount", 9);
            Assert.Equal(9, new WinstationAccessors(5).WsConfigCount);
            Assert.Equal(3, new WinstationAccessors(6).WsConfigCount);

            Guid sessionKey = Guid.NewGuid();
            // A session key maps its GUID to session 5, and deleting it makes the GUID fall back
            // to the policy value.
            PolicyWriter.WriteSessionKey(sessionKey, 5);
            Assert.Equal(9, new WinstationAccessors(sessionKey).WsConfigCount);
            PolicyWriter.DeleteSessionKey(sessionKey);
            Assert.Equal(3, new WinstationAccessors(sessionKey).WsConfigCount);

            // Cleaning removes the session's subtree, so session 5 falls back to the policy value
            // too.
            PolicyWriter.CleanRegistry(typeof(WinstationAccessors), 5);
            Assert.Equal(3, new WinstationAccessors(5).WsConfigCount);
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\ICA\Session\5\WinstationSettings"));
        }

        [Fact]
        public void ValueWrittenThroughAnAccessorIsReadBackAndAnUndeclaredNameIsRefused()
        {
            var accessors = new WinstationAccessors(LockSetting.Forced, CacheSetting.Bypass);
            PolicyWriter.SetSetting(accessors, "WsConfigCount", 4);
            PolicyWriter.SetSetting(accessors, "LocalhostOnlyAccess", true);
            PolicyWriter.SetSetting(new WinstationAccessors(5), "WsConfigCount", 8);
            Assert.Equal(4, accessors.WsConfigCount);
            Assert.True(accessors.LocalhostOnlyAccess);
            Assert.Equal(8, new WinstationAccessors(5).WsConfigCount);

            var io = new IOSettingsAccessors(LockSetting.Exclusive, CacheSetting.NoCache);
            PolicyWriter.SetSetting(io, "VirtualClipboardAdditionalFormats", new List<string> { "PNG" });
            Assert.Equal(new[] { "PNG" }, io.VirtualClipboardAdditionalFormats);
            // Writing null removes the value, and the setting reads back as its default of 1.
            PolicyWriter.SetSetting(accessors, "WsConfigCount", null);
            Assert.Equal(1, accessors.WsConfigCount);

            // A name the accessor type does not declare is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => PolicyWriter.SetSetting(typeof(WinstationAccessors), 5, "NoSuchSetting", 1));
        }

        [Fact]
        public void LocalValueOverridesThePolicyUnlessTheSettingIsForced()
        {
            Set(Policy, "WsConfigCount", 3);
            Set(Local, "WsConfigCount", 4);
            // The local value 4 beats the policy value 3, but Forced reads only the policy.
            Assert.Equal(4, new WinstationAccessors(LockSetting.LOCAL_AND_POLICY, CacheSetting.UPDATE_AND_LOAD_CACHED_VALUE).WsConfigCount);
            Assert.Equal(3, new WinstationAccessors(LockSetting.Forced, CacheSetting.Bypass).WsConfigCount);

            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Policies\Obrotro");
            // With the policy gone, Forced returns the default 1 and ignores the local value 4.
            Assert.Equal(1, new WinstationAccessors(LockSetting.Forced, CacheSetting.Bypass).WsConfigCount);
        }

        [Fact]
        public void CachedValueIsServedUntilANewAccessorReadsAgain()
        {
            Set(Policy, "WsConfigCount", 3);
            // Latch keeps the first value it reads; Preload reads when it is built; BypassCache
            // reads on every access.
            var latched = new WinstationAccessors(LockSetting.None, CacheSetting.Latch);
            var preloaded = new WinstationAccessors(LockSetting.None, CacheSetting.Preload);
            var bypassing = new WinstationAccessors(LockSetting.CachedPolicy, CacheSetting.BypassCache);
            Assert.Equal(3, latched.WsConfigCount);

            Set(Policy, "WsConfigCount", 5);
            Assert.Equal(3, latched.WsConfigCount);
            Assert.Equal(3, preloaded.WsConfigCount);
            Assert.Equal(5, bypassing.WsConfigCount);
            // A new latched accessor reads again and sees 5.
            Assert.Equal(5, new WinstationAccessors(LockSetting.None, CacheSetting.Latch).WsConfigCount);
        }
    }
}
