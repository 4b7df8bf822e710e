using System.Net;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.Logging.Abstractions;
using Proctor.Agent.Core;
using Proctor.Agent.Net;
using Proctor.Shared;

namespace Proctor.Agent.Ui;

public partial class LoginWindow : Window
{
    private static readonly string AgentVersion =
        typeof(LoginWindow).Assembly.GetName().Version?.ToString() ?? "0.0.0";

    private readonly ProctorClient _client;
    private readonly string _besidePath;
    private readonly string _perUserPath;
    private readonly LabRoom? _remembered;

    private IReadOnlyList<LabRoom> _rooms = [];

    public event EventHandler<SignedIn>? SignedInSuccessfully;

    // The designer needs a parameterless window. Nothing should be able
    // to reach the server through this one.
    public LoginWindow()
        : this(
            new ProctorClient(new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9/") }),
            "",
            "")
    {
    }

    public LoginWindow(ProctorClient client, string besideExePath, string perUserPath)
    {
        _client = client;
        _besidePath = besideExePath;
        _perUserPath = perUserPath;
        InitializeComponent();

        // The room the student chose last time, or the one they came on.
        // Nothing to guess means the blank campus prompt.
        _remembered = LabLocationFile.Read(_besidePath, _perUserPath);
        CampusPicker.ItemsSource = LabCampuses.All;
        CampusPicker.SelectedItem = RoomChoices.StartingCampus(_remembered);
        CampusPicker.SelectionChanged += (_, _) => ShowRooms();
        RoomBox.Text = _remembered?.Room;

        SignInButton.Click += OnSignInAsync;

        RevealButton.IsCheckedChanged += (_, _) =>
        {
            // IsChecked can be null for a three-state toggle; only true reveals.
            var show = RevealButton.IsChecked == true;
            PasswordBox.RevealPassword = show;
            RevealButton.Content = show ? "Hide" : "Show";
        };

        // The rooms load once the window is up.
        Opened += async (_, _) => await LoadRoomsAsync();
    }

    private async Task LoadRoomsAsync()
    {
        var rooms = await _client.RoomsAsync();
        if (rooms is null)
        {
            Show("Cannot reach the exam server to load the rooms. Tell your invigilator.");
            // An unreachable server becomes an empty list, not an abort, so ShowRooms falls back
            // to the typed room box and sign-in can still go ahead.
            rooms = [];
        }

        _rooms = rooms;
        ShowRooms();
    }

    // The campus list and the rooms menu hang off one choice: picking a
    // campus is what fills the room menu. Until the rooms load, the box
    // stands in so sign-in is not blocked by the list being empty.
    private void ShowRooms()
    {
        // An empty list, before loading or after a failed load, always means the free-text box
        // instead of the menu.
        var hasList = _rooms.Count > 0;
        RoomPicker.IsVisible = hasList;
        RoomBox.IsVisible = !hasList;

        if (!hasList)
        {
            RoomHint.IsVisible = false;
            return;
        }

        var rooms = RoomChoices.For(_rooms, CampusPicker.SelectedItem as string);
        RoomPicker.ItemsSource = rooms;
        // Runs after ItemsSource is set, so the remembered room can only be selected if it exists
        // under the current campus.
        RoomPicker.SelectedItem = RoomChoices.StartingRoom(rooms, _remembered);

        // Nothing chosen campus is the student being still; a campus with
        // no rooms in is the server telling them something went wrong.
        RoomHint.Text = CampusPicker.SelectedItem is null
            ? "Choose your campus first."
            : "No rooms are listed for this campus. Tell your invigilator.";
        // The hint shows only when the chosen campus, or no campus, yields zero rooms; with rooms
        // listed it stays hidden whatever its text says.
        RoomHint.IsVisible = rooms.Count == 0;
    }

    /// <summary>
    /// async void because it is an event handler; the button stays disabled from the start of an
    /// attempt until a failure comes back, so a second click cannot start a second login while one
    /// is in flight. On success it is left disabled.
    /// </summary>
    private async void OnSignInAsync(object? sender, RoutedEventArgs e)
    {
        var username = UsernameBox.Text?.Trim();
        var password = PasswordBox.Text;
        // A picked room wins over the typed one only when the server list is present; with an
        // empty list the typed box is the only source, so a null result means nothing usable was
        // entered.
        var room = RoomChoices.Chosen(
            RoomPicker.SelectedItem as string, RoomBox.Text, _rooms);
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password) || room is null)
        {
            // The wording follows which room control is visible: typed room when there is no list,
            // campus and room otherwise.
            Show(
                _rooms.Count == 0
                    ? "Enter your student id, password and the room you are sitting in."
                    : "Enter your student id, password and your campus and room."
            );
            return;
        }

        SignInButton.IsEnabled = false;
        Show("Checking your login...", error: false);

        var failure = await AttemptLoginAsync(username, password, room);
        if (failure is not null)
        {
            SignInButton.IsEnabled = true;
            Show(failure);
        }
    }

    /// <summary>
    /// One sign-in attempt. Returns what to tell the student when it did not work, null when it
    /// did, in which case <see cref="SignedInSuccessfully"/> has been raised.
    /// </summary>
    private async Task<string?> AttemptLoginAsync(string username, string password, string room)
    {
        // A typed room comes with no campus choice of its own, so the remembered campus stands in.
        var location = new LabRoom(CampusPicker.SelectedItem as string ?? _remembered?.Campus ?? "", room);
        LoginResponse? response;
        try
        {
            var request = new LoginRequest(
                username, password, location.Campus, location.Room, AgentVersion,
                WindowsUser: Environment.UserName,
                BuildSha256: await IntegrityDigest.HashBinaryAsync(Environment.ProcessPath ?? "", CancellationToken.None));
            response = await _client.LoginAsync(request, CancellationToken.None);
        }
        catch (HttpRequestException ex) when (ex.StatusCode is { } status)
        {
            return Refusal(status);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return "Cannot reach the exam server. Check the network cable, then tell your invigilator.";
        }

        if (response is null)
        {
            return "That student ID or password is not right. Check them and try again.";
        }

        LabLocationFile.Write(_perUserPath, location);
        SignedInSuccessfully?.Invoke(this, new SignedIn(response, username, location));
        return null;
    }

    /// <summary>What each refusal ProctorClient throws means for the student.</summary>
    private static string Refusal(HttpStatusCode status) => status switch
    {
        HttpStatusCode.TooManyRequests => "Too many sign-in attempts. Wait a minute, then try again.",
        HttpStatusCode.Conflict => "You are already signed in on another machine. Tell your invigilator.",
        HttpStatusCode.PreconditionFailed => "This machine is not ready for the exam. Tell your invigilator.",
        HttpStatusCode.Locked => "Your sign-in is locked for this exam. Tell your invigilator.",
        HttpStatusCode.UpgradeRequired => "This copy of the tool is out of date. Tell your invigilator.",
        HttpStatusCode.BadRequest => "That room is not listed for this campus. Check your campus and room.",
        HttpStatusCode.Forbidden => "An invigilator has to let you in. Put your hand up.",
        _ => "The exam server refused the sign-in. Tell your invigilator.",
    };

    private void Show(string message, bool error = true)
    {
        MessageText.Text = message;
        MessageText.Foreground = error ? Avalonia.Media.Brushes.Firebrick : Avalonia.Media.Brushes.Gray;
        MessageText.IsVisible = true;
    }
}
