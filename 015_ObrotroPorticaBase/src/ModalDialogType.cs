namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Types of modal dialogs. It determines the visibility state of the dialog. 
    /// </summary>
    public enum ModalDialogType
    {
        /// <summary>
        /// Undefined modal dialog type.
        /// </summary>
        Undefined,

        /// <summary>
        /// Dialog on the current desktop.
        /// </summary>
        CurrentDesktop,

        /// <summary>
        /// Dialog triggered on the user desktop, but which is shown on the winlogon desktop.
        /// </summary>
        SwitchDesktop
    }
}
