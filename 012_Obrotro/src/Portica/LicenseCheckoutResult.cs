namespace Obrotro.Lic
{
    /// <summary>
    /// Outcome of the broker's license checkout for a connection. Success is the value of
    /// LICENSE_RESULT_LICENSED; every other license result is a failed checkout.
    /// </summary>
    internal enum LicenseCheckoutResult
    {
        LicenseCheckoutSuccess = (int)Obrotro.StackControlCallback.LICENSE_RESULT.LICENSE_RESULT_LICENSED
    }
}
