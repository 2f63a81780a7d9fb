using E2ETester.Core;

namespace E2ETester.Application;

/// <summary>
/// An imported collection as a validated package, with each import warning listed once.
/// </summary>
public sealed record CollectionImport(TestPackage Package, List<string> Warnings);
