using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Castle.DynamicProxy;
using Microsoft.Win32;
using Uni.Core.Attributes;
using Uni.Core.Interfaces;
using Uni.Core.Services.Win32Registry;

namespace Uni.Core.Registry
{
    /// <summary>
    /// A typed view of a registry key through an interface. A property is the value of its name;
    /// a property of an interface type is the sub-key of its name, viewed the same way; an
    /// IDictionary property maps its sub-key's sub-keys by name. The view also is the IRegKey.
    /// </summary>
    internal class RegistryView : IInterceptor
    {
        /// <summary>
        /// One generator for all views, so Castle builds and caches each interface's proxy type
        /// once instead of once per view.
        /// </summary>
        private static readonly ProxyGenerator Generator = new ProxyGenerator();
        /// <summary>
        /// Maps an accessor method to its property and is shared by every view, so it must tolerate
        /// concurrent callers.
        /// </summary>
        private static readonly ConcurrentDictionary<MethodInfo, PropertyInfo> Properties = new ConcurrentDictionary<MethodInfo, PropertyInfo>();

        private readonly IRegKey _key;
        private readonly bool _dispose;
        /// <summary>
        /// Views of sub-keys already handed out, by property name, so repeated reads return the
        /// same object. This view disposes them, and each access locks on this dictionary.
        /// </summary>
        private readonly Dictionary<string, IDisposable> _children = new Dictionary<string, IDisposable>();

        private RegistryView(IRegKey key, bool dispose)
        {
            _key = key;
            _dispose = dispose;
        }

        /// <summary>
        /// A view of the key as the interface, or a map of its sub-keys for a dictionary type;
        /// entryOptions are those a map creates its entries with.
        /// </summary>
        public static object Create(Type type, IRegKey key, bool dispose, RegistryKeyAttribute entryOptions)
        {
            // A key that could not be opened gives a null view rather than a proxy over nothing.
            if (key == null)
            {
                return null;
            }
            var map = MapArguments(type);
            if (map != null)
            {
                var dictionary = typeof(RegistryKeyDictionary<,>).MakeGenericType(map);
                // Options passed in win over a [RegistryKey] on the map's value type; with
                // neither, entries use RegistryOptions.None.
                return Activator.CreateInstance(dictionary, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                    new object[] { key, dispose, (entryOptions ?? map[1].Get<RegistryKeyAttribute>())?.Options ?? RegistryOptions.None }, null);
            }
            // Adding IRegKey lets every view be cast to the key it wraps; it is not added a second
            // time when the interface already is IRegKey.
            var additional = type == typeof(IRegKey) ? Type.EmptyTypes : new[] { typeof(IRegKey) };
            return Generator.CreateInterfaceProxyWithoutTarget(type, additional, new RegistryView(key, dispose));
        }

        /// <summary>
        /// Only a RegKey knows how it was opened; any other IRegKey counts as writable.
        /// </summary>
        internal static bool IsWritable(IRegKey key) => (key as RegKey)?.IsWritable ?? true;

        /// <summary>
        /// Opens the sub-key, creating it (with the options) where the key is open for writing.
        /// </summary>
        internal static IRegKey OpenOrCreate(IRegKey key, string name, RegistryOptions options)
        {
            // On a read-only key a missing sub-key yields null instead of being created.
            return IsWritable(key)
                ? key.CreateSubKey(name, RegistryKeyPermissionCheck.ReadWriteSubTree, options)
                : key.OpenSubKey(name, RegistryKeyPermissionCheck.ReadSubTree);
        }

        public void Intercept(IInvocation invocation)
        {
            var method = invocation.Method;
            if (method.DeclaringType == typeof(IDisposable))
            {
                Dispose();
            }
            else if (method.DeclaringType == typeof(IRegKey))
            {
                // IRegKey members go straight to the wrapped key.
                invocation.ReturnValue = method.Invoke(_key, invocation.Arguments);
            }
            else
            {
                // First throws for a method that is neither getter nor setter of a property on its
                // declaring interface.
                var property = Properties.GetOrAdd(method, m => m.DeclaringType.GetProperties().First(p => p.GetGetMethod() == m || p.GetSetMethod() == m));
                // A void accessor is a setter, and its only argument is the new value.
                if (method.ReturnType == typeof(void))
                {
                    Set(property, invocation.Arguments[0]);
                }
                else
                {
                    invocation.ReturnValue = Get(property);
                }
            }
        }

        private object Get(PropertyInfo property)
        {
            var keyAttribute = property.Get<RegistryKeyAttribute>();
            if (IsKeyType(property.PropertyType))
            {
                // Under the lock, two threads reading the same property get one view.
                lock (_children)
                {
                    if (_children.TryGetValue(property.Name, out var child))
                    {
                        return child;
                    }
                    // A self-reference views this same key and does not own it, so disposing it
                    // leaves this key open.
                    var view = keyAttribute?.IsSelfReference == true
                        ? Create(property.PropertyType, _key, false, null)
                        : Create(property.PropertyType, OpenOrCreate(_key, property.Name, Options(property)), true, null);
                    // A null view is not cached, so a later read opens the sub-key again.
                    if (view != null)
                    {
                        _children[property.Name] = (IDisposable)view;
                    }
                    return view;
                }
            }
            if (keyAttribute == null)
            {
                return RegistryValues.Read(_key, property.Name, property);
            }
            // The value is the default value ("") of a sub-key of the property's name. A sub-key
            // missing on a read-only key reads as the property's default.
            using (var holder = OpenOrCreate(_key, property.Name, keyAttribute.Options))
            {
                return holder == null ? RegistryValues.DefaultOf(property) : RegistryValues.Read(holder, "", property);
            }
        }

        /// <summary>
        /// Setting a sub-key property to null deletes the sub-key; a value in a [RegistryKey] is
        /// the default value of a sub-key of its name.
        /// </summary>
        private void Set(PropertyInfo property, object value)
        {
            var keyAttribute = property.Get<RegistryKeyAttribute>();
            if (IsKeyType(property.PropertyType))
            {
                // A self-reference has no sub-key of its own to delete, so it cannot be cleared
                // either.
                if (value != null || keyAttribute?.IsSelfReference == true)
                {
                    throw new NotSupportedException($"{property.Name} can only be cleared.");
                }
                lock (_children)
                {
                    // The cached view is disposed before the tree goes, so no open handle is left
                    // on the deleted sub-key.
                    if (_children.TryGetValue(property.Name, out var child))
                    {
                        child.Dispose();
                        _children.Remove(property.Name);
                    }
                }
                // false makes clearing an absent sub-key, or clearing twice, a no-op.
                _key.DeleteSubKeyTree(property.Name, false);
            }
            else if (keyAttribute == null)
            {
                RegistryValues.Write(_key, property.Name, property, value);
            }
            else
            {
                using (var holder = _key.CreateSubKey(property.Name, RegistryKeyPermissionCheck.ReadWriteSubTree, keyAttribute.Options))
                {
                    RegistryValues.Write(holder, "", property, value);
                }
            }
        }

        private void Dispose()
        {
            lock (_children)
            {
                foreach (var child in _children.Values)
                {
                    child.Dispose();
                }
                _children.Clear();
            }
            // Only a key this view owns is closed; self-references share their parent's key.
            if (_dispose)
            {
                _key.Dispose();
            }
        }

        /// <summary>
        /// The property's own [RegistryKey] wins over the one on its type.
        /// </summary>
        private static RegistryOptions Options(PropertyInfo property) =>
            (property.Get<RegistryKeyAttribute>() ?? property.PropertyType.Get<RegistryKeyAttribute>())?.Options ?? RegistryOptions.None;

        /// <summary>
        /// An interface is a sub-key unless it is a collection. The map types are enumerable too,
        /// yet still count as sub-keys.
        /// </summary>
        private static bool IsKeyType(Type type) =>
            type.IsInterface && (MapArguments(type) != null || !typeof(System.Collections.IEnumerable).IsAssignableFrom(type));

        /// <summary>
        /// Returns the key and value type arguments, e.g. [string, IFoo] for IDictionary&lt;string,
        /// IFoo&gt;; null for any other type.
        /// </summary>
        private static Type[] MapArguments(Type type)
        {
            var definition = type.IsGenericType ? type.GetGenericTypeDefinition() : null;
            return definition == typeof(IDictionary<,>) || definition == typeof(IDisposableDictionary<,>) ? type.GetGenericArguments() : null;
        }
    }
}
