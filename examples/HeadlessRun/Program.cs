// Runs a test package headless through the library and writes its four reports:
//   dotnet run --project examples/HeadlessRun -- <package.jsee> <agent.json> <base URL> <output folder>
// agent.json is an AgentConfiguration: the workspace folder, the allowed base URLs and what the run may do.
using E2ETester.Application;
using E2ETester.Core;
using E2ETester.Infrastructure;

if (args.Length != 4)
{
    Console.Error.WriteLine("Usage: HeadlessRun <package.jsee> <agent.json> <base URL> <output folder>");
    return 2;
}
var package = PackageJson.Import(await File.ReadAllTextAsync(args[0]));
var configuration = PackageJson.Read<AgentConfiguration>(await File.ReadAllTextAsync(args[1]));
using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
TestRun run;
// A start the configuration refuses (such as target_not_permitted) ends before any report.
try { run = await HeadlessRunner.RunAsync(package, configuration, args[2], args[3], stop.Token); }
catch (InvalidOperationException refusal) { Console.Error.WriteLine($"Refused: {refusal.Message}"); return 1; }
var verdict = Outcomes.ForRun(run);
Console.WriteLine($"{package.Title}: {verdict.ToString().ToUpperInvariant()}{(run.FinishedAt is null ? " (run left unfinished; see diagnostics.json)" : "")}. Reports in {Path.GetFullPath(args[3])}");
return verdict == Verdict.Pass && run.FinishedAt is not null ? 0 : 1;
