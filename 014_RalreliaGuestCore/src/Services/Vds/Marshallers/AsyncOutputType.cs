namespace Ralrelia.Guest.Core.Services.Vds.Marshallers
{
    /// <summary>
    /// Async output type enum.
    /// </summary>
    public enum AsyncOutputType : int
    {
        /// <summary>
        /// An unknown async output type.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Iasyncoutput Create Volume.
        /// </summary>
        CreateVolume,

        /// <summary>
        /// Iasyncoutput Extend Volume.
        /// </summary>
        Extendvolume,

        /// <summary>
        /// Iasyncoutput Shrink Volume.
        /// </summary>
        ShrinkVolume,

        /// <summary>
        /// Iasyncoutput Add Volume Plex.
        /// </summary>
        Addvolumeplex,

        /// <summary>
        /// Iasyncoutput Break plex.
        /// </summary>
        BreakVolumePlex,

        /// <summary>
        /// Iasyncoutput Remove Volume Plex.
        /// </summary>
        Removevolumeplex,

        /// <summary>
        /// Iasyncoutput Repair Volume Plex.
        /// </summary>
        Repairvolumeplex,

        /// <summary>
        /// Iasyncoutput Recover Pack.
        /// </summary>
        Recoverpack,

        /// <summary>
        /// Iasyncoutput Replace Disk.
        /// </summary>
        Replacedisk,

        /// <summary>
        /// Iasyncoutput Create Partition.
        /// </summary>
        CreatePartition,

        /// <summary>
        /// Iasyncoutput Clean disk (includes partition styl meta-data like the partition table)
        /// </summary>
        Clean,

        #region Software Provider notifications

        /// <summary>
        /// Iasyncoutput Create Lun.
        /// </summary>
        CreateLun = 50,

        /// <summary>
        /// Iasyncoutput Add plex.
        /// </summary>
        Addlunplex = 52,

        /// <summary>
        /// Iasyncoutput Remove Lun plex.
        /// </summary>
        Removelunplex = 53,

        /// <summary>
        /// Iasyncoutput Extend Lun.
        /// </summary>
        Extendlun = 54,

        /// <summary>
        /// Iasyncoutput Shrink Lun.
        /// </summary>
        Shrinklun = 55,

        /// <summary>
        /// Iasyncoutput Recover Lun.
        /// </summary>
        Recoverlun = 56,

        /// <summary>
        /// Iasyncoutput Login to target.
        /// </summary>
        Logintotarget = 60,

        /// <summary>
        /// Iasyncoutput Logout from target.
        /// </summary>
        Logoutfromtarget = 61,

        /// <summary>
        /// Iasyncoutput Create Target.
        /// </summary>
        CreateTarget = 62,
        
        /// <summary>
        /// Iasyncoutput Create Portal group.
        /// </summary>
        CreatePortalGroup = 63,
        
        /// <summary>
        /// Iasyncoutput Delete Target.
        /// </summary>
        Deletetarget = 64,
        
        /// <summary>
        /// Iasyncoutput Add Portal.
        /// </summary>
        Addportal = 65,
        
        /// <summary>
        /// Iasyncoutput Remove Portal.
        /// </summary>
        Removeportal = 66,

        /// <summary>
        /// Iasyncoutput Delete Portal Group.
        /// </summary>
        Deleteportalgroup = 67,
        #endregion

        #region FileSystem Provider notifications
        /// <summary>
        /// Iasyncoutput Format.
        /// </summary>
        Format = 101,
        #endregion

        #region VirtualDisk Provider notifications
        /// <summary>
        /// This function creates a virtual disk of the specified type and initializes it.
        /// </summary>
        CreateVDisk = 200,

        /// <summary>
        /// This function attaches a virtual hard disk (VHD) file to the local system.
        /// </summary>
        AttachVdisk = 201,

        /// <summary>
        /// This function compacts the physical storage of a dynamically expanding/differencing virtual hard disk (VHD) file.
        /// </summary>
        CompactVdisk = 202,

        /// <summary>
        /// This function combines a child disk with all its ancestors to a point.
        /// </summary>
        MergeVdisk = 203,

        /// <summary>
        /// This function expands the maximum size of a VHD.<para />
        /// <b>Note</b> that this function is not supported for dynamically expanding/differencing VHDs.
        /// </summary>
        ExpandVdisk = 204
        #endregion
    }
}
