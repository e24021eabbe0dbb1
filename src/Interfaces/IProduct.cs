namespace Belveza.Security.Interfaces
{
    /// <summary>
    /// Methoden zur Identifizierung des, oder der, unterstützen Produkte(s).
    /// </summary>
    public interface IProduct
    {
        /// <summary>Eindeutige Produkt/Feature-Identifikation
        /// </summary>
        string Id { get; set; }
        /// <summary>Kurzbezeichnung von Funktion/Produkt
        /// </summary>
        string Name { get; set; }
        /// <summary>Ausführliche Beschreibung der Funktion(en) zur Produkterklärung
        /// </summary>
        string Caption { get; set; }
    }
}
