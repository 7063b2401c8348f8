/*
 * Exposes a target's read-only map from each byte LUN number to a string.
 */
using System.Collections.Generic;

namespace Ralrelia.Guest.Core.Services.Iscsi
{
    public interface IIscsiTarget
    {
        IReadOnlyDictionary<byte, string> LunMap { get; }
    }
}
