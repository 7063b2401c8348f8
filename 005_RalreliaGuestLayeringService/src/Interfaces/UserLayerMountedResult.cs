/*
 * Mount path, newly-created flag and byte size of a mounted user layer.
 */
namespace Ralrelia.Guest.LayeringService.Interfaces
{
   public class UserLayerMountedResult
   {
      public string MountPath;
      public bool NewUserLayerCreated;
      public ulong SizeInBytes;
   }
}
