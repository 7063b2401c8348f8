/*
 * Empty marker type with no members; an instance carries no data.
 */
namespace Ralrelia.Guest.LayeringService.Services
{
    public class LayerStartResult
    {
    }
}
