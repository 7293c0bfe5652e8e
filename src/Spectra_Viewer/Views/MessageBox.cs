/*
 * Wraps the MsBox.Avalonia standard message box in static helpers that build an icon-less dialog
 * centred on the screen. The two void overloads show an Ok-only box and return without awaiting
 * it. The third returns the box unshown, so the caller must call ShowAsync and read the
 * ButtonResult.
 */
using Avalonia.Controls;
using MsBox.Avalonia;
using MsBox.Avalonia.Base;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia.Models;

namespace Spectra_Viewer.Views {
    public class MessageBox {
        /// <summary>
        /// Passes an empty title, so only the message text is shown.
        /// </summary>
        public static void Show(string str) {
            // The ShowAsync task is discarded, so the caller continues while the dialog is still
            // open.
            MessageBoxManager.GetMessageBoxStandard(
                    "",
                    str,
                    ButtonEnum.Ok,
                    MsBox.Avalonia.Enums.Icon.None,
                    windowStartupLocation: WindowStartupLocation.CenterScreen)
                .ShowAsync();
        }

        public static void Show(string title, string str) {
            MessageBoxManager.GetMessageBoxStandard(
                        title,
                        str,
                        ButtonEnum.Ok,
                        MsBox.Avalonia.Enums.Icon.None,
                        windowStartupLocation: WindowStartupLocation.CenterScreen)
                .ShowAsync();
        }

        public static IMsBox<ButtonResult> Show(string title, string str, ButtonEnum btn) {
            return MessageBoxManager.GetMessageBoxStandard(
                        title,
                        str,
                        btn,
                        MsBox.Avalonia.Enums.Icon.None,
                        windowStartupLocation: WindowStartupLocation.CenterScreen);

        }
    }
}
