namespace DrasaRixDB.Models;

// Base of the entities whose timestamp and version the audit restore bumps by name.
public abstract class DatabaseEntity
{
    public DateTime? UpdatedAt { get; set; }

    public int Version { get; set; }
}
