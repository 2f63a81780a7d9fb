using System;
namespace E2ETester.Application;
public sealed class PackageFieldValidationException : FormatException
{
    /// <summary>
    /// The message names the field first, so a tester sees where to look.
    /// </summary>
    public PackageFieldValidationException(string fieldPath, string message) : base(fieldPath + ": " + message) => FieldPath = fieldPath;
    /// <summary>
    /// Path of the package field that failed validation.
    /// </summary>
    public string FieldPath { get; }
}
