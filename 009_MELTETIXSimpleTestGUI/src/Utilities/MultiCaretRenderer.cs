/*
 * Draws a 2-pixel-wide caret at each (line, column) pair the supplied callback returns, on the
 * editor's caret layer, so several carets can show at once. A DispatcherTimer flips a shared flag
 * every 530 ms, and Draw reads that flag to pick red or light coral, which makes the carets blink.
 * Columns are treated as zero-based: each is clamped to the line length and shifted by one to
 * match the view's one-based columns.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using System;
using System.Collections.Generic;

namespace MELTETIX.SimpleTestGUI.Utilities;

public class MultiCaretRenderer : IBackgroundRenderer
{
    private readonly TextEditor _editor;
    private readonly Func<IEnumerable<(int Line, int Column)>> _getCarets;
    private readonly DispatcherTimer _blinkTimer;
    private bool _changeCaretColor = true;

    public MultiCaretRenderer(TextEditor editor, Func<IEnumerable<(int Line, int Column)>> getCarets)
    {
        _editor = editor;
        _getCarets = getCarets;

        // Each tick flips the color and redraws only this layer; the timer stops once the view is
        // detached or this renderer is removed, and Draw starts it again.
        _blinkTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(530) };
        _blinkTimer.Tick += (s, e) =>
        {
            var view = _editor.TextArea.TextView;
            if (view.GetVisualRoot() == null || !view.BackgroundRenderers.Contains(this))
            {
                _blinkTimer.Stop();
                return;
            }
            _changeCaretColor = !_changeCaretColor;
            _editor.TextArea.TextView.InvalidateLayer(Layer);
        };
        _blinkTimer.Start();
    }

    public KnownLayer Layer => KnownLayer.Caret;

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        // Restarts the timer if the tick handler stopped it, so blinking resumes when the renderer
        // is drawn again.
        if (!_blinkTimer.IsEnabled) _blinkTimer.Start();
        textView.EnsureVisualLines();
        var scrollOffset = textView.ScrollOffset;
        var caretBrush = new SolidColorBrush(Colors.Red);

        if (!_changeCaretColor)
        {
            caretBrush = new SolidColorBrush(Colors.LightCoral);
        }

        foreach (var (line, column) in _getCarets())
        {
            // Line numbers are one-based, and out-of-range lines are skipped before
            // GetLineByNumber is called.
            if (line < 1 || line > _editor.Document.LineCount) continue;

            var docLine = _editor.Document.GetLineByNumber(line);
            // Example: column 12 on a 5-character line becomes 5, which puts the caret after the
            // last character, and -3 becomes 0.
            int visualColumn = Math.Clamp(column, 0, docLine.Length);

            // Subtracting the scroll offset turns document-space coordinates into the visible
            // layer's coordinates.
            var point = textView.GetVisualPosition(new TextViewPosition(line, visualColumn + 1), VisualYPosition.TextTop) - scrollOffset;

            var visualLine = textView.GetVisualLine(line);
            // Falls back to the default line height when the view has no visual line for this
            // line.
            double height = visualLine?.Height ?? textView.DefaultLineHeight;
            var rect = new Rect(point, new Size(2, height));
            drawingContext.FillRectangle(caretBrush, rect);
        }
    }
}
