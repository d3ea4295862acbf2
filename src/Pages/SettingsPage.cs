namespace Fennorio.Pages;

public partial class SettingsPage : ContentPage
{
}
