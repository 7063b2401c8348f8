/*
 * Contract for an item whose Execute runs against a given IOContext.
 */
namespace Obrotro.Portica.Base
{
    public interface IOWorkItem
    {
        void Execute(IOContext ioContext);
    }
}
