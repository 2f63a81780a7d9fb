/*
 * WPF desktop code for reviewing automated test attempts by hand and for rendering notices.
 * ManualAssessmentWindow shows an AssessmentEditor, which sends the reviewer, verdict and reason
 * to a callback it is given, then rebuilds the history list from the attempt's stored assessments.
 * While a save is running, the editor blocks both the window from closing and its own command.
 * NoticesDocument handles a small markdown subset: pipe tables, # headings, inline code and
 * http(s) links. It turns the text into a read-only RichTextBox whose colours come from the
 * resources named Ink, Line, Canvas, Surface and Link.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Controls;
using E2ETester.Application;
using E2ETester.Core;

namespace E2ETester.Desktop;

public partial class ManualAssessmentWindow : Window
{
    public ManualAssessmentWindow(AssessmentEditor model)
    {
        InitializeComponent();
        DataContext = model;
        // Closing is cancelled while a save is in flight, so the window cannot go away before the
        // callback finishes.
        Closing += (_, e) => { if (model.Saving) e.Cancel = true; };
    }
}

/// <summary>
/// One display row: verdict and reviewer, then timestamp and evidence status, then the reviewer's
/// free-text reason.
/// </summary>
public sealed record AssessmentHistoryItem(string Heading, string Details, string Reason);

/// <summary>
/// View model for one attempt. When writable is false, CanWrite stays false, so the record command
/// can never be enabled.
/// </summary>
public sealed class AssessmentEditor : Observable
{
    private readonly Attempt attempt;
    private readonly bool writable;
    private string reviewer = "";
    private string reason = "";
    private Verdict verdict = Verdict.Inconclusive;
    private string message;
    private bool saving;

    public ObservableCollection<AssessmentHistoryItem> History { get; } = [];
    public string CaseTitle => attempt.CaseTitle;
    public string AutomatedLabel => $"Automated: {attempt.Verdict.ToString().ToUpperInvariant()} · {attempt.State}";
    public string Reviewer
    {
        get => reviewer;
        set
        {
            Set(ref reviewer, value);
            // Refresh is called after every change to a value the command's enabling condition
            // reads.
            Record.Refresh();
        }
    }
    public string Reason
    {
        get => reason;
        set
        {
            Set(ref reason, value);
            Record.Refresh();
        }
    }
    public Verdict Verdict { get => verdict; set => Set(ref verdict, value); }
    public static Verdict[] Verdicts { get; } = Enum.GetValues<Verdict>();
    public string Message { get => message; private set => Set(ref message, value); }
    /// <summary>
    /// Changes here also change CanWrite, so both the property notification and the command refresh
    /// are needed.
    /// </summary>
    public bool Saving { get => saving; private set { Set(ref saving, value); Changed(nameof(CanWrite)); Record.Refresh(); } }
    public bool CanWrite => writable && !Saving;
    public AsyncCommand Record { get; }

    public AssessmentEditor(Attempt attempt, bool writable, Func<string, Verdict, string, Task> record)
    {
        this.attempt = attempt;
        this.writable = writable;
        message = writable
            ? "A reviewer and reason are required."
            : "This run is finished. Assessment history is read-only.";
        // The command's first delegate clears Saving in a finally block, so a failed callback
        // cannot leave the editor locked. The second delegate replaces Message with a retry hint.
        // The third requires CanWrite plus a non-blank reviewer and reason.
        Record = new AsyncCommand(async () =>
        {
            Saving = true;
            try
            {
                await record(Reviewer, Verdict, Reason);
                // Only the reason is cleared after a successful record, so the same reviewer can
                // go on and enter another assessment.
                Reason = "";
                Reload();
                Message = "Assessment recorded and applied to the case result. The automated evidence is retained.";
            }
            finally
            {
                Saving = false;
            }
        }, _ => Message = "Assessment could not be recorded. Check the run state and storage, then retry.",
        () => CanWrite && !string.IsNullOrWhiteSpace(Reviewer) && !string.IsNullOrWhiteSpace(Reason));
        Reload();
    }

    /// <summary>
    /// Rebuilds the whole list in reverse of the stored order. Each entry is marked as unchanged or
    /// changed depending on whether ManualAssessments.IsCurrent still holds for the attempt's
    /// evidence.
    /// </summary>
    private void Reload()
    {
        History.Clear();
        foreach (var assessment in attempt.ManualAssessments.AsEnumerable().Reverse())
            History.Add(new($"{assessment.Verdict.ToString().ToUpperInvariant()} · {assessment.Reviewer}",
                $"{assessment.CreatedAt:u} · Self-declared reviewer · {(ManualAssessments.IsCurrent(attempt, assessment) ? "Evidence unchanged" : "Evidence changed — review again")}",
                assessment.Reason));
    }
}

internal static class NoticesDocument
{
    /// <summary>
    /// Processes the text line by line after turning CRLF into LF. A blank line or any line that
    /// does not start with a pipe ends the current table, so the next pipe line starts a new table
    /// with a header row.
    /// </summary>
    public static RichTextBox Create(string markdown)
    {
        var document = new FlowDocument{PagePadding=new Thickness(12),FontFamily=new FontFamily("Segoe UI"),FontSize=14}; document.SetResourceReference(FlowDocument.ForegroundProperty,"Ink");
        TableRowGroup? activeTable = null;
        foreach (var line in markdown.Replace("\r\n","\n").Split('\n'))
        {
            if (string.IsNullOrWhiteSpace(line)) { activeTable=null; continue; }
            if (line.StartsWith('|'))
            {
                var cells=line.Trim().Trim('|').Split('|').Select(cell=>cell.Trim()).ToArray();
                // Skips separator rows such as |---|:--:| where every cell is dashes with optional
                // colons.
                if (cells.All(cell=>Regex.IsMatch(cell,"^:?-+:?$"))) continue;
                // The first row added to a new table is styled as its header.
                var header=activeTable is null;
                if (activeTable is null)
                {
                    var table=new Table{Margin=new(0,8,0,12),CellSpacing=0};
                    // Every table gets three star-sized columns in a 3:2:1 ratio, whatever number
                    // of cells its rows have.
                    foreach(var width in new[]{3d,2,1}) table.Columns.Add(new TableColumn{Width=new(width,GridUnitType.Star)});
                    activeTable=new(); table.RowGroups.Add(activeTable); document.Blocks.Add(table);
                }
                var row=new TableRow();
                foreach (var text in cells)
                {
                    var cell=new TableCell(Paragraph(text)){Padding=new(8),BorderThickness=new(0,0,0,1)}; cell.SetResourceReference(TableCell.BorderBrushProperty,"Line");
                    if (header) { cell.FontWeight=FontWeights.SemiBold; cell.SetResourceReference(TableCell.BackgroundProperty,"Canvas"); }
                    row.Cells.Add(cell);
                }
                activeTable.Rows.Add(row); continue;
            }
            activeTable=null;
            // One to six # characters followed by whitespace mark a heading. A single # gives size
            // 22, and two to six give 18.
            var heading=Regex.Match(line,"^(#{1,6})\\s+(.+)$");
            var paragraph=Paragraph(heading.Success?heading.Groups[2].Value:line); paragraph.Margin=new(0,0,0,12);
            if (heading.Success) { paragraph.FontSize=heading.Groups[1].Length==1 ? 22 : 18; paragraph.FontWeight=FontWeights.SemiBold; }
            document.Blocks.Add(paragraph);
        }
        var box=new RichTextBox{Document=document,IsReadOnly=true,IsDocumentEnabled=true,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,BorderThickness=new(0),Margin=new(0,12,0,0)};
        box.SetResourceReference(Control.BackgroundProperty,"Surface");
        box.SetResourceReference(Control.ForegroundProperty,"Ink");
        return box;
    }

    /// <summary>
    /// Splits the text around code spans and links and keeps the plain text between them as runs.
    /// For "a `b` c", the match sits at index 2 with length 3, which yields "a ", a Consolas run
    /// "b", and then the tail " c" from position 5.
    /// </summary>
    private static Paragraph Paragraph(string text)
    {
        var paragraph=new Paragraph{Margin=new(0)};
        var position=0;
        foreach (Match match in Regex.Matches(text,"`([^`]+)`|\\[([^\\]]+)\\]\\((https?://[^\\s)]+)\\)"))
        {
            paragraph.Inlines.Add(new Run(text[position..match.Index]));
            if (match.Groups[1].Success)
            {
                var code=new Run(match.Groups[1].Value){FontFamily=new("Consolas")}; code.SetResourceReference(TextElement.BackgroundProperty,"Canvas");
                paragraph.Inlines.Add(code);
            }
            else if (Uri.TryCreate(match.Groups[3].Value,UriKind.Absolute,out var uri))
            {
                var link=new Hyperlink(new Run(match.Groups[2].Value)){NavigateUri=uri,ToolTip=uri.AbsoluteUri}; link.SetResourceReference(TextElement.ForegroundProperty,"Link");
                link.RequestNavigate += (_, e) =>
                {
                    try
                    {
                        // Opens the address through the shell. If the start fails, the address is
                        // shown in a message box so it can be copied.
                        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri){UseShellExecute=true});
                    }
                    catch(Exception exception) when(exception is Win32Exception or InvalidOperationException)
                    {
                        MessageBox.Show("Could not open your browser. You can copy this address:\n"+e.Uri.AbsoluteUri,"Package link");
                    }
                    e.Handled=true;
                };
                paragraph.Inlines.Add(link);
            }
            else paragraph.Inlines.Add(new Run(match.Value));
            position=match.Index+match.Length;
        }
        paragraph.Inlines.Add(new Run(text[position..]));
        return paragraph;
    }
}
