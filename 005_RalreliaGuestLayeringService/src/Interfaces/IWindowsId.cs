namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// A Windows user: its account name, SID, and its groups by SID and by name.
    /// </summary>
    public interface IWindowsId
    {
        string Name { get; }

        string Sid { get; }

        string[] GroupSids { get; }

        string[] Groups { get; }

        string[] UserClaims { get; }
    }
}
