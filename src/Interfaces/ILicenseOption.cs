namespace Belveza.Security.Interfaces
{
    /// <summary>
    /// Liefert die optional verfügbaren Konfigurationsoptionen einer Softwarelizenz für ein lizensiertes
    /// Produkt von Belveza .NET-RemoteAPI/REST.
    /// </summary>
    public interface ILicenseOption
    {
        /// <summary>
        /// Eindeutige Identifikation der Option.
        /// </summary>
        string Id { get; set; }
        /// <summary>
        /// Die Bezeichnung der Option, in menschenlesbarer Form.
        /// </summary>
        string Name { get; set; }
        /// <summary>
        /// Der Wert für die Option
        /// </summary>
        string Value { get; set; }
        /// <summary>
        /// Liefert das oder die Produkte in semikolon-separierter Form aus, die diese Option
        /// anfordern dürfen.
        /// </summary>
        string ProductName { get; set; }
    }
}
