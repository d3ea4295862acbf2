/*
 * Displays one photo file full-screen, taking its path from the "photoPath" navigation query value
 * and closing by popping the modal navigation stack.
 */
using System;
using Microsoft.Maui.Controls;

namespace Fennorio.Pages.Transport;

[QueryProperty(nameof(PhotoPath), "photoPath")]
public partial class TransportPhotoViewerPage : ContentPage
{
    private string _photoPath;

    public string PhotoPath
    {
        get => _photoPath;
        set
        {
            _photoPath = value;
            // The image source is set only when the path is non-blank and names an existing file;
            // otherwise any earlier image stays shown.
            if (!string.IsNullOrWhiteSpace(_photoPath)
                && System.IO.File.Exists(_photoPath))
            {
                FullPhotoImage.Source = _photoPath;
            }
        }
    }

    public TransportPhotoViewerPage()
    {
        InitializeComponent();

        CloseButton.Clicked += OnCloseClicked;
    }

    private async void OnCloseClicked(object sender, EventArgs e)
    {
        // Pops the top modal page.
        await Navigation.PopModalAsync();
    }
}
