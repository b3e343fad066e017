/*
 * Describes one navigation menu entry: its label, tooltip, target view model type and icon, kept
 * both as a geometry resource and as a bitmap. Only the badge flag raises change notifications, so
 * it is the one property that can be toggled after the menu is shown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using ReactiveUI;
using System;
using System.Reflection.Emit;
using MELTETIX.SimpleTestGUI.Utilities;

namespace MELTETIX.SimpleTestGUI.ViewModels
{
    public class ListItemTemplate : ReactiveObject
    {
        public string Label { get; set; }
        public Type ModelType { get; set; }
        public StreamGeometry ListItemIcon { get; }
        public string ToolTip { get; set; } = "";
        private bool _isBadgeVisible;
        public Bitmap ListItemIconBitmap { get; set; }
        public bool IsLogin { get; set; }
        public bool IsBadgeVisible
        {
            get => _isBadgeVisible;
            set => this.RaiseAndSetIfChanged(ref _isBadgeVisible, value);
        }
        public ListItemTemplate(Type type, string iconKey, string label , string toolTip = "")
        {
            ModelType = type;
            Label = label;
            Application.Current!.TryFindResource(iconKey, out object? res);
            ToolTip = string.IsNullOrEmpty(toolTip)?Label:toolTip;
            ListItemIcon = (StreamGeometry)res!;
            // For the person entry while logged in, the user's picture is used when one exists;
            // otherwise the geometry is rendered to a 24x24 bitmap at scale 1.0.
            ListItemIconBitmap =
            LocalUtils.IsLogged()==true && iconKey == "PersonRegular" && LocalUtils.GetUserPicture()!=null? LocalUtils.GetUserPicture(): LocalUtils.RenderGeometryToBitmap(ListItemIcon, 24, 24, 1.0)!;
            // Same login check: the person entry is marked as logged in, and its label and tooltip
            // are replaced by a fixed logged-in caption.
            if (LocalUtils.IsLogged() == true && iconKey == "PersonRegular")
            { 
                IsLogin = true;
                ToolTip = "Přihlášený uživatel";
                Label = ToolTip;
            }
        }
    }
}
