/*
 * Sets up the home page control: it records the login state once, shows or hides the role and test
 * buttons based on the stored user's RoleMeltetix value, and wires the page's buttons to their
 * handlers. Left-clicking OtherAction or RoleMeltetixBtn opens that button's context menu.
 * SaveActState runs whenever the control leaves the visual tree.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using MELTETIX.SimpleTestGUI.Utilities;
using SoltaVo.Standard;
using Avalonia.Threading;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using AnyType = System.Object;
using System.Text.Json.Nodes;
using Avalonia.Media;
using System.Runtime ;
using Avalonia.Controls.ApplicationLifetimes ;
using Avalonia.LogicalTree ;
using Avalonia.Markup.Xaml ;
using Newtonsoft.Json.Linq;

namespace MELTETIX.SimpleTestGUI.Views
{
    public partial class HomePageView : UserControl
    {
        /// <summary>
        /// Set only in the constructor, so a login that happens later does not change which path
        /// the Send button takes.
        /// </summary>
        private bool IsLogged = false;

        public const string ExportFormat = "meltetixSimpleTestGUI-export";

        private static Action<object> SharedAction;
        
        public HomePageView()
        {
            InitializeComponent();
            
            if (LocalUtils.IsLogged())
            {
                IsLogged = true;
            }

            // Both buttons start hidden, so they stay hidden when no stored user can be loaded.
            RoleMeltetixBtn.IsVisible = false;
            TestBtn.IsVisible = false;
            TestBtn.Click += TestBtnOnClick;
            if (SecureStorageHelper.TryLoad("user", out dynamic user))
            {
                // A missing or null RoleMeltetix counts as "0". Any other value shows the role
                // menu button, but only "30" also shows the test button.
                RoleMeltetixBtn.IsVisible = (user?.RoleMeltetix ?? "0") != "0";
                TestBtn.IsVisible = (user?.RoleMeltetix ?? "0") == "30";
            }
            
            SwitchBtn.Click += SwitchBtnOnClick;
            XmlToJsonBtn.Click += XmlToJsonBtnOnClick;
            HexaBase64Btn.Click += HexaBase64BtnOnClick;
            // The handler reads IsLogged on each click: when it is true, it awaits
            // RunActUserAsync; otherwise it falls back to SendBtnOnClick.
            SendBtn.Click += async (s, e) => { if (IsLogged) await RunActUserAsync(); else SendBtnOnClick(s, e); };
            
            // A left press opens the menu directly and marks the event handled, so the menu
            // appears on press rather than only as a right-click context menu.
            OtherAction.PointerPressed += (s, e) =>
            {
                if (e.GetCurrentPoint(OtherAction).Properties.IsLeftButtonPressed)
                {
                    var cm = OtherAction.ContextMenu;
                    if (cm != null)
                    {
                        // Anchors the menu to the button so it opens beside it.
                        cm.PlacementTarget = OtherAction;
                        cm.Open();
                        e.Handled = true;
                    }
                }
            };
            // Click also opens the menu, which covers activation that does not go through the
            // left-button pointer handler, such as the keyboard.
            OtherAction.Click += (_, _) =>
            {
                var cm = OtherAction.ContextMenu;
                if (cm != null)
                {
                    cm.PlacementTarget = OtherAction;
                    cm.Open();
                }
            };
            RoleMeltetixBtn.PointerPressed += (s, e) =>
            {
                if (e.GetCurrentPoint(RoleMeltetixBtn).Properties.IsLeftButtonPressed)
                {
                    var cm = RoleMeltetixBtn.ContextMenu;
                    if (cm != null)
                    {
                        cm.PlacementTarget = RoleMeltetixBtn;
                        cm.Open();
                        e.Handled = true;
                    }
                }
            };
            RoleMeltetixBtn.Click += (_, _) =>
            {
                var cm = RoleMeltetixBtn.ContextMenu;
                if (cm != null)
                {
                    cm.PlacementTarget = RoleMeltetixBtn;
                    cm.Open();
                }
            };
        }
        
        public List<CallTreeItem> MainTreeItems = new List<CallTreeItem>();
        public string MainTreeSelectedParentId = "";
        public string MainTreeSelectedId = "";

        private void TestBtnOnClick(object? sender, RoutedEventArgs e)
        {
            // Shows whether the process runs on Windows and which .NET runtime hosts it.
            LocalUtils.MessageBox("Info",$"RuntimeInformation.IsOSPlatform(OSPlatform.Windows)={System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows)}, RuntimeInformation.FrameworkDescription={System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}", ButtonEnum.Ok, Icon.Info);
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            // Runs after the base detach logic, so the act state is saved whenever this page is
            // removed from view.
            SaveActState();
        }
    }
}
