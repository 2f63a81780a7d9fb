using System.Globalization;
using E2ETester.Application;
using E2ETester.Core;

namespace E2ETester.Desktop;

/// <summary>
/// Configures a case's preparation plan, or, with allowNumericPermissions, reviews a plan before
/// it is applied: only the value to set can change there. Permission flags and the numeric value
/// are kept in step both ways; bits without a flag are kept.
/// </summary>
public sealed class PreparationWindow : Window
{
    public PreparationPlan Plan { get; private set; }

    public PreparationWindow(PreparationPlan? plan, bool allowNumericPermissions)
    {
        var edited = plan is null ? new PreparationPlan() : PackageJson.Clone(plan);
        Plan = edited;
        Title = allowNumericPermissions ? "Review preparation" : "Configure preparation";
        Width = 640; Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Margin = new Thickness(22) };
        var message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
        void Label(string text) => panel.Children.Add(new TextBlock { Text = text, Margin = new Thickness(0, 10, 0, 4), TextWrapping = TextWrapping.Wrap });
        TextBox Box(string label, string text, bool multiline = false)
        {
            Label(label);
            var box = new TextBox { Text = text, AcceptsReturn = multiline, TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap, MinHeight = multiline ? 90 : 0, FontFamily = multiline ? new System.Windows.Media.FontFamily("Consolas") : FontFamily };
            panel.Children.Add(box);
            return box;
        }
        panel.Children.Add(new TextBlock { Text = edited.Title, FontSize = 22, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        Func<PreparationPlan> read;
        TextBox value;
        if (allowNumericPermissions)
        {
            panel.Children.Add(new TextBlock
            {
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0),
                Text = edited.Kind == PreparationKind.DatabaseValue
                    ? $"Sets {edited.Table}.{edited.ValueColumn} where {edited.KeyColumn} = {edited.KeyJson}, through connection '{edited.ConnectionRef}' ({edited.Provider}). The original value is kept and restored afterwards."
                    : $"Reads {edited.CaptureRequest.Method} {edited.CaptureRequest.Url} at {edited.ValuePointer} and writes it with {edited.UpdateRequest.Method} {edited.UpdateRequest.Url}. The original value is kept and restored afterwards."
            });
            if (edited.RequireFreshLogin) panel.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Text = $"Sign in again afterwards: the new JWT must carry {edited.JwtClaim} with the value below." });
            value = Box("Value to set (JSON)", edited.ValueJson);
            Flags(value, edited.Flags);
            read = () => edited with { ValueJson = value.Text.Trim() };
        }
        else
        {
            var title = Box("Title", edited.Title);
            Label("Kind");
            var kind = new ComboBox { ItemsSource = Enum.GetValues<PreparationKind>(), SelectedItem = edited.Kind };
            panel.Children.Add(kind);
            Label("Database provider");
            var provider = new ComboBox { ItemsSource = Enum.GetValues<DatabaseProvider>(), SelectedItem = edited.Provider };
            panel.Children.Add(provider);
            var connection = Box("Connection alias", edited.ConnectionRef);
            var table = Box("Table", edited.Table);
            var keyColumn = Box("Key column", edited.KeyColumn);
            var key = Box("Key (JSON, or \"{{identity.alias.claim}}\")", edited.KeyJson);
            var valueColumn = Box("Value column", edited.ValueColumn);
            value = Box("Value to set (JSON)", edited.ValueJson);
            var flags = Box("Permission flags, one per line as Name=Value", string.Join("\n", edited.Flags.Select(f => $"{f.Name}={f.Value}")), true);
            Flags(value, edited.Flags);
            var fresh = new CheckBox { Content = "Require a fresh login afterwards", IsChecked = edited.RequireFreshLogin, Margin = new Thickness(0, 10, 0, 0) };
            panel.Children.Add(fresh);
            var claim = Box("JWT claim that carries the value", edited.JwtClaim);
            var pointer = Box("JSON pointer of the value (API)", edited.ValuePointer);
            var capture = Box("Capture request (API, JSON)", PackageJson.Write(edited.CaptureRequest), true);
            var update = Box("Update request (API, JSON; the body holds {{valueJson}})", PackageJson.Write(edited.UpdateRequest), true);
            var unconditional = new CheckBox { Content = "Allow an API update without an ETag", IsChecked = edited.AllowUnconditionalApiUpdate, Margin = new Thickness(0, 10, 0, 0) };
            panel.Children.Add(unconditional);
            read = () => edited with
            {
                Title = title.Text.Trim(), Kind = (PreparationKind)kind.SelectedItem, Provider = (DatabaseProvider)provider.SelectedItem,
                ConnectionRef = connection.Text.Trim(), Table = table.Text.Trim(), KeyColumn = keyColumn.Text.Trim(), KeyJson = key.Text.Trim(),
                ValueColumn = valueColumn.Text.Trim(), ValueJson = value.Text.Trim(), RequireFreshLogin = fresh.IsChecked == true, JwtClaim = claim.Text.Trim(),
                ValuePointer = pointer.Text.Trim(), CaptureRequest = PackageJson.Read<RequestDefinition>(capture.Text), UpdateRequest = PackageJson.Read<RequestDefinition>(update.Text),
                AllowUnconditionalApiUpdate = unconditional.IsChecked == true,
                Flags = [.. flags.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(line => line.Split('=', 2))
                    .Select(pair => new PreparationFlag(pair[0].Trim(), long.Parse(pair.ElementAtOrDefault(1) ?? "", CultureInfo.InvariantCulture)))]
            };
        }
        var buttons = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
        var accept = new Button { Content = allowNumericPermissions ? "Apply preparation" : "Save preparation", IsDefault = true, Margin = new Thickness(0, 0, 8, 0), Style = (Style)FindResource("Primary") };
        accept.Click += (_, _) =>
        {
            // The plan is checked here, so the dialog stays open to correct it.
            try { var result = read(); Preparations.Validate(result); Plan = result; DialogResult = true; }
            catch (Exception ex) when (ex is InvalidDataException or System.Text.Json.JsonException or FormatException or OverflowException or InvalidOperationException) { message.Text = ex.Message; }
        };
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        buttons.Children.Add(accept); buttons.Children.Add(cancel);
        panel.Children.Add(buttons);
        panel.Children.Add(message);
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        void Flags(TextBox number, List<PreparationFlag> definitions)
        {
            var boxes = definitions.Select(f => new CheckBox { Content = $"{f.Name} ({f.Value})", Margin = new Thickness(0, 6, 0, 0) }).ToList();
            void Show()
            {
                // A flag of 0 ("none") is checked only for the value 0; text that is not a number
                // checks nothing rather than keep a stale selection.
                var parsed = long.TryParse(number.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var current);
                for (var i = 0; i < boxes.Count; i++)
                    boxes[i].IsChecked = parsed && (definitions[i].Value == 0 ? current == 0 : (current & definitions[i].Value) == definitions[i].Value);
            }
            for (var i = 0; i < boxes.Count; i++)
            {
                var flag = definitions[i]; var box = boxes[i];
                box.Click += (_, _) =>
                {
                    var current = long.TryParse(number.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
                    current = flag.Value == 0 ? (box.IsChecked == true ? 0 : current) : box.IsChecked == true ? current | flag.Value : current & ~flag.Value;
                    number.Text = current.ToString(CultureInfo.InvariantCulture);
                };
                panel.Children.Add(box);
            }
            number.TextChanged += (_, _) => Show();
            Show();
        }
    }
}
