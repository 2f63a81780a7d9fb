using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using E2ETester.Application;
using E2ETester.Core;

namespace E2ETester.Tests;

public class ReportTests
{
    internal static TestRun Run()
    {
        var package = new TestPackage { Title = "Orders <api>", Cases = [new TestCase { Id = "a", Title = "Read order" }, new TestCase { Id = "b", Title = "Delete order" }, new TestCase { Id = "c", Title = "Never run" }] };
        var passed = new Attempt { CaseId = "a", CaseTitle = "Read order", State = AttemptState.Completed, Verdict = Verdict.Pass, EffectiveUrl = "https://h.test/orders/1",
            Assertions = [new() { Id = "json", Kind = CheckKind.JsonEquals, Selector = "/id", Expected = "1" }],
            Checks = [new CheckResult("json", true, Verdict.Pass, "1", "1", "matched")],
            Response = new ResponseSnapshot { StatusCode = 200, Body = "{\"id\":1}", Requests = [new SentRequest { Method = "GET", Url = "https://h.test/orders/1" }] } };
        var failed = new Attempt { CaseId = "b", CaseTitle = "Delete order", State = AttemptState.Completed, Verdict = Verdict.Fail,
            Checks = [new CheckResult("status", true, Verdict.Fail, "204", "500", "Status did not match")], Response = new ResponseSnapshot { StatusCode = 500, Body = "boom" } };
        var run = new TestRun { Package = package, BaseUrl = "https://h.test", Attempts = [passed, failed] };
        failed.ManualAssessments.Add(new ManualAssessment("m1", DateTimeOffset.UtcNow, "Ann", Verdict.Pass, "Known defect accepted", Verdict.Fail, ManualAssessments.EvidenceHash(failed)));
        return run;
    }

    [Fact]
    public async Task A_simple_report_is_written_beside_a_zip_whose_manifest_hashes_match_its_files()
    {
        var directory = Directory.CreateTempSubdirectory("reports").FullName;
        var stamp = new DateTimeOffset(2026, 1, 31, 15, 45, 2, 123, TimeSpan.Zero);
        var (simple, full) = await Reports.WritePairAsync(directory, "orders:v1.jsee", Run(), stamp);
        var (again, _) = await Reports.WritePairAsync(directory, "orders:v1.jsee", Run(), stamp);
        Assert.Equal("orders_v1_report" + stamp.ToString("yyyyMMdd_HHmmss_fff") + ".html", Path.GetFileName(simple));
        Assert.EndsWith("_2.html", again);
        Assert.Contains("TC-2 · Delete order · PASS · MANUAL PASS", System.Net.WebUtility.HtmlDecode(File.ReadAllText(simple)));

        using var zip = ZipFile.OpenRead(full);
        byte[] Bytes(string name) { using var stream = zip.GetEntry(name)!.Open(); using var copy = new MemoryStream(); stream.CopyTo(copy); return copy.ToArray(); }
        using var manifest = JsonDocument.Parse(Bytes("manifest.json"));
        var files = manifest.RootElement.GetProperty("files").EnumerateArray().ToList();
        Assert.Equal(["report.json", "report.html", "package.json"], files.Select(f => f.GetProperty("path").GetString()));
        foreach (var file in files)
            Assert.Equal(file.GetProperty("sha256").GetString(), Convert.ToHexString(SHA256.HashData(Bytes(file.GetProperty("path").GetString()!))));
        Assert.Equal(4, zip.Entries.Count);
    }

    [Fact]
    public void Reports_show_the_effective_verdict_per_case_and_keep_structured_evidence()
    {
        var run = Run();
        var report = Reports.Create(run);
        // The current manual PASS overrides the failed attempt; an unrun case keeps the run open.
        Assert.Equal(Verdict.Inconclusive, report.Summary.Verdict);
        Assert.True(report.Summary.HadFailures && report.Provisional);
        Assert.Equal(2, report.Summary.ExecutedCases);
        var json = report.CheckEvidence.Single(c => c.CheckId == "json");
        Assert.Equal(JsonValueKind.Number, json.Expected!.Value.ValueKind);
        Assert.Equal(JsonValueKind.String, report.CheckEvidence.Single(c => c.CheckId == "status").Expected!.Value.ValueKind);

        var html = Reports.Html(run);
        Assert.Contains("Orders &lt;api&gt;", html);
        Assert.Contains("<span class=\"badge fail\">FAIL</span>", html);
        Assert.Contains("Evidence unchanged", html);
        var text = Reports.Text(run);
        Assert.Contains("TC-3 · Never run · NOT RUN", text);
        Assert.Contains("Manual assessment: Pass · Ann · Known defect accepted", text);
        Assert.Equal(run.Id, JsonDocument.Parse(Reports.Json(run)).RootElement.GetProperty("reportId").GetString());
    }
}
