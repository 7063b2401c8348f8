namespace Uni.Core.Contract
{
    /// <summary>
    /// The operating system of the image, by the name written in OSType.txt.
    /// </summary>
    public enum OSType
    {
        WindowsDesktop,
        WindowsWorkstation6164Standard,
        WindowsWorkstation6164Enterprise,
        WindowsWorkstation10164Enterprise,
        WindowsServer2012x64Standard,
        WindowsServer2012x64Datacenter,
        WindowsServer2012x64Foundation,
        Windows10,
        Windows10x64,
        Windows10_WithOffice,
        Windows10x64_WithOffice,
        Windows10_WithOfficeBeta,
        Windows10x64_WithOfficeBeta,
    }
}
