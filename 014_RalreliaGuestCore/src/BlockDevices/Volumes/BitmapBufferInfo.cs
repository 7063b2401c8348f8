/*
 * Pairs the index of the first cluster held in a bitmap buffer with the last cluster number that
 * buffer covers.
 */
namespace Ralrelia.Guest.Core.BlockDevices.Volumes
{
    internal struct BitmapBufferInfo
    {
        public BitmapBufferInfo(int indexOfFirstCluster, long lastClusterInBuffer)
        {
            IndexOfFirstCluster = indexOfFirstCluster;
            LastClusterInBuffer = lastClusterInBuffer;
        }

        public int IndexOfFirstCluster { get; }
        public long LastClusterInBuffer { get; }
    }
}
