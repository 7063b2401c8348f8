/*
 * Supplies data of type T along with a comparable last-modified stamp, and is covariant in T.
 */
using System;

namespace Ralrelia.Guest.Core.Services.Interfaces
{
    public interface IDataSource<out T>
    {
        T GetData();
        IComparable LastModified { get; }
    }
}
