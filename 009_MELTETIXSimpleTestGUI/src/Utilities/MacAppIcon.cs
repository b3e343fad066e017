/*
 * Sets the macOS Dock icon at run time by calling the Objective-C runtime directly, and does
 * nothing on other systems. Apply looks up the shared NSApplication and hands it to
 * SetApplicationIcon. That method reads a PNG from the app's Avalonia assets, wraps its bytes in
 * an NSData, builds an NSImage from that data and passes the image to setApplicationIconImage:.
 * Any failure along the way is swallowed, so startup continues with the default icon.
 */
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Controls;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using Avalonia.VisualTree;

namespace MELTETIX.SimpleTestGUI.Utilities
{
    internal static class MacAppIcon
    {
        private const string ObjCLibrary = "/usr/lib/libobjc.A.dylib";

        /// <summary>
        /// objc_msgSend is imported several times under different names because each message needs
        /// a matching native signature; this one sends a single object argument.
        /// </summary>
        [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
        private static extern IntPtr objc_msgSend_Object(IntPtr receiver, IntPtr selector, IntPtr value);

        /// <summary>
        /// Signature used for initWithBytes:length:, which passes a raw pointer and a byte count.
        /// </summary>
        [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
        private static extern IntPtr objc_msgSend_InitBytes(IntPtr receiver, IntPtr selector, IntPtr bytes, nuint length);

        [DllImport(ObjCLibrary, EntryPoint = "objc_getClass")]
        private static extern IntPtr objc_getClass([MarshalAs(UnmanagedType.LPStr)] string name);

        [DllImport(ObjCLibrary, EntryPoint = "sel_registerName")]
        private static extern IntPtr sel_registerName([MarshalAs(UnmanagedType.LPStr)] string name);

        [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
        private static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector);

        public static void Apply()
        {
            if (!OperatingSystem.IsMacOS())
                return;

            // The try also covers SetApplicationIcon, so a missing asset or a stream error is
            // swallowed here too.
            try
            {
                IntPtr nsApplicationClass = objc_getClass("NSApplication");
                IntPtr sharedApplicationSelector = sel_registerName("sharedApplication");
                // Sending sharedApplication to the class object returns the application singleton;
                // a zero result skips the icon step.
                IntPtr app = objc_msgSend(nsApplicationClass, sharedApplicationSelector);

                if (app != IntPtr.Zero)
                    SetApplicationIcon(app);
            }
            catch
            {
                // If native runtime calls fail, app still runs with default Dock icon.
            }
        }

        private static void SetApplicationIcon(IntPtr app)
        {
            using var stream = AssetLoader.Open(
                new Uri("avares://MELTETIX.SimpleTestGUI/Assets/simpletest-icon.png"));

            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            byte[] pngBytes = memory.ToArray();

            // Pinned so the garbage collector cannot move the array while native code reads from
            // its address. It is freed only in the finally block, after both native objects are
            // released.
            var bytesHandle = GCHandle.Alloc(pngBytes, GCHandleType.Pinned);
            IntPtr data = IntPtr.Zero;
            IntPtr image = IntPtr.Zero;

            try
            {
                IntPtr nsDataClass = objc_getClass("NSData");
                IntPtr allocSelector = sel_registerName("alloc");
                IntPtr initSelector = sel_registerName("initWithBytes:length:");

                IntPtr nsDataAlloc = objc_msgSend(nsDataClass, allocSelector);
                data = objc_msgSend_InitBytes(
                    nsDataAlloc,
                    initSelector,
                    bytesHandle.AddrOfPinnedObject(),
                    (nuint)pngBytes.Length);

                // Returning here still runs the finally block, so the pinned handle is freed on
                // every path.
                if (data == IntPtr.Zero)
                    return;

                IntPtr nsImageClass = objc_getClass("NSImage");
                IntPtr imageAllocSelector = sel_registerName("alloc");
                IntPtr imageAlloc = objc_msgSend(nsImageClass, imageAllocSelector);
                IntPtr imageWithDataSelector = sel_registerName("initWithData:");

                image = objc_msgSend_Object(imageAlloc, imageWithDataSelector, data);
                if (image == IntPtr.Zero)
                    return;

                IntPtr setApplicationIconImageSelector = sel_registerName("setApplicationIconImage:");
                objc_msgSend_Object(app, setApplicationIconImageSelector, image);
            }
            finally
            {
                // Both objects come from alloc/init, so this code owns one reference to each and
                // releases it. A zero pointer means that step never produced an object, and its
                // release is skipped.
                if (image != IntPtr.Zero)
                    objc_msgSend(image, sel_registerName("release"));
                if (data != IntPtr.Zero)
                    objc_msgSend(data, sel_registerName("release"));

                bytesHandle.Free();
            }
        }
    }
}
