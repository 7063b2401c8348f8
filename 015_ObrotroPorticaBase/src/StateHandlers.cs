namespace Obrotro.Portica.Base
{
    /// <summary>
    /// State transition handler delegate
    /// </summary>
    public delegate void StateTransitionHandler(FsmEvent evt, FsmTransitionResult transitionResult);

    /// <summary>
    /// State entry handler delegate
    /// </summary>
    public delegate void StateEntryHandler(FsmEvent evt, FsmState previousState);

    /// <summary>
    /// State leave handler delegate
    /// </summary>
    public delegate void StateLeaveHandler(FsmEvent evt, FsmState nextState);
}
