namespace Ralrelia.Guest.LayeringService.Services.Assignments.Interfaces
{
    /// <summary>
    /// Where a filter wants to run among the others; filters are applied in ascending order.
    /// </summary>
    public enum ExecutionOrder
    {
        First,
        Indifferent,
        Last
    }
}
