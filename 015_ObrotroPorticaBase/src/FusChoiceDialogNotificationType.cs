namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Direction of the FUS response to FUS notification. 
    /// </summary>
    public enum FusChoiceDialogNotificationType
    {
        /// <summary>
        /// User has not responded. This is the initial state. 
        /// </summary>
        Undefined,

        /// <summary>
        /// User has accepted the live broker migration.
        /// </summary>
        Accept,

        /// <summary>
        /// User has refused the live broker migration.
        /// </summary>
        Refuse,

        /// <summary>
        /// User has not responded in the given timeout.    
        /// </summary>
        Timeout,
    }
}
