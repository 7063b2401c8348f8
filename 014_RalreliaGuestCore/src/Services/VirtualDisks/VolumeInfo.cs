/*
 * Holds the result for one volume of a virtual disk. It is either a valid record with path, label
 * and mount points, or an invalid one carrying the exception that stopped the query;
 * UpdateVolumeCache skips entries without a Path.
 */
using System;
using System.Collections.Generic;
using Uni.Core.Base.Extensions;

namespace Ralrelia.Guest.Core.Services.VirtualDisks
{
    public class VolumeInfo
    {
        public bool IsValid { get; private set; }
        public Exception Exception { get; private set; }
        public string Path { get; private set; }
        public string Label { get; private set; }
        public IEnumerable<string> MountPoints { get; private set; }

        /// <summary>
        /// Leaves IsValid false and Path, Label and MountPoints null.
        /// </summary>
        public VolumeInfo(Exception exception)
        {
            Exception = exception;
        }

        public VolumeInfo(string path, string label, IEnumerable<string> mountPoints)
        {
            Path = path;
            Label = label;
            MountPoints = mountPoints;
            IsValid = true;
        }

        /// <summary>
        /// Formats the label in brackets, then the path, then the mount points in parentheses.
        /// </summary>
        public override string ToString()
        {
            return string.Format("[{0}] {1} ({2})", Label, Path, MountPoints.ToStringWithSeparator());
        }
    }
}
