/*
 * Restores the home page's saved state from secure storage under "ActState": tree selection ids,
 * call name, timeout, editor texts, result info and editor grid sizes. The isLoaded flag decides
 * whether editor texts go into the live editors or only become their default text. An exception
 * while restoring is written to the console, and any steps after it are skipped.
 */
using System;
using Avalonia.Controls;
using SoltaVo.Standard;

namespace MELTETIX.SimpleTestGUI.Views;

public partial class HomePageView : UserControl
{
    private void LoadActState(bool isLoaded = false)
    {
        if (SecureStorageHelper.Exists("ActState"))
        {
            try
            {
                // The state is read as dynamic, so member names resolve at runtime; a failing
                // lookup throws into the catch below, leaving values already assigned in place.
                if (SecureStorageHelper.TryLoad<dynamic>("ActState", out dynamic actObj))
                {
                    MainTreeSelectedId = actObj?.ActMainTreeSelectedId.ToString();
                    MainTreeSelectedParentId = actObj?.ActMainTreeSelectedParentId.ToString();
                    CallName.Text = actObj?.ActCallName.ToString();
                    TimeOut.Text = actObj?.ActTimeOut.ToString();
                    // When isLoaded is true the saved texts replace what the editors show now;
                    // otherwise only DefaultText is set.
                    if (isLoaded)
                    {
                        EditorSourceDirectives.Editor.Text = actObj?.ActEditorSourceDirectives.ToString();
                        EditorSource.Editor.Text = actObj?.ActEditorSource.ToString();
                        EditorResultDirectives.Editor.Text = actObj?.ActEditorResultDirectives.ToString();
                        EditorResult.Editor.Text = actObj?.ActEditorResult.ToString();
                    }
                    else
                    {
                        EditorSourceDirectives.DefaultText = actObj?.ActEditorSourceDirectives.ToString();
                        EditorSource.DefaultText = actObj?.ActEditorSource.ToString();
                        EditorResultDirectives.DefaultText = actObj?.ActEditorResultDirectives.ToString();
                        EditorResult.DefaultText = actObj?.ActEditorResult.ToString();
                    }
                    ResultStatusCodeInfo.Text = actObj?.ActResultStatusCodeInfo.ToString();
                    ResultDurationInfo.Text = actObj?.ActResultDurationInfo.ToString();
                    ResultSizeInfo.Text = actObj?.ActResultSizeInfo.ToString();
                    // A missing size falls back to "0", and only positive results are applied; for
                    // example "350" sets the first column to 350 pixels, while 0 keeps the current
                    // width.
                    int col = MyUtility.StringToInt(actObj?.ActEditorsGridLeftCol?.ToString() ?? "0");
                    if (col > 0)
                    {
                        EditorsGrid.ColumnDefinitions[0].Width = new GridLength(col);
                    }
                    // Same rule for the left editors' top row height.
                    int row1 = MyUtility.StringToInt(actObj?.ActLeftEditorGridTopRow?.ToString() ?? "0");
                    if (row1 > 0)
                    {
                        LeftEditorsGrid.RowDefinitions[0].Height = new GridLength(row1);
                    }
                    // Same rule for the right editors' top row height.
                    int row2 = MyUtility.StringToInt(actObj?.ActRightEditorGridTopRow?.ToString() ?? "0");
                    if (row2 > 0)
                    {
                        RightEditorsGrid.RowDefinitions[0].Height = new GridLength(row2);
                    }
                }
            }
            catch (Exception ex) { Console.WriteLine(ex); }
        }
    }
}
