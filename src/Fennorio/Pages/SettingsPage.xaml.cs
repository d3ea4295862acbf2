/*
 * Code-behind for a content page whose interface comes entirely from its XAML markup.
 */
namespace Fennorio.Pages;

public partial class CurrentOnCallPage : ContentPage
{
	public CurrentOnCallPage()
	{
		// Builds the XAML-declared controls, so named elements exist only after this call.
		InitializeComponent();
    }
}
