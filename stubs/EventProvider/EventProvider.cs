// Stand-in for System.Diagnostics.Eventing.EventProvider (ETW), which the net48 reference holds
// in System.Core but Mono's System.Core lacks. Compiled into the projects that write events only
// off Windows, where it takes the place of the framework type: every provider counts as enabled,
// as with a session listening to all levels and keywords, and every write succeeds and goes
// nowhere. Only the members the providers call.
namespace System.Diagnostics.Eventing
{
    public class EventProvider : IDisposable
    {
        public EventProvider(Guid providerGuid)
        {
        }

        public bool IsEnabled()
        {
            return true;
        }

        public bool IsEnabled(byte level, long keywords)
        {
            return true;
        }

        protected bool WriteEvent(ref EventDescriptor eventDescriptor, int dataCount, IntPtr data)
        {
            return true;
        }

        public bool WriteEvent(ref EventDescriptor eventDescriptor, string data)
        {
            return true;
        }

        public void Dispose()
        {
        }
    }
}
