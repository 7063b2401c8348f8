namespace Obrotro.Utils.Kernel32
{
    public enum CREATE_MODE : uint
    {
        OPEN_EXISTING = 3
    }
}
