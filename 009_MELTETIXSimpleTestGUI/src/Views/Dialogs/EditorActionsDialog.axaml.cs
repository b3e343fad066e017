/*
 * Collects the options of a modal editor-actions dialog and returns them as the window's result.
 * Pressing OK or Return packs every text box and check box into one EditorActionsDialogItems
 * object and closes the window with it, while Cancel or Escape closes it with a null result. One
 * shared check-box handler keeps the options consistent while the user edits them. It branches on
 * the sender's Name and checks, clears, enables or disables dependent boxes, so the ignore-row
 * options form a chain and the type-transformation options exclude one another.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using SoltaVo.Standard;

namespace MELTETIX.SimpleTestGUI.Views.Dialogs;

public partial class EditorActionsDialog : Window
{
    public EditorActionsDialog()
    {
        InitializeComponent();
        // The two key tests are independent, so Escape closes with no result and Return goes
        // through the same path as the OK button.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
                Close();

            // The null sender and event arguments are passed only to satisfy the signature;
            // OnOkClick reads neither.
            if (e.Key == Key.Return)
                OnOkClick(null, null!);
        };
    }

    /// <summary>
    /// Closing with null tells the caller awaiting the dialog that it was cancelled.
    /// </summary>
    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Close(null);
    }

    private async void OnOkClick(object? sender, RoutedEventArgs e)
    {
        // Check-box values are copied as their nullable IsChecked state, not coerced to bool, and
        // the three numeric fields go through MyUtility.StringToInt rather than being parsed here.
        var items = new EditorActionsDialogItems()
        {
            Prefix = PrefixTextBox.Text,
            FromNumber = MyUtility.StringToInt(FromNumberTextBox.Text),
            Increment = MyUtility.StringToInt(IncremenTextBox.Text),
            Postfix = PostfixTextBox.Text,
            Transponovat = TransponovatCheckBox.IsChecked,
            ReplaceCo = ReplaceCoTextBox.Text,
            ReplaceCim = ReplaceCimTextBox.Text,
            IgnoreFirstRow = IgnoreFirstRowCheckBox.IsChecked,
            IgnoreSecondRow = IgnoreSecondRowCheckBox.IsChecked,
            IgnoreThirdRow = IgnoreThirdRowCheckBox.IsChecked,
            AutoFormat = AutoFormatCheckBox.IsChecked,
            TransformToDecimal = TransformToDecimalCheckBox.IsChecked,
            TransformToDate = TransformToDateCheckBox.IsChecked,
            TransformToDateTime = TransformToDateTimeCheckBox.IsChecked,
            TransformToEnum = TransformToEnumCheckBox.IsChecked,
            TransformToString = TransformToStringCheckBox.IsChecked,
            Apostrof = ApostrofCheckBox.IsChecked,
            Unicode = UnicodeCheckBox.IsChecked,
            Columns = ColumnsCheckBox.IsChecked,
            ColumnsSeparator = ColumnsSeparatorTextBox.Text,
            ColumnsSeparatorRes = ColumnsSeparatorResTextBox.Text,
            RowCount = MyUtility.StringToInt(RowCounTextBox.Text)
        };

        Close(items);     // ← předá výsledek
    }

    /// <summary>
    /// Shared handler for the option check boxes; it identifies the clicked box by its Name, so
    /// renaming a control in markup without updating the matching nameof would silently stop its
    /// rules.
    /// </summary>
    private void InsertAfterTransformationCheckBoxOnClick(object? sender, RoutedEventArgs e)
    {
        if (sender is null)
            return;

        var checkBox = sender as CheckBox;
        // IsChecked is a nullable bool, so an indeterminate state counts as unchecked here.
        var isChecked = checkBox?.IsChecked ?? false;
        if (!string.IsNullOrEmpty(checkBox?.Name))
        {
            // The ignore-row boxes form a chain: the second is usable only while the first is
            // checked, and the third only while the second is. For example, with all three
            // checked, unchecking the first clears the second and third and disables both.
            if (checkBox.Name == nameof(IgnoreFirstRowCheckBox))
            {
                IgnoreSecondRowCheckBox.IsEnabled = isChecked;
                if (!isChecked)
                {
                    IgnoreSecondRowCheckBox.IsChecked = IgnoreThirdRowCheckBox.IsChecked = false;
                    IgnoreThirdRowCheckBox.IsEnabled = isChecked;
                }
            }

            if (checkBox.Name == nameof(IgnoreSecondRowCheckBox))
            {
                IgnoreThirdRowCheckBox.IsEnabled = isChecked;
                if (!isChecked)
                {
                    IgnoreThirdRowCheckBox.IsChecked = false;
                }
            }

            // Auto format and the explicit transformations are alternatives: checking it clears
            // and disables all five transformation boxes, and unchecking it re-enables them but
            // leaves them unchecked.
            if (checkBox.Name == nameof(AutoFormatCheckBox))
            {
                if (isChecked)
                {
                    // The chained assignment sets IsEnabled to false first and then assigns that
                    // same false to IsChecked.
                    TransformToDecimalCheckBox.IsChecked = TransformToDecimalCheckBox.IsEnabled = false;
                    TransformToDateCheckBox.IsChecked = TransformToDateCheckBox.IsEnabled = false;
                    TransformToDateTimeCheckBox.IsChecked = TransformToDateTimeCheckBox.IsEnabled = false;
                    TransformToEnumCheckBox.IsChecked = TransformToEnumCheckBox.IsEnabled = false;
                    TransformToStringCheckBox.IsChecked = TransformToStringCheckBox.IsEnabled = false;
                }
                else
                {
                    TransformToDecimalCheckBox.IsEnabled = true;
                    TransformToDateCheckBox.IsEnabled = true;
                    TransformToDateTimeCheckBox.IsEnabled = true;
                    TransformToEnumCheckBox.IsEnabled = true;
                    TransformToStringCheckBox.IsEnabled = true;
                }
            }
            else if (checkBox.Name.ContainsAny(StringComparison.OrdinalIgnoreCase, nameof(TransformToDecimalCheckBox), nameof(TransformToDateCheckBox), nameof(TransformToDateTimeCheckBox),
                nameof(TransformToEnumCheckBox)))
            {
                // Checking one of the four typed transformations makes it the only active choice.
                // Auto format, the other three typed boxes, the string transformation, the
                // apostrophe option and the Unicode option are all cleared and disabled, while the
                // clicked box stays enabled.
                if (isChecked)
                {
                    AutoFormatCheckBox.IsChecked = AutoFormatCheckBox.IsEnabled = false;
                    if (checkBox.Name != nameof(TransformToDecimalCheckBox)) TransformToDecimalCheckBox.IsChecked = TransformToDecimalCheckBox.IsEnabled = false;
                    if (checkBox.Name != nameof(TransformToDateCheckBox)) TransformToDateCheckBox.IsChecked = TransformToDateCheckBox.IsEnabled = false;
                    if (checkBox.Name != nameof(TransformToDateTimeCheckBox)) TransformToDateTimeCheckBox.IsChecked = TransformToDateTimeCheckBox.IsEnabled = false;
                    if (checkBox.Name != nameof(TransformToEnumCheckBox)) TransformToEnumCheckBox.IsChecked = TransformToEnumCheckBox.IsEnabled = false;
                    TransformToStringCheckBox.IsChecked = TransformToStringCheckBox.IsEnabled = false;
                    ApostrofCheckBox.IsChecked = ApostrofCheckBox.IsEnabled = false;
                    UnicodeCheckBox.IsChecked = UnicodeCheckBox.IsEnabled = false;
                }
                else
                {
                    // Unchecking re-enables every box disabled above but restores none of their
                    // checked states.
                    AutoFormatCheckBox.IsEnabled = true;
                    if (checkBox.Name != nameof(TransformToDecimalCheckBox)) TransformToDecimalCheckBox.IsEnabled = true;
                    if (checkBox.Name != nameof(TransformToDateCheckBox)) TransformToDateCheckBox.IsEnabled = true;
                    if (checkBox.Name != nameof(TransformToDateTimeCheckBox)) TransformToDateTimeCheckBox.IsEnabled = true;
                    if (checkBox.Name != nameof(TransformToEnumCheckBox)) TransformToEnumCheckBox.IsEnabled = true;
                    TransformToStringCheckBox.IsEnabled = true;
                    ApostrofCheckBox.IsEnabled = true;
                    UnicodeCheckBox.IsEnabled = true;
                }
            }
            else if (checkBox.Name.ContainsAny(StringComparison.OrdinalIgnoreCase, nameof(TransformToStringCheckBox)))
            {
                // Transform-to-string excludes auto format and the four typed transformations but,
                // unlike them, leaves the apostrophe and Unicode boxes untouched when checked.
                if (isChecked)
                {
                    AutoFormatCheckBox.IsChecked = AutoFormatCheckBox.IsEnabled = false;
                    TransformToDecimalCheckBox.IsChecked = TransformToDecimalCheckBox.IsEnabled = false;
                    TransformToDateCheckBox.IsChecked = TransformToDateCheckBox.IsEnabled = false;
                    TransformToDateTimeCheckBox.IsChecked = TransformToDateTimeCheckBox.IsEnabled = false;
                    TransformToEnumCheckBox.IsChecked = TransformToEnumCheckBox.IsEnabled = false;
                }
                else
                {
                    AutoFormatCheckBox.IsEnabled = true;
                    TransformToDecimalCheckBox.IsEnabled = true;
                    TransformToDateCheckBox.IsEnabled = true;
                    TransformToDateTimeCheckBox.IsEnabled = true;
                    TransformToEnumCheckBox.IsEnabled = true;
                    ApostrofCheckBox.IsEnabled = true;
                    UnicodeCheckBox.IsEnabled = true;
                }
            }
            else if (checkBox.Name.ContainsAny(StringComparison.OrdinalIgnoreCase, nameof(ApostrofCheckBox)))
            {
                // The apostrophe option excludes the four typed transformations and controls
                // Unicode. Unicode is enabled only while the apostrophe option is checked, and is
                // cleared again when it is unchecked.
                if (isChecked)
                {
                    TransformToDecimalCheckBox.IsChecked = TransformToDecimalCheckBox.IsEnabled = false;
                    TransformToDateCheckBox.IsChecked = TransformToDateCheckBox.IsEnabled = false;
                    TransformToDateTimeCheckBox.IsChecked = TransformToDateTimeCheckBox.IsEnabled = false;
                    TransformToEnumCheckBox.IsChecked = TransformToEnumCheckBox.IsEnabled = false;
                    UnicodeCheckBox.IsEnabled = true;
                }
                else
                {
                    TransformToDecimalCheckBox.IsEnabled = true;
                    TransformToDateCheckBox.IsEnabled = true;
                    TransformToDateTimeCheckBox.IsEnabled = true;
                    TransformToEnumCheckBox.IsEnabled = true;
                    UnicodeCheckBox.IsChecked = UnicodeCheckBox.IsEnabled = false;
                }

            }
            else if (checkBox.Name == nameof(ColumnsCheckBox))
            {
                // Both separator text boxes are enabled only while column splitting is checked;
                // their text is still read on OK either way.
                ColumnsSeparatorTextBox.IsEnabled = ColumnsSeparatorResTextBox.IsEnabled = isChecked;
            }
        }
    }
}
