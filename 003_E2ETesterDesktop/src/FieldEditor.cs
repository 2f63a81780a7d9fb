/*
 * Wraps a Field for editing, holding a cloned baseline and a cloned working copy. Each setter
 * writes through to the working copy and raises change notifications. IsChanged compares Name,
 * Value and Enabled against the baseline, and Restore copies those three back through the setters.
 */
namespace E2ETester.Desktop;

using E2ETester.Application;
using E2ETester.Core;

/// <summary>A bindable projection of <see cref="Field"/> with value-changed highlighting + Restore.</summary>
public sealed class FieldEditor : Observable
{
    private readonly Field original; // pristine copy
    public Field ValueModel { get; }

    public FieldEditor(Field field, Field? baseline = null)
    {
        // When a baseline is given, IsChanged and Restore use it rather than the field passed in,
        // so an editor can start out already marked as changed.
        original = PackageJson.Clone(baseline ?? field);
        ValueModel = PackageJson.Clone(field);
        Restore = new ActionCommand(() => { Name = original.Name; Value = original.Value; Enabled = original.Enabled; }, null);
    }

    public string Name { get => ValueModel.Name; set { ValueModel.Name = value; Changed(nameof(Name)); Changed(nameof(IsChanged)); } }
    public string? Value { get => ValueModel.Value; set { ValueModel.Value = value; Changed(nameof(Value)); Changed(nameof(IsChanged)); } }
    public bool Enabled { get => ValueModel.Enabled; set { ValueModel.Enabled = value; Changed(nameof(Enabled)); Changed(nameof(IsChanged)); } }
    /// <summary>
    /// Required and Sensitive are neither compared by IsChanged nor reset by Restore.
    /// </summary>
    public bool Required { get => ValueModel.Required; set { ValueModel.Required = value; Changed(nameof(Required)); } }
    public bool Sensitive { get => ValueModel.Sensitive; set { ValueModel.Sensitive = value; Changed(nameof(Sensitive)); Changed(nameof(OriginalLabel)); } }
    public bool IsChanged => Value != original.Value || Name != original.Name || Enabled != original.Enabled;
    public string OriginalLabel => "Original: " + original.Value + (original.Enabled ? "" : " (disabled)");
    public ActionCommand Restore { get; }
}
