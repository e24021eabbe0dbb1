namespace Belveza.Security.SSPI
{
    /// <summary>
    /// Liefert den derzeitigen Zustand der SSPI/NT-Handshake Implementierung. Je nach Rückgabewert
    /// muss die Applikation für das Weiterleiten des Handshakes sorgen, oder nicht.
    /// </summary>
    public enum SSPIAuthState
    {
        /// <summary>
        /// Bisher fand kein erfolgreicher Handshake statt.
        /// </summary>
        None = 0,
        /// <summary>
        /// Erfolgreicher Handshake
        /// </summary>
        AuthSuccess = 1,
        /// <summary>
        /// Es müssen weitere Daten an den Server gesendet werden.
        /// </summary>
        AuthContinue = 2,
        /// <summary>
        /// Der Authentifizierungsvorgang ist fehlgeschlagen.
        /// </summary>
        AuthFailed = 3,
        /// <summary>
        /// Im Authentifizierungsvorgang ist ein Fehler aufgetreten.
        /// </summary>
        AuthError = 4
    };
}
