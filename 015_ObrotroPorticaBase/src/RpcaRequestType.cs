/*
 * Two request kinds; Enable and Disable share Start's and Stop's values.
 */
namespace Obrotro.Portica.Base
{
    public enum RpcaRequestType
    {
        Start,
        Stop,
        Enable = Start,
        Disable = Stop
    }
}
