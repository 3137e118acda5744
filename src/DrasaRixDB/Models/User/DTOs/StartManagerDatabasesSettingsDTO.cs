namespace DrasaRixDB.Models.User.DTOs;

// Settings section "StartManagerDatabasesSettings" (ViewGenerationService).
public class StartManagerDatabasesSettingsDTO
{
    public string StartManagerDBConnectionString { get; set; }

    public List<DatabaseConnectionInfo> StartManagerDatabases { get; set; } = new List<DatabaseConnectionInfo>();
}

// A module database whose tables get foreign tables and per-unit views in the StartManager
// database; the entry named "DrasaRix" is the one holding the unit/module map.
public class DatabaseConnectionInfo
{
    public string Name { get; set; }

    public string ConnectionString { get; set; }

    public int BaseModuleId { get; set; }
}
