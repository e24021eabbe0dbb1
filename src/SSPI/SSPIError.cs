namespace Belveza.Security.SSPI
{
    /// <summary>
    /// Result codes of the SSPI functions.
    /// </summary>
    public enum SSPIError
    {
        /// <summary>
        /// The call succeeded.
        /// </summary>
        SEC_E_OK = 0
    }
}
