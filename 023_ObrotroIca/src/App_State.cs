namespace Obrotro.Ica
{
    /// <summary>
    /// The application state of a session (SessionParametersAccessors AppState). The service
    /// names no state: it only keeps the recorded value across a disconnect.
    /// </summary>
    public enum App_State
    {
    }
}
