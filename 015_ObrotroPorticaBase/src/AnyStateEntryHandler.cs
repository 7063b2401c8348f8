namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Any-state entry handler delegate
    /// </summary>
    public delegate void AnyStateEntryHandler(FsmEvent evt, FsmState currentState, FsmState previousState);
}
