/*
 * Turns a recorded test run into reports: a typed report model, a JSON document, a full HTML page,
 * a short plain-text summary with an HTML wrapper, a long text listing and a zip bundle. Create is
 * the shared first step for every format. It flattens each attempt's checks, picks a report schema
 * version and derives coverage from the latest attempt per case. Effective puts a current manual
 * verdict ahead of the automated one. Every file is first written to a uniquely named temporary
 * file next to the target and then moved over it, and the temporary file is removed in a finally
 * block if it is still there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using E2ETester.Core;

namespace E2ETester.Application;

public static class Reports
{
    /// <summary>
    /// Builds one report and derives report.json, report.html and package.json from it, so both
    /// report files carry the same ExportedAt. It then adds a manifest that records the byte size
    /// and SHA-256 hash of those three entries, and writes all four entries into a zip archive.
    /// </summary>
    public static async Task WriteBundleAsync(string path, TestRun run)
    {
        var report = Create(run);
        var snapshots = new Dictionary<string, byte[]>(StringComparer.Ordinal)
        {
            ["report.json"] = Encoding.UTF8.GetBytes(PackageJson.Write(report)),
            ["report.html"] = Encoding.UTF8.GetBytes(Html(report)),
            ["package.json"] = Encoding.UTF8.GetBytes(PackageJson.Write(report.Run.Package))
        };
        // The files array is materialised by ToArray before manifest.json is added to snapshots,
        // so the manifest lists only the other three entries and never its own hash. Each hash is
        // Convert.ToHexString over the exact UTF-8 bytes stored in the zip.
        var manifest = new
        {
            schemaVersion = "1.0",
            runId = run.Id,
            exportedAt = report.ExportedAt,
            hashAlgorithm = "SHA-256",
            files = snapshots.Select(f => new
            {
                path = f.Key,
                bytes = f.Value.Length,
                sha256 = Convert.ToHexString(SHA256.HashData(f.Value))
            }).ToArray(),
            integrity = "Integrity hashes detect changes; they are not a digital signature. Evidence contains the captured values without redaction."
        };
        snapshots["manifest.json"] = Encoding.UTF8.GetBytes(PackageJson.Write(manifest));
        // The temporary name is path plus a 32-hex-digit GUID plus .tmp, which places it in the
        // target's directory. After a successful move File.Exists is false and finally does
        // nothing; if any step throws, the partial file is deleted and the target is left
        // untouched.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // The archive must be disposed before File.Move, because the zip's central directory
            // is only written on dispose. Moving earlier would publish an unreadable archive.
            using (var archive = ZipFile.Open(temp, ZipArchiveMode.Create))
                foreach (var snapshot in snapshots)
                    await using (var stream = archive.CreateEntry(snapshot.Key, CompressionLevel.Optimal).Open())
                        await stream.WriteAsync(snapshot.Value);
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// ManualAssessmentIsCurrent is a nullable bool. Only true selects the manual verdict; false
    /// (the evidence changed) and null (no manual assessment) fall back to the automated verdict.
    /// For example, an automated Fail with a current manual Pass yields Pass.
    /// </summary>
    private static Verdict? Effective(CaseCoverage coverage) =>
        coverage.ManualAssessmentIsCurrent == true ? coverage.ManualVerdict : coverage.Verdict;

    public static string Json(TestRun run) => PackageJson.Write(Create(run));

    /// <summary>
    /// Works on the result of PackageJson.Clone rather than on source, and that value is the Run
    /// stored in the report. When exportedAt is omitted the current UTC time is used, so two calls
    /// give different timestamps.
    /// </summary>
    public static TestReport Create(TestRun source, DateTimeOffset? exportedAt = null)
    {
        var run = PackageJson.Clone(source);
        var checks = new List<ReportCheck>();
        // Every check of every attempt is included, not only those of the latest attempt. Each
        // check gets a pointer-style path built from the two loop indexes: the second check of the
        // first attempt gets /run/attempts/0/checks/1.
        for (var attemptIndex = 0; attemptIndex < run.Attempts.Count; attemptIndex++)
        {
            var attempt = run.Attempts[attemptIndex];
            for (var checkIndex = 0; checkIndex < attempt.Checks.Count; checkIndex++)
            {
                var check = attempt.Checks[checkIndex];
                // A check counts as structured when its assertion compares or validates body
                // JSON, or when it belongs to a database plan, whose check ids carry a "db:"
                // prefix. Structured expected and actual strings are parsed as JSON, and all
                // others are stored as JSON strings.
                bool structured = attempt.Assertions.FirstOrDefault(a => a.Id == check.Id)?.Kind is CheckKind.JsonEquals or CheckKind.JsonSchema
                    || attempt.DatabasePlans.Any(p => "db:" + p.Check.Id == check.Id);
                // The parsed or string-wrapped values sit alongside the raw Expected and Actual
                // strings, so the original text survives even when parsing fails.
                checks.Add(new ReportCheck(attempt.Id, check.Id, check.Required, check.Verdict, Value(check.Expected, structured), Value(check.Actual, structured),
                    check.Expected, check.Actual, check.Message, $"/run/attempts/{attemptIndex}/checks/{checkIndex}"));
            }
        }
        // A package at 1.8 maps to 1.11, 1.7 to 1.10 and 1.6 to 1.9. Any other package version
        // gives 1.7 only when PreparationLog is null and no case has a Preparation; otherwise it
        // gives 1.8. A non-null but empty log therefore still yields 1.8.
        string schemaVersion = run.Package.SchemaVersion == "1.8" ? "1.11" : run.Package.SchemaVersion == "1.7" ? "1.10"
            : run.Package.SchemaVersion is "1.6" or "1.7" ? "1.9"
            : run.PreparationLog is null && !run.Package.Cases.Any(c => c.Preparation is not null) ? "1.7" : "1.8";
        // Provisional is true while FinishedAt is null. The application version is the assembly
        // version cut to three parts, or "unknown". ExecutedCases counts cases with at least one
        // attempt. HadFailures looks at every attempt, including superseded ones, and at their
        // database and manual assessments. Each coverage row uses the case's last attempt in list
        // order and that attempt's last manual assessment. The state is "NotRun" when there is no
        // attempt, and currency is null when there is no manual assessment.
        return new TestReport(schemaVersion,
        run.Id, exportedAt ?? DateTimeOffset.UtcNow, run.FinishedAt is null,
            typeof(Reports).Assembly.GetName().Version?.ToString(3) ?? "unknown", null,
            new ReportSummary(Outcomes.ForRun(run), run.Package.Cases.Count,
                run.Package.Cases.Count(c => run.Attempts.Any(a => a.CaseId == c.Id)), run.Attempts.Count,
                run.Attempts.Any(a => a.Verdict == Verdict.Fail || a.DatabaseEvidence.Any(e => e.Assessment?.Verdict == Verdict.Fail) || a.ManualAssessments.Any(m => m.Verdict == Verdict.Fail)),
                "latest attempt per case; current latest manual assessment overrides automated verdict; all historical attempts retained"),
            run.Package.Cases.Select(c => { var attempt = run.Attempts.LastOrDefault(a => a.CaseId == c.Id); var manual = attempt?.ManualAssessments.LastOrDefault(); return new CaseCoverage(c.Id, c.Title, c.ParentId,
            attempt?.Id, attempt?.Verdict, attempt?.State.ToString() ?? "NotRun",
            manual?.Verdict, manual?.Id, manual is null ? null : ManualAssessments.IsCurrent(attempt!, manual)); }).ToList(),
            checks, "Values are recorded without redaction. This is not a replay bundle.", run);
    }

    /// <summary>
    /// A non-structured value becomes a JSON string element. A structured value is parsed, and text
    /// that is not valid JSON, including an empty string, yields null instead of an exception.
    /// </summary>
    private static JsonElement? Value(string value, bool structured)
    {
        if (!structured) return JsonSerializer.SerializeToElement(value);
        try { return JsonSerializer.Deserialize<JsonElement>(value); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Uses the same temporary-then-move pattern as the bundle, so a reader never sees a
    /// half-written file. WriteAllTextAsync writes UTF-8 here.
    /// </summary>
    public static async Task WriteAtomicAsync(string path, string content)
    {
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { await File.WriteAllTextAsync(temp, content); File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    public static string Html(TestRun run) => Html(Create(run));

    public static string Html(TestReport report)
    {
        // The Content-Security-Policy allows nothing except inline styles, so the page cannot run
        // scripts, load resources or submit forms. The footer's self-contained claim depends on
        // this.
        var output = new StringBuilder(
            "<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">" +
            "<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; style-src 'unsafe-inline'; base-uri 'none'; form-action 'none'\">" +
            "<title>E2E test report</title><style>");
        // The lower-cased verdict name becomes a CSS class, so Pass, Fail and Inconclusive pick up
        // the .pass, .fail and .inconclusive colours. Any other verdict gets only the plain badge
        // style.
        void Badge(Verdict verdict) => output.Append("<span class=\"badge ").Append(verdict.ToString().ToLowerInvariant()).Append("\">").Append(verdict.ToString().ToUpperInvariant()).Append("</span>");
        // Both the summary title and the body are HTML-encoded, and the body sits in a collapsed
        // details element. The print stylesheet adds a hint telling readers to expand closed
        // sections.
        void Detail(string title, string text) => output.Append("<details><summary>").Append(E(title)).Append("</summary><pre>").Append(E(text)).Append("</pre></details>");
        output.Append(
            "body{font:15px/1.6 system-ui,sans-serif;color:#18343c;background:#f4f7f7;margin:0}main{max-width:1100px;margin:auto;padding:32px}h1{font-size:32px;line-height:1.2}h2{margin-top:32px}h3{margin:0}" +
            "header,article,.card{background:white;border:1px solid #d8e4e5;border-radius:12px;padding:24px;margin:16px 0}.muted{color:#526b72}.badge{display:inline-block;border-radius:5px;padding:2px 9px;font-weight:700;background:#e8edef}" +
            ".pass{background:#dcf4e9;color:#12563b}.fail{background:#ffe1e0;color:#8c2820}.inconclusive{background:#fff0cf;color:#754e10}" +
            "table{width:100%;border-collapse:collapse;table-layout:fixed}td,th{padding:9px;text-align:left;vertical-align:top;border-bottom:1px solid #e3eaea;overflow-wrap:anywhere}th{font-size:12px;text-transform:uppercase}" +
            "pre{white-space:pre-wrap;overflow-wrap:anywhere;font:12px/1.6 ui-monospace,Consolas,monospace;background:#f4f7f7;padding:14px;border-radius:6px;max-height:440px;overflow:auto}summary{cursor:pointer;font-weight:600;padding:9px 0}.notice{border-left:4px solid #d89d2b;padding:10px 16px;background:#fff5dd}" +
            ".metrics{display:flex;gap:24px;flex-wrap:wrap}a{color:#126a60}small{color:#526b72}@media print{body{background:white}main{padding:0}pre{max-height:none;overflow:visible}article{break-inside:avoid}details:not([open])::after{content:'Expand this section in the HTML file to inspect the evidence.'}}@media(max-width:650px){main{padding:12px}header,article,.card{padding:14px}}");
        // Every value taken from the run or package goes through E before it is appended, which
        // keeps captured response text from becoming markup.
        output.Append("</style></head><body><main><header><small>E2E TESTER · REPORT</small><h1>").Append(E(report.Run.Package.Title)).Append("</h1><small>Result: </small>");
        Badge(report.Summary.Verdict);
        output.Append(" <strong>").Append(report.Provisional ? "PROVISIONAL · run still open" : "FINISHED RUN").Append("</strong><p class=\"muted\">").Append(E(report.Run.BaseUrl)).Append("</p><div class=\"metrics\">");
        // The untested count is TotalCases minus ExecutedCases. For example, 7 of 10 cases tested
        // shows 3 untested.
        output.Append($"<span><strong>{report.Summary.ExecutedCases}/{report.Summary.TotalCases}</strong> cases tested</span><span><strong>{report.Summary.Attempts}</strong> attempts</span><span><strong>{report.Summary.TotalCases - report.Summary.ExecutedCases}</strong> untested</span></div>");
        output.Append("<p><small>Run ").Append(E(report.ReportId)).Append(" · Started ").Append(E(report.Run.StartedAt.ToString("u"))).Append(" · Exported ").Append(E(report.ExportedAt.ToString("u"))).Append("</small></p></header>");
        if (report.Summary.HadFailures) output.Append("<p class=\"notice\">Historical failures are present. A later passing attempt does not erase earlier failed evidence.</p>");
        output.Append("<p class=\"muted\">").Append(E(report.Redactions)).Append(" Latest attempt per case determines coverage. Its latest current manual assessment takes precedence; automated evidence is retained. Missing tests remain incomplete.</p>");
        output.Append("<h2>Test case summary</h2><div class=\"card\"><table><thead><tr><th>Case</th><th>Result</th><th>Lifecycle</th><th>Manual assessment</th></tr></thead><tbody>");
        // TC numbers are 1-based positions in Coverage, the same numbering SimpleText and Text
        // use, so labels match across formats.
        int summaryNumber = 0; foreach (var row in report.Coverage)
        {
            output.Append("<tr><td><strong>TC-").Append(++summaryNumber).Append("</strong> · ").Append(E(row.Title));
            if (row.ParentId is not null) output.Append(" <small>· variation</small>");
            // "NOT RUN" appears when Effective is null. That happens for a case with no attempt,
            // and also when a current manual assessment has no verdict to use.
            output.Append("<br><small>").Append(E(row.CaseId)).Append("</small></td><td>"); if (Effective(row) is { } verdict) Badge(verdict); else output.Append("NOT RUN");
            output.Append("</td><td>").Append(E(row.State)).Append("</td><td>");
            // Currency is shown only when a manual verdict exists. Any value other than true,
            // including null, is reported as changed evidence.
            if (row.ManualVerdict is { } manual) { Badge(manual); output.Append(row.ManualAssessmentIsCurrent == true ? "<br><small>Evidence unchanged</small>" : "<br><small>Evidence changed — review again</small>"); }
            else output.Append("Not assessed");
            output.Append("</td></tr>");
        }
        output.Append("</tbody></table></div><h2>All attempts</h2>");
        if (report.Run.Attempts.Count == 0) output.Append("<p>No requests were executed.</p>");
        // Lists every attempt in stored order, numbered from 1, regardless of which case it
        // belongs to or whether a later attempt superseded it.
        for (var attemptNumber = 0; attemptNumber < report.Run.Attempts.Count; attemptNumber++) { var attempt = report.Run.Attempts[attemptNumber]; output.Append("<article><h3>").Append(attemptNumber + 1).Append(". ").Append(E(attempt.CaseTitle)).Append("</h3>");
            Badge(attempt.Verdict);
            output.Append(" <small>").Append(E(attempt.State.ToString())).Append(" · ").Append(E(attempt.StartedAt.ToString("u"))).Append(" · Identity: ").Append(E(attempt.IdentityAlias)).Append("</small>");
            output.Append("<p>").Append(E(attempt.Request.Method)).Append(" ").Append(E(attempt.EffectiveUrl)).Append("</p>");
            if (attempt.VerifiedIdentity is { } identity) output.Append("<p class=\"muted\">Verified subject: ").Append(E(identity.Subject)).Append(" · Issuer: ").Append(E(identity.Issuer)).Append(" · Source: ").Append(E(identity.Source)).Append("</p>");
            // A response with a null StatusCode prints "No response". Truncation and transport
            // errors are shown as notices so incomplete evidence stands out.
            if (attempt.Response is { } response) { output.Append("<p>Status: ").Append(response.StatusCode?.ToString() ?? "No response").Append(" · ").Append(response.DurationMs).Append(" ms · ").Append(response.CapturedBytes).Append(" captured bytes</p>"); if (response.Truncated) output.Append("<p class=\"notice\">Response truncated: captured evidence is incomplete.</p>"); if (response.ErrorCode is not null) output.Append("<p class=\"notice\">").Append(E(response.ErrorCode)).Append(": ").Append(E(response.Error)).Append("</p>"); }
            output.Append("<table><thead><tr><th>Check</th><th>Expected</th><th>Actual</th><th>Result</th></tr></thead><tbody>");
            foreach (var check in attempt.Checks) { output.Append("<tr><td>").Append(E(check.Id)).Append(check.Required ? "<br><small>Required</small>" : "<br><small>Optional</small>").Append("<br>").Append(E(check.Message)).Append("</td><td>").Append(E(check.Expected)).Append("</td><td>").Append(E(check.Actual)).Append("</td><td>"); Badge(check.Verdict); output.Append("</td></tr>"); }
            output.Append("</tbody></table>"); if (attempt.Checks.Count == 0) output.Append("<p class=\"notice\">No checks were recorded for this attempt.</p>");
            Detail("Request and parameters", PackageJson.Write(attempt.Request));
            Detail("Prepared request / cURL", RequestDiagnostics.Describe(attempt));
            Detail("Changes from original", PackageJson.Write(attempt.Changes));
            // Body, transport and header details appear only when a response exists. The body's
            // encoding label is placed in the section title.
            if (attempt.Response is not null) { Detail("Response body (" + attempt.Response.BodyEncoding + ")", attempt.Response.Body); Detail("Transport and redirects", PackageJson.Write(new { attempt.Response.HttpVersion, attempt.Response.Redirects, attempt.CaptureSources })); Detail("Response headers", PackageJson.Write(attempt.Response.Headers)); }
            if (attempt.Fixture is not null) Detail("Selected database fixture", PackageJson.Write(attempt.Fixture));
            // A notice appears when a query result is truncated or carries an error code. A
            // truncated result without an error code is labelled "truncated".
            foreach (var evidence in attempt.DatabaseEvidence) { output.Append("<h4>Database: ").Append(E(evidence.Query.Title)).Append(" · ").Append(E(evidence.Purpose)).Append("</h4>"); if (evidence.Assessment is { } result) Badge(result.Verdict); if (evidence.Result.Truncated || evidence.Result.ErrorCode is not null) output.Append("<p class=\"notice\">Incomplete database evidence: ").Append(E(evidence.Result.ErrorCode ?? "truncated")).Append("</p>"); Detail("Query, parameters and captured rows", PackageJson.Write(evidence)); }
            // Currency is recomputed here for each assessment through ManualAssessments.IsCurrent,
            // so older assessments on the same attempt are also marked unchanged or changed.
            foreach (var manual in attempt.ManualAssessments) { output.Append("<h4>Manual assessment</h4>"); Badge(manual.Verdict); output.Append(" <strong>").Append(E(manual.Reviewer)).Append("</strong> <small>· Self-declared reviewer · ").Append(E(manual.CreatedAt.ToString("u"))).Append("</small><p>").Append(E(manual.Reason)).Append("</p><small>Automated result when reviewed: ").Append(E(manual.AutomatedVerdict.ToString())).Append(" · ").Append(ManualAssessments.IsCurrent(attempt, manual) ? "Evidence unchanged" : "Evidence changed — review again").Append("<br>Assessment ID: ").Append(E(manual.Id)).Append("</small>"); }
            output.Append("<p><small>Attempt ID: ").Append(E(attempt.Id)).Append("</small></p></article>"); }
        Detail("Package definition and provenance", PackageJson.Write(new { report.Run.PackageHash, report.Run.Package, report.ApplicationVersion, report.TargetBuild }));
        // The preparation section appears only when the log exists and has at least one entry.
        if (report.Run.PreparationLog is { Count: > 0 }) Detail("Preparation and restoration", PackageJson.Write(report.Run.PreparationLog));
        output.Append("<footer class=\"muted\">Self-contained report. No scripts, network requests or external assets. Expand evidence sections before printing.</footer></main></body></html>");
        return output.ToString();
    }
    /// <summary>
    /// Null becomes an empty string before encoding, so missing values render as blank rather than
    /// throwing.
    /// </summary>
    private static string E(string? value) => WebUtility.HtmlEncode(value ?? "");

    /// <summary>
    /// Produces a file-name stem that is valid on any platform. The extension is dropped, invalid
    /// characters are replaced, and leading and trailing spaces and dots are trimmed.
    /// "checkout?.json" gives "checkout_".
    /// </summary>
    public static string FileStem(string name)
    {
        // The platform's invalid set is extended with the Windows-reserved characters, so the same
        // input yields the same stem on every OS. Control characters are replaced separately.
        var invalid = Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*").ToHashSet();
        var stem = new string(Path.GetFileNameWithoutExtension(name).Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim(' ', '.');
        if (stem.Length > 100) stem = stem[..100];
        // The stem is capped at 100 characters. A name that trims to nothing or only whitespace
        // falls back to "test-package".
        return string.IsNullOrWhiteSpace(stem) ? "test-package" : stem;
    }

    public static string SimpleText(TestRun run)
    {
        // Values longer than 8192 characters are cut to that length, and a note pointing to the
        // zip is appended.
        string Preview(string value) => value.Length <= 8192 ? value : value[..8192] + "\n[Preview shortened. Complete data is in the full ZIP.]";
        var report = Create(run); var output = new StringBuilder();
        output.AppendLine(run.Package.Title)
            .AppendLine($"Result: {report.Summary.Verdict.ToString().ToUpperInvariant()} · {(run.FinishedAt is null ? "IN PROGRESS" : "FINISHED")}")
            .AppendLine($"Run: {run.Id} · Started: {run.StartedAt:u}")
            .AppendLine("Latest attempt per case; earlier attempts and full evidence are in the ZIP.");
        // One line per coverage row: the effective verdict, then any manual verdict. "(review
        // again)" is added only when currency is explicitly false.
        for (var index = 0; index < report.Coverage.Count; index++) { var row = report.Coverage[index]; output.AppendLine($"TC-{index + 1} · {row.Title} · {Effective(row)?.ToString().ToUpperInvariant() ?? "NOT RUN"}" + (row.ManualVerdict is { } manual ? $" · MANUAL {manual.ToString().ToUpperInvariant()}" + (row.ManualAssessmentIsCurrent == false ? " (review again)" : "") : "")); }
        // Shows only the latest attempt of each case, found as the last matching attempt in stored
        // order. That is the same attempt Create uses for coverage.
        foreach (var test in run.Package.Cases)
        {
            var attempt = run.Attempts.LastOrDefault(a => a.CaseId == test.Id);
            output.AppendLine().AppendLine(test.Title);
            if (attempt is null) { output.AppendLine("NOT RUN"); continue; }
            output.AppendLine($"Automated: {attempt.Verdict.ToString().ToUpperInvariant()} · Identity: {attempt.IdentityAlias} · {attempt.StartedAt:u}");
            // Authentication steps record a sign-in rather than a request, so the request and
            // response block is skipped for them.
            if (test.Kind == TestStepKind.SwaggerAuthentication) output.AppendLine("Sign-in recorded; no HTTP request.");
            else
            {
                output.AppendLine($"IN: {attempt.Request.Method} {attempt.EffectiveUrl}");
                // Only enabled query parameters and parts are printed, and the body only when
                // SendBody is set.
                foreach (var query in attempt.Request.Query.Where(f => f.Enabled)) output.AppendLine($"Parameter {query.Name}: {Preview(query.Value)}");
                if (attempt.Request.SendBody) output.AppendLine(Preview(attempt.Request.Body));
                foreach (var part in attempt.Request.Parts.Where(p => p.Enabled)) output.AppendLine($"{part.Name}: {Preview(part.Value)}");
                // With no response, both interpolated values are empty, so the line reads "OUT:
                // HTTP  ·  ms". The body line then says "No response captured."
                output.AppendLine($"OUT: HTTP {attempt.Response?.StatusCode} · {attempt.Response?.DurationMs} ms");
                output.AppendLine(Preview(attempt.Response?.Body ?? "No response captured."));
                if (attempt.Response?.Truncated == true) output.AppendLine("Response capture was truncated.");
                if (attempt.Response?.Error is { } error) output.AppendLine(error);
            }
            // Passing checks are omitted; only checks with another verdict are listed, with their
            // messages.
            foreach (var check in attempt.Checks.Where(c => c.Verdict != Verdict.Pass)) output.AppendLine($"{check.Verdict}: {check.Message}");
            // Only changes whose Path starts with "execution." are listed, as the original and
            // current values.
            foreach (var change in attempt.Changes.Where(c => c.Path.StartsWith("execution.")))
                output.AppendLine(change.Original + " · " + change.Current);
            foreach (var manual in attempt.ManualAssessments) output.AppendLine($"Manual {manual.Verdict}: {manual.Reason}");
        }
        if (run.PreparationLog is { Count: > 0 }) output.AppendLine().AppendLine("Preparation / restoration: " + string.Join(", ", run.PreparationLog.Select(p => p.Status)));
        return output.ToString();
    }

    /// <summary>
    /// Wraps the encoded plain-text summary in a pre element, so its line breaks and layout are
    /// preserved as text.
    /// </summary>
    public static string SimpleHtml(TestRun run) =>
        "<!doctype html><html><head><meta charset=\"utf-8\"><title>Test report</title><style>body{font:16px system-ui;max-width:1100px;margin:40px auto;padding:20px;color:#1f2328;background:#fff}pre{font:inherit;white-space:pre-wrap;overflow-wrap:anywhere}</style></head><body><pre>" + WebUtility.HtmlEncode(SimpleText(run)) + "</pre></body></html>";

    /// <summary>
    /// Writes a simple HTML summary and a full zip bundle under one shared stem: the sanitised
    /// package name, "_report" and a local timestamp down to milliseconds. It returns both paths.
    /// </summary>
    public static async Task<(string Simple, string Full)> WritePairAsync(string directory, string packageFileName, TestRun run, DateTimeOffset? timestamp = null)
    {
        Directory.CreateDirectory(directory);
        var stem = FileStem(packageFileName) + "_report" + (timestamp ?? DateTimeOffset.Now).ToString("yyyyMMdd_HHmmss_fff");
        var simple = Path.Combine(directory, stem + ".html");
        var full = Path.Combine(directory, stem + "_full.zip");
        // If either file of the pair already exists, a suffix starting at 2 is added to both names
        // and increased until neither exists. The two files therefore always share a suffix, for
        // example stem_2.html and stem_2_full.zip.
        for (var suffix = 2; File.Exists(simple) || File.Exists(full); suffix++)
        { simple = Path.Combine(directory, stem + "_" + suffix + ".html"); full = Path.Combine(directory, stem + "_" + suffix + "_full.zip"); }
        // The zip is written before the HTML, each through its own temporary file and move.
        await WriteBundleAsync(full, run); await WriteAtomicAsync(simple, SimpleHtml(run));
        return (simple, full);
    }

    /// <summary>
    /// Produces the long text listing. Unlike SimpleText, it prints every attempt of every case
    /// with all of its checks and full response bodies, without shortening.
    /// </summary>
    public static string Text(TestRun run)
    {
        var report = Create(run);
        var output = new StringBuilder();
        output.AppendLine(run.Package.Title).AppendLine($"Result: {report.Summary.Verdict} · Run {run.Id}").AppendLine(run.FinishedAt is null ? "IN PROGRESS" : "FINISHED").AppendLine();
        output.AppendLine("TEST CASE SUMMARY");
        // Splitting with a null separator and RemoveEmptyEntries collapses any run of whitespace,
        // including line breaks, into one space. "Login \n  flow" becomes "Login flow".
        for (var index = 0; index < report.Coverage.Count; index++) { var row = report.Coverage[index]; var title = string.Join(" ", row.Title.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)); output.AppendLine($"TC-{index + 1} · {title} · {Effective(row)?.ToString().ToUpperInvariant() ?? "NOT RUN"}"); }
        if (report.Coverage.Count == 0) output.AppendLine("No test cases.");
        output.AppendLine("Latest effective result per test case. Current manual assessments take precedence; automated results and reviews are retained below.");
        if (report.Summary.HadFailures) output.AppendLine("Historical failures are retained in the detailed results.");
        // The redaction notice comes first. Each preparation entry is then serialized as its own
        // JSON text, and the section is skipped when the log is null or empty.
        output.AppendLine().AppendLine(report.Redactions); if (run.PreparationLog is { Count: > 0 }) { output.AppendLine().AppendLine("PREPARATION AND RESTORATION"); foreach (var entry in run.PreparationLog) output.AppendLine(PackageJson.Write(entry)); }
        output.AppendLine().AppendLine("DETAILED RESULTS");
        foreach (var test in run.Package.Cases)
        {
            output.AppendLine().AppendLine(test.Title);
            // Collects all attempts for the case in stored order. A case with none prints "NOT
            // RUN".
            var attempts = run.Attempts.Where(a => a.CaseId == test.Id).ToArray();
            if (attempts.Length == 0) output.AppendLine("NOT RUN");
            foreach (var attempt in attempts)
            {
                output.AppendLine($"{attempt.StartedAt:u} · {attempt.Verdict} · {attempt.IdentityAlias}");
                foreach (var check in attempt.Checks) output.AppendLine($"  {check.Verdict}: {check.Message} | expected {check.Expected} | actual {check.Actual}");
                // Request diagnostics and the response body are printed only when a response
                // exists. Otherwise a fixed line notes an authentication-only or interrupted step.
                if (attempt.Response is not null) output.AppendLine(RequestDiagnostics.Describe(attempt)).AppendLine("Response:").AppendLine(attempt.Response.Body);
                else output.AppendLine("No HTTP response (authentication-only or interrupted step).");
                if (attempt.DatabaseEvidence.Count > 0) output.AppendLine("Database evidence:").AppendLine(PackageJson.Write(attempt.DatabaseEvidence));
                foreach (var manual in attempt.ManualAssessments) output.AppendLine($"Manual assessment: {manual.Verdict} · {manual.Reviewer} · {manual.Reason}");
            }
        }
        return output.ToString();
    }
}
