// Stand-in for MAUI's platform-specifics the app names (Android soft-input mode): accepted, no effect headless.
namespace Microsoft.Maui.Controls.PlatformConfiguration
{
    public sealed class Android : IConfigPlatform { }
}

namespace Microsoft.Maui.Controls.PlatformConfiguration.AndroidSpecific
{
    using FormsApplication = Microsoft.Maui.Controls.Application;

    public enum WindowSoftInputModeAdjust { Pan, Resize }

    public static class Application
    {
        public static readonly BindableProperty WindowSoftInputModeAdjustProperty =
            BindableProperty.CreateAttached("WindowSoftInputModeAdjust", typeof(WindowSoftInputModeAdjust), typeof(Application), WindowSoftInputModeAdjust.Pan);

        public static void SetWindowSoftInputModeAdjust(BindableObject element, WindowSoftInputModeAdjust value) => element.SetValue(WindowSoftInputModeAdjustProperty, value);

        public static IPlatformElementConfiguration<Android, FormsApplication> UseWindowSoftInputModeAdjust(
            this IPlatformElementConfiguration<Android, FormsApplication> config, WindowSoftInputModeAdjust value)
        {
            SetWindowSoftInputModeAdjust(config.Element, value);
            return config;
        }
    }
}
