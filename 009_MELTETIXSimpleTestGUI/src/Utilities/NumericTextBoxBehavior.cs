/*
 * Attaches input handlers to Avalonia text boxes. Both behaviours select all text on focus, and
 * the numeric one also rejects typed text that would not parse as an int.
 */
using Avalonia.Controls;
using Avalonia.Input;
using System;

namespace MELTETIX.SimpleTestGUI.Utilities
{
    /// <summary>
    /// Povolí jen celočíselnou hodnotu (Int32) do TextBoxu.
    /// </summary>
    public class NumericTextBoxBehavior
    {
        public static void Attach(TextBox textBox)
        {
            textBox.GotFocus += (_, _) => textBox.SelectAll();

            // Tunnel routing lets this handler see the text before the box inserts it, and marking
            // it handled drops the keystroke. For example, typing "x" into "12" is refused, while
            // "3" is accepted.
            textBox.AddHandler(Avalonia.Input.InputElement.TextInputEvent, (object sender, TextInputEventArgs e) =>
            {
                var newText = textBox.Text.Insert(textBox.CaretIndex, e.Text);
                if (!int.TryParse(newText, out _))
                    e.Handled = true;

            }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        }
    }

    public class StringTextBoxBehavior
    {
        public static void Attach(TextBox textBox)
        {
            textBox.GotFocus += (_, _) => textBox.SelectAll();
        }
    }
}
