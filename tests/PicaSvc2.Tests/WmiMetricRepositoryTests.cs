using System.Collections.Generic;
using Obrotro.Diagnostics.Wmi;
using Xunit;

namespace PicaSvc2.Tests
{
    public class WmiMetricRepositoryTests
    {
        private class RecordingPublisher : IWmiPublisher
        {
            public readonly List<Obrotro_WMIObject> Published = new List<Obrotro_WMIObject>();
            public readonly List<Obrotro_WMIObject> Revoked = new List<Obrotro_WMIObject>();
            public void Publish(Obrotro_WMIObject obj) { Published.Add(obj); }
            public void Revoke(Obrotro_WMIObject obj) { Revoked.Add(obj); }
        }

        [Fact]
        public void MetricIsPublishedOnceUpdatedInPlaceAndRevokedByPurge()
        {
            var publisher = new RecordingPublisher();
            var repository = new WmiMetricRepository(publisher);

            // GetMetric creates the object on its first request and sets ObjectId from the key.
            var session = repository.GetMetric<Obrotro_ICAService_Session>("3");
            Assert.Equal("3", session.ObjectId);
            session.State = 1;
            repository.UpdateMetric(session);
            var stack = repository.GetMetric<Obrotro_ICAService>("StackManager");
            repository.UpdateMetric(stack);

            var again = repository.GetMetric<Obrotro_ICAService_Session>("3");
            Assert.Same(session, again);
            again.State = 2;
            repository.UpdateMetric(again);
            // Each object is published once, on its first UpdateMetric. Later updates change the
            // same object in place and do not publish it again.
            Assert.Equal(new Obrotro_WMIObject[] { session, stack }, publisher.Published);

            repository.PurgeMetrics("3");
            // Only the objects with id "3" are revoked; StackManager stays. A later GetMetric then
            // creates a new object.
            Assert.Equal(new Obrotro_WMIObject[] { session }, publisher.Revoked);
            Assert.NotSame(session, repository.GetMetric<Obrotro_ICAService_Session>("3"));
        }
    }
}
