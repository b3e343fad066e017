/*
 * Fills the home page's call name, timeout, source and result editors and result info labels from
 * a dynamic response on the UI thread. It then reads a METHOD directive from the combined source
 * text to pick the method combo box entry, and finally calls SaveActState.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;

using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoltaVo.Standard;

using Path = System.IO.Path;
using Avalonia.Controls;

namespace MELTETIX.SimpleTestGUI.Views
{
    public partial class HomePageView : UserControl
    {
        #region Events

        /// <summary>
        /// The response is indexed by string keys; if it is null, each field below receives null.
        /// </summary>
        private async void InitializeView(dynamic? response)
        {
            // Avalonia controls must be touched on the UI thread, so all updates run through the
            // dispatcher.
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                CallName.Text = response?["call_name"]?.ToString();
                TimeOut.Text = response?["timeout"]?.ToString();
                EditorSourceDirectives.Editor.Text = response?["source_dirs"]?.ToString();
                EditorSource.Editor.Text = response?["source_body"]?.ToString();
                EditorResultDirectives.Editor.Text = response?["result_dirs"]?.ToString();
                EditorResult.Editor.Text = response?["result_body"]?.ToString();
                ResultStatusCodeInfo.Text = response?["status"]?.ToString();
                ResultDurationInfo.Text = response?["duration"]?.ToString();
                ResultSizeInfo.Text = response?["length"]?.ToString();

                // Directives text and body are joined, so a METHOD directive in either part is
                // found.
                var method = (EditorSourceDirectives.Editor.Text + EditorSource.Editor.Text).GetDirective("METHOD");
                // For example, "DELETE" selects index 3 and "KAZAS_SOAP" selects 5; any other
                // value leaves the selection unchanged.
                if (method.ContainsAny(["GET", "POST", "PUT", "DELETE", "KAZAS_SOAP"]))
                    MethodComboBox.SelectedIndex = (method == "GET" ? 0 : method == "POST" ? 1 : method == "PUT" ? 2 : method == "DELETE" ? 3 : 5);

                // Runs last, after every field and the method selection have been set.
                SaveActState();
            });
        }


        #endregion Events


    }
}
