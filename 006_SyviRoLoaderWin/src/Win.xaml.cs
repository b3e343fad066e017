/*
 * Declares the visual loader's session start request, whose JSON string members match the *Json
 * properties of StartNonvisualResponsePayload, and the code-behind for the Win window, which only
 * loads its XAML.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using SyviRo.Loader.Win.FastSplash;
using System.IO.Pipes;




namespace SyviRo.Loader.Win
{
    public sealed class VisualLoaderSessionStartRequest
    {
        public string SessionId { get; set; }
        public string[] Args { get; set; }
        public string ServerAddressJson { get; set; }
        public string ClientInfoRequestJson { get; set; }
        public string ClientInfoResponseJson { get; set; }
    }

    /// <summary>
    /// Interaction logic for Win.xaml
    /// </summary>
    public partial class Win
    {
        public Win()
        {
            this.InitializeComponent();
        }

    }
}
