using System;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Ralrelia.Guest.Core.Marshallers.Interfaces;
using Ralrelia.Guest.Core.Services.Interfaces;
using Ralrelia.Guest.Core.Services.Vds.Interfaces;

namespace Ralrelia.Guest.Core.Services.Vds.Marshallers
{
    /// <summary>
    /// Turns the IVdsAsync that a VDS operation returns into a Task that completes when the
    /// operation does. The Task's AsyncState is the IVdsAsync, through which callers poll and
    /// cancel. A failed operation faults the Task with a COMException that carries the
    /// operation's HRESULT and, for the VDS codes, the VdsErrors description.
    /// </summary>
    public abstract class VdsAsyncMarshallerBase : ICustomMarshaler
    {
        protected readonly IMarshal Marshal;

        protected VdsAsyncMarshallerBase(IMarshal marshal)
        {
            Marshal = marshal;
        }

        public object MarshalNativeToManaged(IntPtr pNativeData)
        {
            return ToTask((IVdsAsync)Marshal.GetObjectForIUnknown(pNativeData));
        }

        public abstract Task ToTask(IVdsAsync operation);

        /// <summary>
        /// Blocks until the operation ends and returns what it output.
        /// </summary>
        internal unsafe AsyncOutput Wait(IVdsAsync operation)
        {
            var output = new AsyncOutput();
            operation.Wait(out var hr, new IntPtr(&output));
            if (hr < 0)
            {
                var field = typeof(VdsErrors).GetField(Enum.GetName(typeof(VdsErrors), hr) ?? string.Empty);
                throw field == null
                    ? Marshal.GetExceptionForHR(hr)
                    : new COMException(field.GetCustomAttribute<DescriptionAttribute>().Description, hr);
            }

            return output;
        }

        public IntPtr MarshalManagedToNative(object managedObj)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Releases the reference that the operation was returned with; the Task's object holds
        /// its own.
        /// </summary>
        public void CleanUpNativeData(IntPtr pNativeData)
        {
            Marshal.Release(pNativeData);
        }

        public void CleanUpManagedData(object managedObj)
        {
        }

        public int GetNativeDataSize()
        {
            return -1;
        }
    }

    /// <summary>
    /// For operations without a result.
    /// </summary>
    public class VdsAsyncMarshaller : VdsAsyncMarshallerBase, ICustomMarshaller<IVdsAsync, Task>
    {
        public VdsAsyncMarshaller(IMarshal marshal) : base(marshal)
        {
        }

        public override Task ToTask(IVdsAsync operation)
        {
            return Task.Factory.StartNew(o => Wait((IVdsAsync)o), operation, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// For operations with a result, read from the output: the reclaimed bytes of a shrink
    /// (ulong), the offset and volume of a new partition (CreatePartitionResult), or the object an
    /// operation created (an interface type).
    /// </summary>
    public class VdsAsyncMarshaller<T> : VdsAsyncMarshallerBase, ICustomMarshaller<IVdsAsync, Task<T>>
    {
        public VdsAsyncMarshaller(IMarshal marshal) : base(marshal)
        {
        }

        public override Task ToTask(IVdsAsync operation)
        {
            return Task<T>.Factory.StartNew(o => GetResult(Wait((IVdsAsync)o)), operation, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        private T GetResult(AsyncOutput output)
        {
            if (typeof(T) == typeof(CreatePartitionResult))
            {
                return (T)(object)output.Union;
            }

            if (typeof(T) == typeof(ulong))
            {
                return (T)(object)output.Union.Offset;
            }

            // The created object's IUnknown comes first in the output; its reference is handed
            // over to the caller.
            var unknown = new IntPtr((long)output.Union.Offset);
            try
            {
                return (T)Marshal.GetObjectForIUnknown(unknown);
            }
            finally
            {
                Marshal.Release(unknown);
            }
        }
    }
}
