/*
 * Creates a new team or edits an existing one, depending on which constructor built the page. The
 * parameterless constructor sets create-mode texts and wires the buttons. The editTeam constructor
 * chains to it and then stores the team. Each time the page appears, it refills the factory picker
 * from App.Db and, in edit mode, fills the form from the stored team. Save and delete call
 * App.Api, resync teams through App.Sync, confirm to the user and pop the page. The picker's
 * selection handler keeps _selectedFactoryId in step, and the save handler reads it into the
 * request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Fennorio.Resources.Strings;
using static Fennorio.Services.ApiClient;

namespace Fennorio.Pages;

public partial class CreateTeamPage : ContentPage
{
    /// <summary>
    /// Null in create mode. It is set only by the edit constructor, after the chained constructor
    /// has already applied create-mode texts.
    /// </summary>
    private readonly Models.TeamRow? _editTeam;
    /// <summary>
    /// Null means no factory. Kept in step with the picker by PickerFactory_SelectedIndexChanged
    /// and sent as the request's FactoryId.
    /// </summary>
    private string? _selectedFactoryId;

    public CreateTeamPage()
    {
        InitializeComponent();
        // Runs for both constructors, so edit mode first gets create-mode texts and buttons.
        // ApplyEditValues overrides them later, in OnAppearing.
        InitializeCreateMode();

        ButtonCreate.Clicked += OnCreateClicked;
        ButtonDelete.Clicked += OnDeleteClicked;
        ButtonBack.Clicked += OnBackClicked;
    }

    public CreateTeamPage(Models.TeamRow editTeam)
        : this()
    {
        _editTeam = editTeam;
    }

    /// <summary>
    /// This is async void, so exceptions are caught here; there is no caller to observe them.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        try
        {
            // Factories must load before ApplyEditValues, because it searches _factories for the
            // team's factory index.
            await LoadFactoriesAsync();
            if (_editTeam is not null)
            {
                ApplyEditValues();
            }
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "CreateTeamPage.OnAppearing failed.");
            await DisplayAlertAsync(
                AppResources.CommonError,
                string.Format(AppResources.CreateTeamPreparationFailedFormat, ex.Message),
                AppResources.CommonOk);
        }
    }

    private void InitializeCreateMode()
    {
        Title = AppResources.CreateTeamTitle;
        PageHeaderLabel.Text = AppResources.CreateTeamHeader;
        FormModeLabel.Text = AppResources.CreateTeamCreateMode;
        ButtonCreate.Text = AppResources.CreateTeamCreate;
        ButtonDelete.IsVisible = false;
    }

    private async Task LoadFactoriesAsync()
    {
        var factories = await App.Db.GetFactoriesAsync();

        // Rebuilt on every appearance. Index 0 is a placeholder with an empty Id that stands for
        // no factory.
        _factories = new List<FactoryPickerItem>
        {
            new FactoryPickerItem
            {
                Id = string.Empty,
                Name = AppResources.CreateTeamNoFactory
            }
        };
        _factories.AddRange(factories.Select(f => new FactoryPickerItem
        {
            Id = f.Id,
            Name = string.IsNullOrWhiteSpace(f.Name) ? f.Code : $"{f.Code} ({f.Name})"
        }));

        PickerFactory.ItemsSource = _factories;
        PickerFactory.ItemDisplayBinding = new Binding(nameof(FactoryPickerItem.Name));
        // Unsubscribing first keeps repeated OnAppearing calls from attaching the handler more
        // than once.
        PickerFactory.SelectedIndexChanged -= PickerFactory_SelectedIndexChanged;
        PickerFactory.SelectedIndexChanged += PickerFactory_SelectedIndexChanged;

        // The placeholder is selected as a default only in create mode when nothing is selected
        // yet. Edit mode chooses its index in ApplyEditValues.
        if (PickerFactory.SelectedIndex < 0 && _factories.Count > 0 && _editTeam is null)
        {
            PickerFactory.SelectedIndex = 0;
        }
    }

    private void PickerFactory_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (PickerFactory.SelectedItem is FactoryPickerItem factory)
        {
            // The placeholder's empty Id becomes null, so the request carries no factory.
            _selectedFactoryId = string.IsNullOrWhiteSpace(factory.Id) ? null : factory.Id;
        }
        else
        {
            _selectedFactoryId = null;
        }
    }

    private void ApplyEditValues()
    {
        if (_editTeam is null)
        {
            return;
        }

        Title = AppResources.CreateTeamEditTitle;
        PageHeaderLabel.Text = AppResources.CreateTeamEditTitle;
        FormModeLabel.Text = AppResources.CreateTeamEditTitle;
        ButtonCreate.Text = AppResources.Save;
        ButtonDelete.IsVisible = true;

        EntryCode.Text = _editTeam.Code;
        EntryName.Text = _editTeam.Name;
        EditorDescription.Text = _editTeam.Description;

        if (!string.IsNullOrWhiteSpace(_editTeam.FactoryId))
        {
            // If the team's factory is not in the list, FindIndex returns -1 and the picker falls
            // back to the placeholder at index 0. Saving then sends no factory.
            var index = _factories.FindIndex(x => x.Id == _editTeam.FactoryId);
            PickerFactory.SelectedIndex = index >= 0 ? index : 0;
        }
        else
        {
            PickerFactory.SelectedIndex = 0;
        }
    }

    private async void OnCreateClicked(object? sender, EventArgs e)
    {
        // Blank code and description are sent as null rather than empty strings. Only the name is
        // required and stops the save with an alert.
        var code = (EntryCode.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(code))
        {
            code = null!;
        }

        var name = (EntryName.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            await DisplayAlertAsync(AppResources.CommonError, AppResources.CreateTeamNameRequired, AppResources.CommonOk);
            return;
        }

        var description = (EditorDescription.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(description))
        {
            description = null!;
        }

        SetBusy(true);
        try
        {
            // One request type serves both paths. Edit mode also passes the team's Id to
            // UpdateTeamAsync.
            if (_editTeam is null)
            {
                await App.Api.CreateTeamAsync(new CreateTeamRequest
                {
                    FactoryId = _selectedFactoryId,
                    Code = code,
                    Name = name,
                    Description = description
                });

                // Resyncing after the server call brings the locally held teams up to date before
                // the page closes.
                await App.Sync.SyncTeamsAsync();
                await DisplayAlertAsync(AppResources.CommonOk, AppResources.CreateTeamCreated, AppResources.CommonOk);
            }
            else
            {
                await App.Api.UpdateTeamAsync(_editTeam.Id, new CreateTeamRequest
                {
                    FactoryId = _selectedFactoryId,
                    Code = code,
                    Name = name,
                    Description = description
                });

                await App.Sync.SyncTeamsAsync();
                await DisplayAlertAsync(AppResources.CommonOk, AppResources.CreateTeamUpdated, AppResources.CommonOk);
            }

            // Pops only when a navigation stack exists; otherwise the page stays open after the
            // success alert.
            if (Navigation?.NavigationStack?.Count > 0)
            {
                await Navigation.PopAsync();
            }
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "CreateTeamPage.OnCreateClicked failed.");
            await DisplayAlertAsync(AppResources.CommonError, ex.Message, AppResources.CommonOk);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void OnDeleteClicked(object? sender, EventArgs e)
    {
        if (_editTeam is null)
        {
            return;
        }

        // With accept and cancel buttons, DisplayAlertAsync returns true only when Yes is chosen.
        // Any other answer leaves the team untouched.
        var answer = await DisplayAlertAsync(
            AppResources.Confirmation,
            string.Format(AppResources.CreateTeamDeleteConfirmFormat, _editTeam.Name),
            AppResources.Yes,
            AppResources.Cancel);
        if (!answer)
        {
            return;
        }

        SetBusy(true);
        try
        {
            await App.Api.DeleteTeamAsync(_editTeam.Id);
            await App.Sync.SyncTeamsAsync();
            await DisplayAlertAsync(AppResources.CommonOk, AppResources.CreateTeamDeleted, AppResources.CommonOk);

            if (Navigation?.NavigationStack?.Count > 0)
            {
                await Navigation.PopAsync();
            }
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "CreateTeamPage.OnDeleteClicked failed.");
            await DisplayAlertAsync(AppResources.CommonError, ex.Message, AppResources.CommonOk);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void OnBackClicked(object? sender, EventArgs e)
    {
        if (Navigation?.NavigationStack?.Count > 0)
        {
            await Navigation.PopAsync();
        }
    }

    /// <summary>
    /// Disables every input and both action buttons while a request runs, which blocks a second
    /// submit. The finally blocks of both handlers re-enable them.
    /// </summary>
    private void SetBusy(bool isBusy)
    {
        Busy.IsVisible = isBusy;
        Busy.IsRunning = isBusy;
        ButtonCreate.IsEnabled = !isBusy;
        ButtonDelete.IsEnabled = !isBusy;
        PickerFactory.IsEnabled = !isBusy;
        EntryCode.IsEnabled = !isBusy;
        EntryName.IsEnabled = !isBusy;
        EditorDescription.IsEnabled = !isBusy;
    }

    /// <summary>
    /// Filled by LoadFactoriesAsync. Its order must match the picker's indices, because
    /// ApplyEditValues uses FindIndex results as SelectedIndex.
    /// </summary>
    private List<FactoryPickerItem> _factories = new();

    /// <summary>
    /// A picker row whose Name is bound for display. The placeholder row has an empty Id.
    /// </summary>
    private sealed class FactoryPickerItem
    {
        public string Id { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
    }
}
