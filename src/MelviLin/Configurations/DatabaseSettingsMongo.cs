namespace MelviLin.Configurations
{
    /// <summary>
    /// Clasa pentru configurarea conexiunii cu MongoDB.
    /// </summary>
    /// <remarks>
    /// Această clasă conține informații despre connection string-ul, numele bazei de date și
    /// eventual numele colecției folosite în MongoDB.
    /// Ea se mapează la secțiunea corespunzătoare din `appsettings.json` sau `secrets`.
    /// </remarks>
    public class DatabaseSettingsMongo
    {
        /// <summary>
        /// Connection string-ul către baza de date MongoDB.
        /// Exemplu: "mongodb://localhost:27017"
        /// </summary>
        public string ConnectionStringMongo { get; set; }
        /// <summary>
        /// Numele bazei de date MongoDB.
        /// </summary>
        public string DatabaseNameMongo { get; set; }
        /// <summary>
        /// Nume colecție utilizată (opțional).
        /// </summary>
        public string Collection { get; set; }
    }
}
