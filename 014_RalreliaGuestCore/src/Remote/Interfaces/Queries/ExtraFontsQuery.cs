using System.Runtime.Serialization;

namespace Ralrelia.Guest.Core.Remote.Interfaces.Queries
{
    /// <summary>
    /// Asks for the fonts the calling user's layers bring.
    /// </summary>
    [DataContract]
    public class ExtraFontsQuery
    {
    }
}
