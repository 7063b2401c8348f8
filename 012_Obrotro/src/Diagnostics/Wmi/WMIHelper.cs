using System.Management.Instrumentation;

namespace Obrotro.Diagnostics.Wmi
{
    /// <summary>
    /// Publishes metrics and fires events through WMI instrumentation. A published metric stays
    /// live: WMI reads its fields when asked, until it is revoked.
    /// </summary>
    public class WMIHelper : IWmiPublisher, IWMIEventLauncher
    {
        public void Publish(Obrotro_WMIObject obj)
        {
            Instrumentation.Publish(obj);
        }

        public void Revoke(Obrotro_WMIObject obj)
        {
            Instrumentation.Revoke(obj);
        }

        public void Fire(Obrotro_ICAService_Session_Updated evt)
        {
            Instrumentation.Fire(evt);
        }
    }
}
