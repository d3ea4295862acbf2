/*
 * Wires nine buttons so each click pushes a newly built section page onto the current Shell
 * navigation stack, so the user can go back from any section to this hub.
 */
using Fennorio.Resources.Strings;

namespace Fennorio.Pages;

/// <summary>
/// Hub page listing the master-data sections.
/// </summary>
public partial class NomenclaturesPage : ContentPage
{
    public NomenclaturesPage()
    {
        // Must run first, because it creates the XAML-named buttons, which are null until then.
        InitializeComponent();

        // Handlers are attached once per page instance, so showing the page again adds no
        // duplicate subscriptions.
        ButtonPlants.Clicked += OnPlantsClicked;
        ButtonFactories.Clicked += OnFactoriesClicked;
        ButtonTeams.Clicked += OnTeamsClicked;
        ButtonLines.Clicked += OnLinesClicked;
        ButtonModules.Clicked += OnModulesClicked;
        ButtonIssueTypes.Clicked += OnIssueTypesClicked;
        ButtonStatuses.Clicked += OnStatusesClicked;
        ButtonUsers.Clicked += OnUsersClicked;
        ButtonOnCallAssignments.Clicked += OnOnCallAssignmentsClicked;
    }

    /// <summary>
    /// Each handler builds a new page instead of reusing one, so a section starts fresh on every
    /// visit; async void fits the Clicked event signature.
    /// </summary>
    private async void OnPlantsClicked(object? sender, EventArgs e)
        => await Shell.Current.Navigation.PushAsync(new PlantsPage());

    private async void OnFactoriesClicked(object? sender, EventArgs e)
        => await Shell.Current.Navigation.PushAsync(new FactoriesPage());

    private async void OnTeamsClicked(object? sender, EventArgs e)
        => await Shell.Current.Navigation.PushAsync(new TeamsPage());

    private async void OnLinesClicked(object? sender, EventArgs e)
        => await Shell.Current.Navigation.PushAsync(new LinesPage());

    private async void OnModulesClicked(object? sender, EventArgs e)
        => await Shell.Current.Navigation.PushAsync(new ModulesPage());

    private async void OnIssueTypesClicked(object? sender, EventArgs e)
        => await Shell.Current.Navigation.PushAsync(new IssueTypesPage());

    private async void OnStatusesClicked(object? sender, EventArgs e)
        => await Shell.Current.Navigation.PushAsync(new StatusesPage());

    private async void OnUsersClicked(object? sender, EventArgs e)
        => await Shell.Current.Navigation.PushAsync(new UsersPage());

    private async void OnOnCallAssignmentsClicked(object? sender, EventArgs e)
        => await Shell.Current.Navigation.PushAsync(new OnCallAssignmentsPage());
}
