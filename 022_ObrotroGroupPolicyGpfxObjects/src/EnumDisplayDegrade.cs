namespace Obrotro.GroupPolicy.GpfxObjects
{
    /// <summary>
    /// GraphicsAccessors.DisplayDegradePolicy: what the thinwire channel does when the display
    /// has to degrade.
    /// </summary>
    public enum EnumDisplayDegrade
    {
        Continue = 0,
        Terminate = 1,
    }
}
