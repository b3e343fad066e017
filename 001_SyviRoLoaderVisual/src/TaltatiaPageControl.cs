/*
 * Provides a WPF page whose template is built in code: an AdornerDecorator holds a Grid, which
 * holds a ContentControl that shows the page's own Content. After the template is applied, the
 * grid is exposed as MainGrid. StartArgs drives the skin, colour scheme and terminal queries.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using static SyviRo.Loader.CommunicationCore.LoaderSharedHelpers;

namespace SyviRo.Loader.Visual
{
    public class TaltatiaPageControl : Page, IMainContent
    {
        public TaltatiaPageControl()
        {
            // Both stopwatches are taken from shared static sources at construction and are only
            // exposed read-only.
            nonVisualLoaderStartStopwatch = ClassStartStopwatch.StartStopwatch;
            visualLoaderStartStopwatch = TaltatiaVisualLoaderArgs.ClassStartStopwatch.StartStopwatch;
            var root = new FrameworkElementFactory(typeof(AdornerDecorator));
            var visualsGrid = new FrameworkElementFactory(typeof(Grid))
            {
                Name = "PART_TaltatiaGrid"
            };
            root.AppendChild(visualsGrid);
            var content = new FrameworkElementFactory(typeof(ContentControl));
            visualsGrid.AppendChild(content);
            // The template wraps the page content in an AdornerDecorator and a grid named
            // PART_TaltatiaGrid, and OnApplyTemplate looks that grid up by this name.
            var template = new ControlTemplate(typeof(TaltatiaPageControl));
            // Binding to this page's Content shows the page content inside the grid, in place of
            // the default Page presentation.
            var binding = new Binding
            {
                Path = new PropertyPath("Content"),
                Source = this
            };
            content.SetBinding(ContentControl.ContentProperty, binding);
            template.VisualTree = root;
            Template = template;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            MainGrid = GetTemplateChild("PART_TaltatiaGrid") as Grid;
            MainGrid.Name = "PART_TaltatiaGrid";
        }

        public Grid MainGrid { get; set; }

        public string[] StartArgs { get; set; }

        /// <summary>
        /// These three are recomputed from StartArgs on every read.
        /// </summary>
        public string SkinName => ClientHelperVisual.GetSkinName(StartArgs);

        public string ColorScheme => ClientHelperVisual.GetColorScheme(StartArgs);

        public bool IsTerminal => ClientHelperVisual.IsTerminal(StartArgs);

        public Stopwatch NonVisualLoaderStartStopwatch => nonVisualLoaderStartStopwatch;

        public Stopwatch VisualLoaderStartStopwatch => visualLoaderStartStopwatch;

        object IMainContent.Content
        {
            get => Content;
            set => Content = value;
        }

        private Stopwatch nonVisualLoaderStartStopwatch = null;

        private Stopwatch visualLoaderStartStopwatch = null;
    }
}
