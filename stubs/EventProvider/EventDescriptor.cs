// Stand-in for System.Diagnostics.Eventing.EventDescriptor, which Mono's System.Core lacks; see
// EventProvider.cs. It keeps the level and keywords the providers read back.
namespace System.Diagnostics.Eventing
{
    public struct EventDescriptor
    {
        public EventDescriptor(int id, byte version, byte channel, byte level, byte opcode, int task, long keywords)
        {
            Level = level;
            Keywords = keywords;
        }

        public byte Level { get; }

        public long Keywords { get; }
    }
}
