namespace DrasaRixDB.Audit;

// Marks an entity whose changes are written to the audit log and may be restored from it.
// NoRestore: columns never written back; Ignore: columns left out of the log;
// Mask: columns logged as "***".
[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
public sealed class AuditedAttribute : Attribute
{
    public string[] NoRestore { get; set; } = [];

    public string[] Ignore { get; set; } = [];

    public string[] Mask { get; set; } = [];
}
