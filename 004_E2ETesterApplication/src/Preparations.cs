/*
 * Validates, applies, restores and audits a preparation, which is a temporary change of one JSON
 * scalar value, either through database identifiers or through HTTP capture and update requests.
 * ApplyAsync and RestoreAsync drive an IPreparationTarget and call persist around each change, so
 * the recovery entry's Status records progress. Restore compares the target's current value with
 * the recorded original and the planned value before writing anything. Audit turns an entry into a
 * redacted record of the plan and its HTTP evidence.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using E2ETester.Core;

namespace E2ETester.Application;

public static class Preparations
{
    public static PreparationAudit Audit(PreparationRecovery entry,IEnumerable<string>? secrets=null)
    {
        var plan=PackageJson.Clone(entry.Plan);
        plan.UpdateRequest.Body=plan.UpdateRequest.Body.Replace("{{valueJson}}",plan.ValueJson);
        // The given secrets and the requests' own sensitive values are masked in the plan and in
        // the HTTP evidence.
        var redaction=new Redaction((secrets??[]).Concat(Redaction.Secrets(plan.CaptureRequest)).Concat(Redaction.Secrets(plan.UpdateRequest)));
        plan.CaptureRequest=redaction.Request(plan.CaptureRequest); plan.UpdateRequest=redaction.Request(plan.UpdateRequest);
        return new(DateTimeOffset.UtcNow,entry.CaseId,plan.Title,entry.Status){BaseUrl=entry.BaseUrl,OperationId=entry.Id,RunId=entry.RunId,IdentityRef=entry.IdentityRef,
            ExecutionJson=redaction.Text(PackageJson.Write(plan)),HttpEvidenceJson=redaction.Text(PackageJson.Write(entry.HttpEvidence.Select(h=>h with{Url=redaction.Url(h.Url)})))};
    }
    public static void Validate(PreparationPlan plan)
    {
        if (string.IsNullOrWhiteSpace(plan.Title)) throw new InvalidDataException("Preparation needs a title.");
        Scalar(plan.ValueJson);Scalar(plan.KeyJson);
        if (!Enum.IsDefined(plan.Kind) || !Enum.IsDefined(plan.Provider)) throw new InvalidDataException("Unknown preparation type or provider.");
        if (plan.Flags.Any(f=>string.IsNullOrWhiteSpace(f.Name)||f.Value<0)) throw new InvalidDataException("Flags need names and nonnegative 64-bit values.");
        if (plan.Kind==PreparationKind.DatabaseValue) {
            if (string.IsNullOrWhiteSpace(plan.ConnectionRef)) throw new InvalidDataException("Preparation needs a local connection alias.");
            // Each name must be dotted identifiers: dbo.Users passes, while Users;x or 1col fails.
            // The next check then forbids the dot in column names.
            foreach (var n in new[]{plan.Table,plan.KeyColumn,plan.ValueColumn}) if (!Regex.IsMatch(n,@"^[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)*$")) throw new InvalidDataException("Use simple database identifiers; table names may include a schema.");
            if (plan.KeyColumn.Contains('.')||plan.ValueColumn.Contains('.')) throw new InvalidDataException("Column names must not contain a schema.");
            // The literal JSON null parses as a scalar, so it is rejected here.
            if (Scalar(plan.KeyJson).ValueKind==JsonValueKind.Null) throw new InvalidDataException("A target key is required.");
        } else {
            PackageJson.ValidateRequest(plan.CaptureRequest,"Preparation capture");PackageJson.ValidateRequest(plan.UpdateRequest,"Preparation update");
            if (plan.CaptureRequest.Method!="GET"||plan.CaptureRequest.FollowRedirects||plan.UpdateRequest.FollowRedirects) throw new InvalidDataException("Capture must use GET and preparation requests must not follow redirects.");
            if (plan.UpdateRequest.Method is not ("PUT" or "PATCH" or "POST") || !plan.UpdateRequest.SendBody || plan.UpdateRequest.BodyKind!=RequestBodyKind.Text || !plan.UpdateRequest.Body.Contains("{{valueJson}}",StringComparison.Ordinal)) throw new InvalidDataException("API preparation needs a PUT/PATCH/POST JSON body containing {{valueJson}} for apply and restore.");
            // The body must still be valid JSON after substitution. For example,
            // {"role":{{valueJson}}} with ValueJson "admin" (quoted) gives {"role":"admin"}. The
            // document is only parsed and then disposed.
            using var _=JsonDocument.Parse(plan.UpdateRequest.Body.Replace("{{valueJson}}",plan.ValueJson));
            if (!plan.ValuePointer.StartsWith('/')) throw new InvalidDataException("Capture needs a JSON pointer such as /permissions.");
        }
    }
    public static JsonElement Scalar(string json)
    {
        using var d=JsonDocument.Parse(json);
        // Clone is needed because the document, and any element tied to it, is disposed when the
        // method returns.
        return d.RootElement.ValueKind is JsonValueKind.Object or JsonValueKind.Array ? throw new InvalidDataException("Preparation values must be JSON scalars.") : d.RootElement.Clone();
    }
    /// <summary>
    /// Values are compared after parsing, so whitespace such as " 1 " versus "1" does not matter.
    /// </summary>
    public static bool Equal(string left,string right)=>JsonElement.DeepEquals(Scalar(left),Scalar(right));
    public static async Task ApplyAsync(PreparationRecovery entry,IPreparationTarget target,Func<Task> persist,CancellationToken token)
    {
        Validate(entry.Plan);
        // The entry is persisted before the target changes. If ReplaceAsync fails, a stored entry
        // remains that RestoreAsync can resolve by reading the target.
        await persist();
        await target.ReplaceAsync(entry.Plan,entry.OriginalJson,entry.Plan.ValueJson,token);
        entry.Status="applied";
        await persist();
    }
    public static async Task RestoreAsync(PreparationRecovery entry,IPreparationTarget target,Func<Task> persist,CancellationToken token)
    {
        if (entry.Status=="restored") return;
        var current=await target.ReadAsync(entry.Plan,token);
        // If the target already holds the original, as after an apply that never reached it,
        // nothing is written and only the status changes.
        if (!Equal(current,entry.OriginalJson))
        {
            if (!Equal(current,entry.Plan.ValueJson)) throw new InvalidOperationException("The target changed outside this preparation. Resolve the conflict before restoring; no value was overwritten.");
            await target.ReplaceAsync(entry.Plan,current,entry.OriginalJson,token);
        }
        var previousStatus=entry.Status;entry.Status="restored";
        // Status is set back if persisting fails, so a retry is not skipped by the early return.
        // After a successful write, that retry reads the original back, skips the write and only
        // persists again.
        try{await persist();}catch{entry.Status=previousStatus;throw;}
    }
}
