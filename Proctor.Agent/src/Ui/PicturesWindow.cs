using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Proctor.Shared;

namespace Proctor.Agent.Ui;

/// <summary>
/// The cheatsheets: a list of the picture groups beside the picture being read.
/// </summary>
public sealed class PicturesWindow : Avalonia.Controls.Window
{

	private readonly Tools.ToolCatalogue _catalogue;
	private readonly Func<ConfigDocument> _config;
	private readonly TextBox _search;
	private readonly StackPanel _list;
	private readonly PictureView _view;
	private readonly Dictionary<string, IReadOnlyList<Tools.ToolCatalogue.Cheatsheet>> _files = new(StringComparer.Ordinal);
	private CancellationTokenSource _loading = new();
	private (ToolEntry Group, Tools.ToolCatalogue.Cheatsheet Sheet)? _selected;

	public PicturesWindow(Tools.ToolCatalogue catalogue, Func<ConfigDocument> config, Action showChallenges)
	{
		ArgumentNullException.ThrowIfNull(catalogue);
		ArgumentNullException.ThrowIfNull(config);
		ArgumentNullException.ThrowIfNull(showChallenges);
		this._catalogue = catalogue;
		this._config = config;
		Title = "Cheatsheets";
		Width = 1280;
		Height = 800;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;
		WindowState = WindowState.Maximized;

		var back = new Button { Content = "Back to the CTF challenges", Padding = new Thickness(10, 4) };
		back.Classes.Add("accent");
		back.Click += (_, _) => showChallenges();

		_search = new TextBox { PlaceholderText = "Search cheatsheets" };
		_search.TextChanged += (_, _) => Render();
		_list = new StackPanel { Spacing = 2, Margin = new Thickness(10) };
		_view = new PictureView();
		_view.OpenOutsideRequested += (_, _) =>
		{
			if (_selected is { } sel) _catalogue.OpenPictureOutside(sel.Group, sel.Sheet.FullPath);
		};

		var head = new Border
		{
			Background = new SolidColorBrush(Color.Parse("#1f1f23"), 1),
			Padding = new Thickness(10, 6),
			Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { back } },
		};
		DockPanel.SetDock(head, Dock.Top);

		var search = new Border { Padding = new Thickness(10, 10, 10, 0), Child = _search };
		DockPanel.SetDock(search, Dock.Top);

		var left = new DockPanel { Width = 320, Background = Brushes.White, Children = { search, new ScrollViewer { Content = _list } } };
		DockPanel.SetDock(left, Dock.Left);

		var divide = new Border
		{
			Width = 1,
			Background = new SolidColorBrush(Color.Parse("#dadce0"), 1),
		};
		DockPanel.SetDock(divide, Dock.Left);
		var shell = new DockPanel { Children = { head, left, divide, _view } };
		Content = shell;
		// Stops the background load once the window is gone.
		Closed += (_, _) => _loading.Cancel();
		Reload();
	}

	private static readonly IBrush Muted = new SolidColorBrush(Color.Parse("#5f6368"), 1);

	/// <summary>Lists each picture group and the pictures under it.</summary>
	public void Reload()
	{
		// Cancelling the previous token stops an earlier load from posting its results into the
		// list built for this one, since both the loop and the posted callback check their own
		// token.
		_loading.Cancel();
		_loading = new CancellationTokenSource();
		var ct = _loading.Token;
		var groups = Groups();
		// The picture on screen goes too when the new config removes or locks its group.
		if (_selected is { } sel && !groups.Any(g => g.Id == sel.Group.Id && g.Enabled))
		{
			_selected = null;
			_view.Show(null, "Pick a cheatsheet from the list.");
		}
		_files.Clear();
		Render();
		// Each group is looked up in turn, and the list is redrawn as each one arrives.
		_ = Task.Run(async () =>
		{
			// Locked groups are skipped here and have no entry in _files, so Render lists them
			// from their Enabled flag alone.
			foreach (var group in groups.Where(g => g.Enabled))
			{
				if (ct.IsCancellationRequested) return;
				IReadOnlyList<Tools.ToolCatalogue.Cheatsheet> files;
				try { files = await _catalogue.PicturesInAsync(group, ct); }
				catch (OperationCanceledException) { return; }
				Avalonia.Threading.Dispatcher.UIThread.Post(() =>
				{
					// Checked again on the UI thread because a reload or close can happen between
					// posting and running, and stale files would otherwise land in the freshly
					// cleared dictionary.
					if (ct.IsCancellationRequested) return;
					_files[group.Id] = files;
					Render();
					// And once there is something to show first time, show it, so opening the
					// window is not followed by finding a picture to open.
					if (_selected is null && files.Count > 0) Select(group, files[0]);
				});
			}
		}, ct);
	}

	private List<ToolEntry> Groups() =>
		_config().Tools.Where(t => ToolKinds.IsPicture(t.Exec)).ToList();

	/// <summary>Lays the list out again from what has been found, filtered by the search.</summary>
	private void Render()
	{
		_list.Children.Clear();
		// Splitting on spaces and dropping empty pieces keeps blank or doubled spaces from turning
		// into words that would match everything.
		var words = (_search.Text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
		foreach (var group in Groups())
		{
			// With no words, All is true, so hit is true and every locked group is listed.
			var hit = words.All(w => group.Label.Contains(w, StringComparison.OrdinalIgnoreCase));
			// A locked group is listed as locked rather than hidden, so a student is not left
			// wondering where it went when the lecturer shuts it.
			if (!group.Enabled)
			{
				if (words.Length == 0 || hit) AddGroup(group.Label, "Locked by your lecturer.");
				continue;
			}
			// No entry yet means this group is still loading, not that it is empty.
			if (!_files.TryGetValue(group.Id, out var files)) { if (words.Length == 0 || hit) AddGroup(group.Label, "Downloading..."); continue; }
			var sheets = files
				.Where(f => words.All(w => group.Label.Contains(w, StringComparison.OrdinalIgnoreCase) || f.Title.Contains(w, StringComparison.OrdinalIgnoreCase)))
				.ToList();
			// With no search words, an empty list here means the group came back with no pictures.
			// With words, the group is just left out because nothing in it matched.
			if (sheets.Count == 0) { if (words.Length == 0) AddGroup(group.Label, "This could not be downloaded. Tell your invigilator."); continue; }
			AddGroup(group.Label);
			foreach (var sheet in sheets) _list.Children.Add(SheetButton(group, sheet));
		}
		// Only reached when no group added anything, so the text depends on whether a search is
		// active.
		if (_list.Children.Count == 0)
			_list.Children.Add(new TextBlock
			{
				Text = words.Length == 0 ? "No cheatsheets have been published." : "No cheatsheets match that search.",
				Foreground = Muted, FontSize = 14, TextWrapping = TextWrapping.Wrap,
			});
	}

	private void AddGroup(string label, string? note = null)
	{
		_list.Children.Add(new TextBlock
		{
			Text = label, FontSize = 15, FontWeight = FontWeight.SemiBold, Foreground = Brushes.Black, TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(4, _list.Children.Count == 0 ? 0 : 14, 0, 4),
		});
		if (note is not null) _list.Children.Add(new TextBlock { Text = note, Foreground = Muted, FontSize = 13, Margin = new Thickness(4, 0) });
	}

	/// <summary>One cheatsheet as a link, the one on screen highlighted.</summary>
	private Button SheetButton(ToolEntry group, Tools.ToolCatalogue.Cheatsheet sheet)
	{
		var b = new Button
		{
			Content = new TextBlock { Text = sheet.Title, FontSize = 14, Foreground = new SolidColorBrush(Color.Parse("#1a0dab"), 1), TextWrapping = TextWrapping.Wrap },
			Padding = new Thickness(8, 5),
			HorizontalAlignment = HorizontalAlignment.Stretch,
			HorizontalContentAlignment = HorizontalAlignment.Left,
		};
		b.Classes.Add("link");
		// Matched by full path, so after each Render rebuilds the buttons the highlight still
		// follows the picture on screen.
		if (_selected is { } sel && sel.Sheet.FullPath == sheet.FullPath) b.Classes.Add("selected");
		b.Click += (_, _) => Select(group, sheet);
		return b;
	}

	private void Select(ToolEntry group, Tools.ToolCatalogue.Cheatsheet sheet)
	{
		var picture = _catalogue.ViewPicture(group, sheet.FullPath);
		// A picture that cannot be viewed clears the selection, so opening it outside does nothing
		// and the first-picture pick may run again.
		_selected = picture is null ? null : (group, sheet);
		_view.Show(picture, picture is null ? "This cheatsheet is not available." : $"{group.Label}: {sheet.Title}");
		Render();
	}

}
