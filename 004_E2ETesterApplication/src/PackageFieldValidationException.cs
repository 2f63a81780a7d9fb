using System;
namespace E2ETester.Application;
public sealed class PackageFieldValidationException : FormatException
{
    /// <summary>
    /// Path of the package field that failed validation.
    /// </summary>
    public string FieldPath { get; }
}
