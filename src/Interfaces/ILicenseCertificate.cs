using System;

namespace Belveza.Security.Interfaces
{
    /// <summary>
    /// Zertifikatsanforderungen für Belveza .NET-RemoteAPI/REST-Produkte
    /// </summary>
    public interface ILicenseCertificate
    {
        /// <summary>
        /// Liefert das Ausgabedatum des Zertifikats als Ticks des Typs DateTime zurück.
        /// </summary>
        long IssueDateAsNumber { get; set; }
        /// <summary>
        /// Liefert das Ablaufsdatum des Zertifikats als Ticks des Typs DateTime zurück.
        /// </summary>
        long ValidUntilAsNumber { get; set; }
        /// <summary>
        /// Seriennummer des Zertifikats.
        /// </summary>
        String SerialNumber { get; set; }
    }
}
