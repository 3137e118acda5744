/*
 * For each configured module database, reads its public base tables and their columns and reads
 * the units of its module from the entry named DrasaRix. It then builds a script that recreates a
 * postgres_fdw server, a user mapping, foreign tables and one view per unit and table in the
 * StartManager database. GenerateViews runs all the databases at once on the thread pool, and each
 * run opens its own connections. A failure while connecting, reading or writing is printed to the
 * console and ends only that database's run.
 */
using System.Data;
using Npgsql;
using System.Security.Cryptography;
using System.Text;
using DrasaRixDB.Models.User.DTOs;
using Microsoft.Extensions.Options;

namespace MelviLin.Services.ViewGeneration
{
    public class ViewGenerationService
    {
        /// <summary>
        /// Holds the source databases, each with Name, ConnectionString and BaseModuleId, and the
        /// fallback StartManager connection string.
        /// </summary>
        private readonly StartManagerDatabasesSettingsDTO _settings;

        private readonly IConfiguration _configuration;
        public ViewGenerationService(IOptions<StartManagerDatabasesSettingsDTO> settings, IConfiguration configuration)
        {
            _settings = settings.Value;
            _configuration = configuration;
        }

        public async Task GenerateViews()
        {
            // Starts one Task.Run per configured database with no limit on how many run together;
            // an empty list makes WhenAll finish at once.
            var tasks = _settings.StartManagerDatabases
                .Select(db => Task.Run(() => CreateOrUpdateViewsForDatabase(db)))
                .ToList();

            // An exception that escapes a run is rethrown here after the other runs finish, and
            // the completion message is then skipped.
            await Task.WhenAll(tasks);
            Console.WriteLine("[INFO] Toate bazele de date au fost procesate.");
        }

        /// <summary>
        /// Works in stages: parse the connection string, read the schema, read the unit map, build
        /// the statements, then run them on the destination. Every early return happens before the
        /// destination is touched.
        /// </summary>
        public async Task CreateOrUpdateViewsForDatabase(DatabaseConnectionInfo dbInfo)
        {
            var viewStatements = new List<string>();

            NpgsqlConnectionStringBuilder builder;
            try
            {
                // Parsing throws on a malformed string, which ends this database's run.
                builder = new NpgsqlConnectionStringBuilder(dbInfo.ConnectionString);
            }
            catch
            {
                Console.WriteLine($"[ERROR] Connection string invalid pentru {dbInfo.Name}");
                return;
            }

            string host = builder.Host!;
            string port = builder.Port.ToString();
            string database = builder.Database!;
            string username = builder.Username!;
            string password = builder.Password!;
            // The parsed parts are reused in the FDW options; a string without a port gives
            // Npgsql's default 5432. Example: Database=Sales gives sales_server as both server
            // name and schema name.
            string fdwServerName = database.ToLower() + "_server";

            var tableNames = new List<string>();
            // Maps each table name to its column definitions, such as "Total" NUMERIC.
            var tableColumns = new Dictionary<string, List<string>>();

            try
            {
                await using var sourceConn = new NpgsqlConnection(dbInfo.ConnectionString);
                await sourceConn.OpenAsync();

                var cmdTables = new NpgsqlCommand(@"
                    SELECT table_name
                    FROM information_schema.tables
                    WHERE table_schema = 'public' AND table_type = 'BASE TABLE';", sourceConn);

                await using var reader = await cmdTables.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    tableNames.Add(reader.GetString(0));
                }
                // The reader is closed before the column queries, because a Npgsql connection
                // allows only one open reader at a time.
                await reader.CloseAsync();

                // The two changelog tables are skipped, compared without case, so they get no
                // foreign table and no views.
                foreach (var table in tableNames.Where(t =>
                    !t.Equals("databasechangelog", StringComparison.OrdinalIgnoreCase) &&
                    !t.Equals("databasechangeloglock", StringComparison.OrdinalIgnoreCase)))
                {
                    var columns = new List<string>();
                    var cmdCols = new NpgsqlCommand(@"
                        SELECT column_name, data_type
                        FROM information_schema.columns
                        WHERE table_schema = 'public' AND table_name = @table;", sourceConn);
                    cmdCols.Parameters.AddWithValue("@table", table);

                    await using var colReader = await cmdCols.ExecuteReaderAsync();
                    while (await colReader.ReadAsync())
                    {
                        var colName = colReader.GetString(0);
                        var dataType = colReader.GetString(1);
                        // Rows come without ORDER BY; postgres_fdw matches columns by name, so
                        // their order does not affect the mapping.
                        columns.Add($"\"{colName}\" {PgDataTypeToSQL(dataType)}");
                    }
                    await colReader.CloseAsync();

                    tableColumns[table] = columns;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Conectare la {dbInfo.Name}: {ex.Message}");
                return;
            }

            // Read again for every database and filtered by that database's BaseModuleId; DISTINCT
            // keeps one row per unit and identifier pair.
            var moduleUnitMap = new List<(int UnitId, string Uniqueidentifier)>();
            try
            {
                // The unit map is read from the entry named exactly DrasaRix; without
                // it no database gets any views.
                var authDb = _settings.StartManagerDatabases
                    .FirstOrDefault(d => d.Name == "DrasaRix");
                if (authDb == null)
                {
                    Console.WriteLine("[ERROR] Baza DrasaRix nu a fost găsită în configurație.");
                    return;
                }

                await using var sourceConn = new NpgsqlConnection(authDb.ConnectionString);
                await sourceConn.OpenAsync();

                var cmdMap = new NpgsqlCommand(@"
                    SELECT DISTINCT ""UnitId"", ""Uniqueidentifier""
                    FROM public.unit_module_view_instance_view
                    WHERE ""BaseModuleId"" = @baseModuleId;", sourceConn);
                cmdMap.Parameters.AddWithValue("@baseModuleId", dbInfo.BaseModuleId);

                await using var reader = await cmdMap.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // A null value or a value of another type makes these getters throw; the catch
                    // below ends the run.
                    var unitId = reader.GetInt32(0);
                    var uniqueid = reader.GetString(1);
                    moduleUnitMap.Add((unitId, uniqueid));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Eroare la citirea unit_module_view_instance_view din DrasaRix: {ex.Message}");
                return;
            }

            // FDW setup
            viewStatements.Add("CREATE EXTENSION IF NOT EXISTS postgres_fdw;");
            // CASCADE also drops the server's user mapping, its foreign tables and the views built
            // on them, so each run rebuilds everything for this server.
            viewStatements.Add($"DROP SERVER IF EXISTS \"{fdwServerName}\" CASCADE;");
            // Foreign tables go into a schema named after the server, so equal table names of
            // two module databases do not replace each other.
            viewStatements.Add($"CREATE SCHEMA IF NOT EXISTS \"{fdwServerName}\";");
            // Host, database and credentials go into single-quoted literals through EscapeLiteral;
            // the port is numeric text.
            viewStatements.Add($@"
                CREATE SERVER ""{fdwServerName}""
                FOREIGN DATA WRAPPER postgres_fdw
                OPTIONS (host '{EscapeLiteral(host)}', port '{port}', dbname '{EscapeLiteral(database)}');");

            // CURRENT_USER is the role the destination connection logs in as; it reaches the
            // source with the source connection string's user and password.
            viewStatements.Add($@"
                CREATE USER MAPPING FOR CURRENT_USER
                SERVER ""{fdwServerName}""
                OPTIONS (user '{EscapeLiteral(username)}', password '{EscapeLiteral(password)}');");

            foreach (var kvp in tableColumns)
            {
                var tableName = kvp.Key;
                var columns = kvp.Value;
                // Example: table orders becomes fk_orders in the server's schema.
                var fdwTableName = $"fk_{tableName.Replace(".", "_")}";

                viewStatements.Add($"DROP FOREIGN TABLE IF EXISTS \"{fdwServerName}\".\"{fdwTableName}\" CASCADE;");
                viewStatements.Add($@"
                    CREATE FOREIGN TABLE ""{fdwServerName}"".""{fdwTableName}"" (
                        {string.Join(",\n    ", columns)}
                    )
                    SERVER ""{fdwServerName}""
                    OPTIONS (schema_name 'public', table_name '{EscapeLiteral(tableName)}');");
            }

            foreach (var (unitId, uniqueidentifier) in moduleUnitMap)
            {
                // Takes the first eight characters of the identifier, so ab12cd34ef with table
                // orders gives orders_ab12cd34_view. Views are created without a schema, so they
                // go to the destination's current schema and not to the server's schema.
                var unitPrefix = uniqueidentifier.Substring(0, 8);
                foreach (var kvp in tableColumns)
                {
                    var tableName = kvp.Key;
                    var columns = kvp.Value;
                    var fdwTableName = $"fk_{tableName.Replace(".", "_")}";
                    var viewName = $"{tableName.Replace(".", "_")}_{unitPrefix}_view";

                    // Dropping first lets CREATE VIEW succeed on every run.
                    viewStatements.Add($"DROP VIEW IF EXISTS \"{viewName}\" CASCADE;");
                    // Matches the column definition built above, which starts with the quoted name
                    // followed by a space, so only a column named exactly UnitId (any case)
                    // filters rows, by its name as the table spells it.
                    var unitColumn = columns.FirstOrDefault(c => c.StartsWith("\"UnitId\" ", StringComparison.OrdinalIgnoreCase));
                    bool hasUnit = unitColumn != null;

                    if (hasUnit)
                    {
                        // Example: for unit 7 this ends in WHERE "UnitId" = 7.
                        viewStatements.Add($"CREATE VIEW \"{viewName}\" AS SELECT * FROM \"{fdwServerName}\".\"{fdwTableName}\" WHERE {unitColumn!.Split(' ')[0]} = {unitId};");
                    }
                    else
                    {
                        // Without a unit column, every unit's view shows all rows of the table.
                        viewStatements.Add($"CREATE VIEW \"{viewName}\" AS SELECT * FROM \"{fdwServerName}\".\"{fdwTableName}\";");
                    }
                }
            }

            // A non-blank DB_STARTMANAGER_CONNECTION_STRING setting takes precedence over the
            // connection string in the settings.
            string connectionString = !string.IsNullOrWhiteSpace(_configuration["DB_STARTMANAGER_CONNECTION_STRING"])
                ? _configuration["DB_STARTMANAGER_CONNECTION_STRING"] : _settings.StartManagerDBConnectionString;

            try
            {
                await using var destConn = new NpgsqlConnection(connectionString);
                await destConn.OpenAsync();

                // Statements run in list order on one connection with no transaction. Each
                // statement needs the ones before it: extension, then server, mapping, foreign
                // tables and views. A failure stops the loop and leaves the earlier statements
                // applied.
                foreach (var stmt in viewStatements)
                {
                    await using var cmd = new NpgsqlCommand(stmt, destConn);
                    await cmd.ExecuteNonQueryAsync();
                }

                Console.WriteLine($"[INFO] View-urile și foreign table-urile pentru {dbInfo.Name} au fost create.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Salvare în StartManagerDB pentru {dbInfo.Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Doubles single quotes so a value fits in a SQL literal, so o'neil becomes o''neil; null
        /// gives an empty string.
        /// </summary>
        private static string EscapeLiteral(string? value) => value?.Replace("'", "''") ?? string.Empty;

        /// <summary>
        /// Maps information_schema data_type names to column types, ignoring case. Any type not
        /// listed, such as uuid, becomes TEXT, and character varying loses its length.
        /// </summary>
        private string PgDataTypeToSQL(string pgType)
        {
            return pgType.ToLower() switch
            {
                "integer" => "INTEGER",
                "bigint" => "BIGINT",
                "smallint" => "SMALLINT",
                "character varying" => "VARCHAR",
                "text" => "TEXT",
                "boolean" => "BOOLEAN",
                "timestamp without time zone" => "TIMESTAMP",
                "timestamp with time zone" => "TIMESTAMPTZ",
                "date" => "DATE",
                "numeric" => "NUMERIC",
                _ => "TEXT"
            };
        }
    }
}
