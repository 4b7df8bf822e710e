/*
 * Drives the sign-in window headlessly against a handler that serves a fixed room list and a login
 * answer chosen by each test, then tests the helpers behind the window directly. Open shows the
 * window and waits for the room picker to fill. SignIn types the credentials, clicks, and waits
 * for the button to come back before reading the message. RoomChoices and LabLocationFile are
 * checked on their own: how a campus and room are picked from the list and a remembered place, and
 * which saved location file wins.
 */
using System.Net;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Proctor.Agent.Core;
using Proctor.Agent.Ui;
using Proctor.Shared;
using Xunit;

namespace Proctor.Agent.Tests;

/// <summary>The sign-in window against the test's own server, and the rules it chooses rooms by.</summary>
public class SignInTests
{
    /// <summary>
    /// Two rooms on one campus and one on another, so the room picker can be seen following the
    /// campus.
    /// </summary>
    private static readonly LabRoom[] Rooms =
    [
        new("Mawson Lakes", "B2.14"), new("Mawson Lakes", "B2.15"), new("City East", "C1.01"),
    ];

    private static Handler Server(Func<LoginRequest, HttpResponseMessage> login) => new(r => r.Path switch
    {
        "/auth/rooms" => TestKit.Json(Rooms.ToList(), ProctorJsonContext.Default.ListLabRoom),
        "/auth/login" => login(System.Text.Json.JsonSerializer.Deserialize(r.Text, ProctorJsonContext.Default.LoginRequest)!),
        _ => new HttpResponseMessage(HttpStatusCode.NotFound),
    });

    /// <summary>
    /// Polls up to 50 times, 10 ms apart, running dispatcher jobs so the room load can finish on
    /// the UI thread.
    /// </summary>
    private static async Task<LoginWindow> Open(Handler handler, string beside, string perUser)
    {
        var window = new LoginWindow(TestKit.Client(handler), beside, perUser);
        window.Show();
        // The rooms load once the window is up.
        for (var i = 0; i < 50 && window.FindControl<ComboBox>("RoomPicker")!.ItemCount == 0; i++)
        {
            await Task.Delay(10);
            Dispatcher.UIThread.RunJobs();
        }
        return window;
    }

    /// <summary>
    /// After a success the button stays off, so the loop waits its full second. The message is
    /// returned only while it is visible, otherwise null.
    /// </summary>
    private static async Task<string?> SignIn(LoginWindow window, string user, string password)
    {
        window.FindControl<TextBox>("UsernameBox")!.Text = user;
        window.FindControl<TextBox>("PasswordBox")!.Text = password;
        var button = window.FindControl<Button>("SignInButton")!;
        button.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        // A failure gives the button back; a success leaves it off for good.
        for (var i = 0; i < 100 && !button.IsEnabled; i++)
        {
            await Task.Delay(10);
            Dispatcher.UIThread.RunJobs();
        }
        var message = window.FindControl<TextBlock>("MessageText")!;
        return message.IsVisible ? message.Text : null;
    }

    [AvaloniaFact]
    public async Task The_remembered_room_is_offered_and_a_right_sign_in_opens_the_session_and_is_remembered()
    {
        var folder = TestKit.TempFolder();
        var beside = Path.Combine(folder, "ctf-location.txt");
        var perUser = Path.Combine(folder, "user", "ctf-location.txt");
        // Lower-case text in the file still selects the listed Mawson Lakes and B2.15, so matching
        // ignores case.
        await File.WriteAllLinesAsync(beside, ["mawson lakes", "b2.15"]);
        var handler = Server(request => request.Password == "exam"
            ? TestKit.Json(new LoginResponse("token-1", 3, DateTimeOffset.UtcNow.AddHours(2), "Sam Rivera", Guid.NewGuid()), ProctorJsonContext.Default.LoginResponse)
            : new HttpResponseMessage(HttpStatusCode.Unauthorized));
        var window = await Open(handler, beside, perUser);
        SignedIn? signedIn = null;
        window.SignedInSuccessfully += (_, s) => signedIn = s;

        Assert.Equal("Mawson Lakes", window.FindControl<ComboBox>("CampusPicker")!.SelectedItem);
        var rooms = window.FindControl<ComboBox>("RoomPicker")!;
        Assert.Equal(["B2.14", "B2.15"], rooms.Items.Cast<string>());
        Assert.Equal("B2.15", rooms.SelectedItem);
        rooms.SelectedItem = "B2.14";

        // The username is sent trimmed, and the status message stays visible after success. The
        // result carries the room chosen in the picker, not the remembered one.
        Assert.Equal("Checking your login...", await SignIn(window, " a1234567 ", "exam"));
        Assert.NotNull(signedIn);
        Assert.Equal(("a1234567", new LabRoom("Mawson Lakes", "B2.14"), "token-1"), (signedIn.Username, signedIn.Location, signedIn.Response.SessionToken));
        var sent = System.Text.Json.JsonSerializer.Deserialize(Assert.Single(handler.To("/auth/login")).Text, ProctorJsonContext.Default.LoginRequest)!;
        // The request also carries the local OS user name and a 64-character build hash.
        Assert.Equal(Environment.UserName, sent.WindowsUser);
        Assert.Equal(64, sent.BuildSha256!.Length);
        // The successful room is saved and read back, replacing the remembered B2.15.
        Assert.Equal(new LabRoom("Mawson Lakes", "B2.14"), LabLocationFile.Read(beside, perUser));
    }

    [AvaloniaFact]
    public async Task Each_failed_sign_in_says_why_and_leaves_the_button_usable()
    {
        var status = HttpStatusCode.Unauthorized;
        var handler = Server(_ => status == HttpStatusCode.ServiceUnavailable
            ? throw new HttpRequestException("down")
            : new HttpResponseMessage(status));
        // Empty paths give no remembered place. The first attempt has no password and is refused
        // with a prompt before any login request.
        var window = await Open(handler, "", "");
        Assert.Equal("Enter your student id, password and your campus and room.", await SignIn(window, "a1234567", ""));

        window.FindControl<ComboBox>("CampusPicker")!.SelectedItem = "City East";
        window.FindControl<ComboBox>("RoomPicker")!.SelectedItem = "C1.01";
        // Each failure has its own message: 401 for wrong credentials, 400 for an unlisted room,
        // 426 for an out-of-date tool, and a thrown HttpRequestException when the server cannot be
        // reached.
        Assert.Equal("That student ID or password is not right. Check them and try again.", await SignIn(window, "a1234567", "wrong"));
        status = HttpStatusCode.BadRequest;
        Assert.Equal("That room is not listed for this campus. Check your campus and room.", await SignIn(window, "a1234567", "exam"));
        status = HttpStatusCode.UpgradeRequired;
        Assert.Equal("This copy of the tool is out of date. Tell your invigilator.", await SignIn(window, "a1234567", "exam"));
        status = HttpStatusCode.ServiceUnavailable;
        Assert.Equal("Cannot reach the exam server. Check the network cable, then tell your invigilator.", await SignIn(window, "a1234567", "exam"));
        Assert.True(window.FindControl<Button>("SignInButton")!.IsEnabled);
    }

    [AvaloniaFact]
    public async Task Without_the_server_room_list_the_typed_room_is_used()
    {
        // The room list fails with 500, and any other path answers with a successful login.
        var handler = new Handler(r => r.Path == "/auth/rooms"
            ? new HttpResponseMessage(HttpStatusCode.InternalServerError)
            : TestKit.Json(new LoginResponse("t", 1, DateTimeOffset.UtcNow, "Sam", Guid.NewGuid()), ProctorJsonContext.Default.LoginResponse));
        var window = await Open(handler, "", "");
        // Without a list, a room text box appears, and leaving it empty blocks sign-in with its
        // own message.
        Assert.Equal("Cannot reach the exam server to load the rooms. Tell your invigilator.", window.FindControl<TextBlock>("MessageText")!.Text);
        Assert.True(window.FindControl<TextBox>("RoomBox")!.IsVisible);
        Assert.Equal("Enter your student id, password and the room you are sitting in.", await SignIn(window, "a1234567", "exam"));

        window.FindControl<TextBox>("RoomBox")!.Text = "  Lab 7 ";
        await SignIn(window, "a1234567", "exam");
        Assert.Equal("Lab 7", System.Text.Json.JsonSerializer.Deserialize(handler.To("/auth/login")[0].Text, ProctorJsonContext.Default.LoginRequest)!.Room);
    }

    [Fact]
    public void Room_choices_follow_the_campus_and_the_remembered_room()
    {
        // The remembered campus matches after trimming and ignoring case. A campus not in the list
        // gives null.
        Assert.Equal("City East", RoomChoices.StartingCampus(new LabRoom(" city east", "x")));
        Assert.Null(RoomChoices.StartingCampus(new LabRoom("Magill", "x")));
        Assert.Empty(RoomChoices.For(Rooms, null));
        // Rooms differing only in case collapse to the listed spelling, and no campus gives no
        // rooms.
        Assert.Equal(["B2.14", "B2.15"], RoomChoices.For([.. Rooms, new("mawson lakes", "b2.14")], "Mawson Lakes"));
        // A remembered room outside the offered rooms is not preselected. With no campus chosen,
        // nothing is chosen: not a typed room when a list exists, and not blank text when none
        // exists.
        Assert.Null(RoomChoices.StartingRoom(["B2.14"], new LabRoom("Mawson Lakes", "C1.01")));
        Assert.Null(RoomChoices.Chosen(null, "typed", Rooms));
        Assert.Null(RoomChoices.Chosen(null, "   ", []));
    }

    [Fact]
    public void The_location_file_prefers_the_students_own_and_skips_an_incomplete_one()
    {
        var folder = TestKit.TempFolder();
        var beside = Path.Combine(folder, "beside.txt");
        var perUser = Path.Combine(folder, "user.txt");
        File.WriteAllLines(beside, ["City East", "C1.01"]);
        File.WriteAllLines(perUser, ["Mawson Lakes", ""]);
        // The per-user file has an empty room, so it is skipped in favour of the complete file
        // beside the tool.
        Assert.Equal(new LabRoom("City East", "C1.01"), LabLocationFile.Read(beside, perUser));

        // Once the per-user file is complete, it wins over the file beside the tool.
        LabLocationFile.Write(perUser, new LabRoom("Mawson Lakes", "B2.14"));
        Assert.Equal(new LabRoom("Mawson Lakes", "B2.14"), LabLocationFile.Read(beside, perUser));
        // A place that cannot be written does not stop a sign-in.
        LabLocationFile.Write(Path.Combine(beside, "not-a-folder", "x.txt"), new LabRoom("a", "b"));
    }
}
