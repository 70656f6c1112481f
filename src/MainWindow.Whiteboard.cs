/*
 * Provides a freehand drawing board whose strokes persist in the workspace as a base64 string of
 * the ink serialization. Each stroke change records the previous serialized state in a bounded
 * undo history, then saves the new one. Undo restores the newest entry with restoring set, so the
 * changes it causes are saved but not recorded. Export draws the strokes onto a white 900 by 510
 * bitmap.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Wpf;

namespace Cylenor;

public partial class MainWindow
{
    private void ShowWhiteboard(FeaturePage page)
    {
        var canvas = new InkCanvas
        {
            Width = 900, Height = 510, MinWidth = 560, MinHeight = 320,
            Background = System.Windows.Media.Brushes.White,
            EditingMode = InkCanvasEditingMode.Ink,
            DefaultDrawingAttributes = new DrawingAttributes
            {
                Color = System.Windows.Media.Colors.Black,
                Width = 4, Height = 4
            },
            Margin = new Thickness(0, 16, 0, 16)
        };
        // Holds up to 20 earlier serialized states, the oldest at the front; the 21st entry drops
        // the oldest.
        var undo = new Queue<string>();
        var restoring = false;
        // Always the serialized form of what the canvas shows; an empty string stands for a blank
        // board.
        var state = Workspace.Board;
        // The saved board is loaded before StrokesChanged is hooked, so loading adds no undo entry
        // and the first new stroke keeps it.
        if (state.Length > 0)
        {
            using var saved = new MemoryStream(Convert.FromBase64String(state));
            canvas.Strokes.Add(new StrokeCollection(saved));
        }
        // Clear and Add during Undo each raise this event too. Both saves go through, and the last
        // one stores the restored state.
        canvas.Strokes.StrokesChanged += (_, _) =>
        {
            if (!restoring)
            {
                undo.Enqueue(state);
                if (undo.Count > 20) undo.Dequeue();
            }
            using var stream = new MemoryStream();
            canvas.Strokes.Save(stream);
            Workspace.Board = state = Convert.ToBase64String(stream.ToArray());
            SaveWorkspace();
        };
        void Use(System.Windows.Media.Color color)
        {
            canvas.EditingMode = InkCanvasEditingMode.Ink;
            canvas.DefaultDrawingAttributes.Color = color;
        }
        // The newest entry sits at the back of the queue, so the queue is rebuilt without it:
        // entries A, B, C restore C and leave A, B.
        void Undo()
        {
            if (undo.Count == 0) return;
            var entries = undo.ToList();
            var previous = entries[^1];
            undo.Clear();
            foreach (var entry in entries.Take(entries.Count - 1)) undo.Enqueue(entry);
            restoring = true;
            try
            {
                canvas.Strokes.Clear();
                // An empty entry means a blank board, so clearing alone restores it.
                if (previous.Length > 0)
                {
                    using var stream = new MemoryStream(Convert.FromBase64String(previous));
                    canvas.Strokes.Add(new StrokeCollection(stream));
                }
            }
            finally { restoring = false; }
        }
        void Export()
        {
            var dialog = new SaveFileDialog
            {
                Filter = "PNG-Bild|*.png",
                FileName = "Cylenor-Whiteboard.png",
                AddToRecent = false
            };
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                // Renders at the fixed 900 by 510 size at 96 dpi from the strokes themselves, so
                // the Viewbox scaling has no effect. The white rectangle is drawn first; otherwise
                // the Pbgra32 background would stay transparent.
                var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(900, 510,
                    96, 96, PixelFormats.Pbgra32);
                var visual = new DrawingVisual();
                using (var drawing = visual.RenderOpen())
                {
                    drawing.DrawRectangle(System.Windows.Media.Brushes.White, null,
                        new Rect(0, 0, 900, 510));
                    canvas.Strokes.Draw(drawing);
                }
                bitmap.Render(visual);
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                using var output = File.Create(dialog.FileName);
                encoder.Save(output);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                BrowserDialog.Inform(this, "Whiteboard speichern", exception.Message, "logo");
            }
        }
        var group = FeaturePage.Group(page.Body, null);
        group.Children.Add(FeaturePage.Text("Entwerfe schnell auf einer skalierten Arbeitsfläche.", 14));
        group.Children.Add(FeaturePage.Actions(FeaturePage.ActionButton("Stift", () => { Use(System.Windows.Media.Colors.Black); }),
                    FeaturePage.ActionButton("Rot", () => { Use(System.Windows.Media.Colors.Firebrick); }),
                    FeaturePage.ActionButton("Blau", () => { Use(System.Windows.Media.Colors.RoyalBlue); }),
                    FeaturePage.ActionButton("Radierer", () => { canvas.EditingMode = InkCanvasEditingMode.EraseByStroke; }),
                    FeaturePage.ActionButton("Rückgängig", Undo),
                    FeaturePage.ActionButton("Bild speichern", Export)));
        // The Viewbox scales the 900 by 510 board down to the card width; the export keeps its size.
        group.Children.Add(new Viewbox { Child = canvas, StretchDirection = StretchDirection.DownOnly });
    }
}
