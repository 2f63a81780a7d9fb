/*
 * Holds the settings for one data-preparation step: a database cell found by table, key column and
 * key, optional named flag values, and requests for reading and updating the same value over an
 * API.
 */
namespace E2ETester.Core;

public sealed record PreparationFlag(string Name, long Value);

public sealed record PreparationPlan
{
    public string Title { get; set; } = "Prepare test data";
    public PreparationKind Kind { get; set; }
    public string ConnectionRef { get; set; } = "test-admin-db";
    public DatabaseProvider Provider { get; set; } = DatabaseProvider.MySql;
    public string Table { get; set; } = "";
    public string KeyColumn { get; set; } = "id";
    /// <summary>
    /// Key and value are kept as JSON text, so the defaults are the JSON numbers 1 and 0.
    /// </summary>
    public string KeyJson { get; set; } = "1";
    public string ValueColumn { get; set; } = "permissions";
    public string ValueJson { get; set; } = "0";
    public List<PreparationFlag> Flags { get; set; } = [];
    public bool RequireFreshLogin { get; set; }
    public string JwtClaim { get; set; } = "";
    public RequestDefinition CaptureRequest { get; set; } = new();
    public string ValuePointer { get; set; } = "/permissions";
    /// <summary>
    /// By default the update is a PATCH whose body puts a {{valueJson}} placeholder in the
    /// permissions field.
    /// </summary>
    public RequestDefinition UpdateRequest { get; set; } = new()
    {
        Method = "PATCH",
        SendBody = true,
        Body = "{\"permissions\":{{valueJson}}}"
    };
    public bool AllowUnconditionalApiUpdate { get; set; }
}
