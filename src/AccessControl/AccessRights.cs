namespace Belveza.Security.AccessControl
{
    /// <summary>Zugriffsrechte auf einen Wert
    /// </summary>
    public enum AccessRights
    {
        /// <summary>Berechtigung zum Lesen eines Wertes
        /// </summary>
        Read = 1,
        /// <summary>Berechtigung zum Schreiben eines Wertes
        /// </summary>
        Write = 2,
        /// <summary>Berechtigung zum Ausführen
        /// </summary>
        Execute = 4
    }
}
