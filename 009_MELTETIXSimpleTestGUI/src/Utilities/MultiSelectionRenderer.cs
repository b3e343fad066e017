/*
 * Paints a translucent blue rectangle on the selection layer for each (line, startCol, endCol)
 * span the callback returns. Each span covers a single line. Columns are treated as zero-based,
 * clamped to the line length, and turned into pixel x positions through the text view, minus the
 * scroll offset.
 */
using Avalonia;
using Avalonia.Media;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using System;
using System.Collections.Generic;

namespace MELTETIX.SimpleTestGUI.Utilities;

public class MultiSelectionRenderer : IBackgroundRenderer
{
    private readonly TextEditor _editor;
    private readonly Func<IEnumerable<(int Line, int StartCol, int EndCol)>> _getSelections;

    public MultiSelectionRenderer(TextEditor editor, Func<IEnumerable<(int Line, int StartCol, int EndCol)>> getSelections)
    {
        _editor = editor;
        _getSelections = getSelections;
    }

    public KnownLayer Layer => KnownLayer.Selection;

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        textView.EnsureVisualLines();
        var scrollOffset = textView.ScrollOffset;

        foreach (var (line, startCol, endCol) in _getSelections())
        {
            DocumentLine docLine = _editor.Document.GetLineByNumber(line);
            // Only the upper bound is clamped: an endCol of 40 on a 10-character line becomes 10,
            // so the highlight stops at the line's end.
            int clampedStartCol = Math.Min(startCol, docLine.Length);
            int clampedEndCol = Math.Min(endCol, docLine.Length);

            var startPoint = textView.GetVisualPosition(new TextViewPosition(line, clampedStartCol + 1), VisualYPosition.TextTop) - scrollOffset;
            var endPoint = textView.GetVisualPosition(new TextViewPosition(line, clampedEndCol + 1), VisualYPosition.TextTop) - scrollOffset;

            // The width is at least 1 pixel, so an empty span, where start equals end, still shows
            // a thin mark.
            var rect = new Rect(startPoint, new Size(Math.Max(1, endPoint.X - startPoint.X), textView.DefaultLineHeight));
            // An alpha of 100 out of 255 leaves the text under the highlight readable.
            drawingContext.FillRectangle(new SolidColorBrush(Color.FromArgb(100, 51, 153, 255)), rect);
        }
    }
}
