/*
 * Property bag of per-user-layer metadata: the owning SID, OS and format version strings, store
 * app and indexer hashes, and flags for individual processing steps.
 */
namespace Ralrelia.Guest.LayeringService.Interfaces
{
   public class UserLayerMetadata
   {
      public string Sid { get; set; }
      public string OsVersion { get; set; }
      public string FormatVersion { get; set; }
      public bool MoveDbWasProcessed { get; set; }
      public bool ResetStoreApps { get; set; }
      public string ResetUserLayerStoreAppsReasonDone { get; set; }
      public string UplPerInstallId { get; set; }
      public string AppxHash { get; set; }
      public string IndexerHash { get; set; }
      public bool OemDriversScanned { get; set; }
   }
}
