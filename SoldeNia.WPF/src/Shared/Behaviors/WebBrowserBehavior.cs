/*
 * Adds two attached properties to a WPF WebBrowser. Html loads a string as the page through
 * NavigateToString. Setting IsInteractive to false finds the browser's native child window by its
 * Win32 class name and disables it, so it takes no mouse or keyboard input. The native window may
 * not exist until the control is loaded or a page finishes loading, so the disabling is tried at
 * once and again on Loaded and LoadCompleted.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace SoldeNia.WPF.Shared.Behaviors;

public static class WebBrowserBehavior
{
    public static readonly DependencyProperty HtmlProperty =
        DependencyProperty.RegisterAttached("Html", typeof(string), typeof(WebBrowserBehavior), new PropertyMetadata(OnHtmlChanged));

    /// <summary>
    /// Defaults to true, so no handlers are attached unless a WebBrowser sets it to false.
    /// </summary>
    public static readonly DependencyProperty IsInteractiveProperty =
    DependencyProperty.RegisterAttached("IsInteractive", typeof(bool), typeof(WebBrowserBehavior), new PropertyMetadata(true, OnIsInteractiveChanged));

    public static string GetHtml(DependencyObject obj) => (string)obj.GetValue(HtmlProperty);

    public static void SetHtml(DependencyObject obj, string value) => obj.SetValue(HtmlProperty, value);

    public static bool GetIsInteractive(DependencyObject obj) => (bool)obj.GetValue(IsInteractiveProperty);

    public static void SetIsInteractive(DependencyObject obj, bool value) => obj.SetValue(IsInteractiveProperty, value);

    /// <summary>
    /// Null or empty HTML is ignored, so the browser keeps whatever it last showed. Other targets
    /// than WebBrowser are ignored too.
    /// </summary>
    private static void OnHtmlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is WebBrowser browser && e.NewValue is string html && !string.IsNullOrEmpty(html))
        {
            browser.NavigateToString(html);
        }
    }

    private static void OnIsInteractiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not WebBrowser webBrowser)
        {
            return;
        }

        // Remove existing handlers if any were attached previously
        webBrowser.Loaded -= OnWebBrowserLoadedOrCompleted;
        webBrowser.LoadCompleted -= OnWebBrowserLoadedOrCompleted;

        if (!(bool)e.NewValue)
        {
            webBrowser.Loaded += OnWebBrowserLoadedOrCompleted;
            webBrowser.LoadCompleted += OnWebBrowserLoadedOrCompleted;

            // Try once immediately in case it is already loaded
            DisableActiveXInput(webBrowser);
        }
    }

    private static void OnWebBrowserLoadedOrCompleted(object sender, EventArgs e)
    {
        DisableActiveXInput((WebBrowser)sender);
    }

    /// <summary>
    /// Needs the HwndSource of the window hosting the browser, because the native browser window is
    /// a Win32 child of that handle.
    /// </summary>
    private static void DisableActiveXInput(WebBrowser webBrowser)
    {
        if (PresentationSource.FromVisual(webBrowser) is not HwndSource source)
        {
            return;
        }

        nint hwnd = FindActiveXChildWindow(source.Handle);
        if (hwnd != IntPtr.Zero)
        {
            // Win32 EnableWindow with false stops the window from receiving mouse and keyboard
            // input.
            NativeMethods.EnableWindow(hwnd, false);
        }
    }

    /// <summary>
    /// Recursively finds the window whose class is "NativeMethods.ActiveXServerClassName".
    /// </summary>
    private static nint FindActiveXChildWindow(nint parent)
    {
        nint found = IntPtr.Zero;

        // Win32 EnumChildWindows also visits grandchildren, so this search reaches nested windows.
        // The callback stops at the first match, and found stays zero if no window matches.
        NativeMethods.EnumChildWindows(parent, (nint hWnd, nint _) =>
        {
            // A 256-character buffer holds the class name, and GetClassName cuts off anything
            // longer.
            StringBuilder className = new StringBuilder(256);
            NativeMethods.GetClassName(hWnd, className, className.Capacity);

            if (className.ToString() == NativeMethods.ActiveXServerClassName)
            {
                found = hWnd;
                return false;  // Stop enumeration
            }

            return true;       // Keep enumerating
        }, IntPtr.Zero);

        return found;
    }

    /// <summary>
    /// P/Invoke helpers for enumerating child windows and disabling input.
    /// </summary>
    private static class NativeMethods
    {
        public const string ActiveXServerClassName = "Internet Explorer_Server";

        [DllImport("user32.dll")]
        public static extern bool EnumChildWindows(nint hWndParent, EnumChildProc lpEnumFunc, nint lParam);

        /// <summary>
        /// CharSet.Auto maps to the Unicode GetClassName on current Windows, so the StringBuilder
        /// receives wide characters.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int GetClassName(nint hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll")]
        public static extern bool EnableWindow(nint hWnd, bool bEnable);

        public delegate bool EnumChildProc(nint hWnd, nint lParam);
    }
}
