/*
 * Builds a panel that lists transform plugins under a text filter. Clicking a row raises an
 * activation event, and each row's ⋮ button opens a details flyout. The host supplies the plugins
 * through SetTransforms, which stores them and calls Rebuild. Typing in the filter also calls
 * Rebuild, which clears the list and creates one row per plugin returned by Filtered. Reload, open
 * directory, activation and edit source are raised as events for the host to handle. Rows and
 * flyouts are created again on every rebuild, so no per-row state survives a filter change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using IFSEngine.Model;

namespace IFSRenderer.AvaloniaShell.Controls;

/// <summary>
/// The Transforms panel: a filter box over the plugin palette, each row carrying a ⋮ details flyout.
/// </summary>
public sealed class TransformBrowser : UserControl
{
	public event Action<TransformPlugin>? TransformActivated;
	public event Action? ReloadRequested;
	public event Action? OpenDirectoryRequested;
	public event Action<TransformPlugin>? EditSourceRequested;

	private readonly TextBox _filter;
	private readonly StackPanel _list;
	/// <summary>
	/// Starts empty so that typing in the filter before SetTransforms is called lists nothing
	/// instead of failing.
	/// </summary>
	private IReadOnlyList<TransformPlugin> _all = Array.Empty<TransformPlugin>();

	public TransformBrowser()
	{
		_filter = new TextBox { Watermark = "Filter by name, tags", Margin = new Thickness(0, 0, 0, 4) };
		_list = new StackPanel();

		var titleBar = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
		titleBar.Children.Add(new TextBlock { Text = "Transforms", VerticalAlignment = VerticalAlignment.Center });

		var tools = new StackPanel { Orientation = Orientation.Horizontal };
		tools.Children.Add(ToolButton("🔄", "Reload plugins (Ctrl+R)", () => ReloadRequested?.Invoke()));
		tools.Children.Add(ToolButton("📂", "Open plugin directory", () => OpenDirectoryRequested?.Invoke()));
		Grid.SetColumn(tools, 1);
		titleBar.Children.Add(tools);
		DockPanel.SetDock(titleBar, Dock.Top);

		// Every change to the text rebuilds the whole list; existing rows are not reused.
		_filter.TextChanged += (_, _) => Rebuild();
		DockPanel.SetDock(_filter, Dock.Top);

		// The title bar and filter are both docked to the top in the order they are added, so the
		// filter sits below the title bar; the undocked ScrollViewer is added last and fills the
		// remaining height because LastChildFill defaults to true.
		var dock = new DockPanel { Margin = new Thickness(4, 0, 0, 0) };
		dock.Children.Add(titleBar);
		dock.Children.Add(_filter);

		// Each plugin row is stretched to the panel width (HorizontalContentAlignment
		// stretch, Flat style for whole-row hover); the ⋮ button sits on the right,
		// hidden until the pointer is over the row.
		dock.Children.Add(new ScrollViewer { Content = _list, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
		Content = dock;
	}

	/// <summary>
	/// Makes a compact, borderless title-bar button that runs the given action on click and shows
	/// the tip on hover.
	/// </summary>
	private static Button ToolButton(string glyph, string tip, Action onClick)
	{
		var button = new Button
		{
			Content = glyph,
			Classes = { "Flat" },
			Background = Brushes.Transparent,
			BorderThickness = new Thickness(0),
			Padding = new Thickness(4, 0),
			MinWidth = 0,
			FontSize = 13,
		};
		ToolTip.SetTip(button, tip);
		button.Click += (_, _) => onClick();
		return button;
	}

	public void SetTransforms(IReadOnlyList<TransformPlugin> transforms)
	{
		// A null list is replaced by an empty one so that Filtered never enumerates null.
		_all = transforms ?? Array.Empty<TransformPlugin>();
		Rebuild();
	}

	/// <summary>Filter results: names that start with the term, then names containing it,
	/// then plugins with a tag matching it.</summary>
	private IEnumerable<TransformPlugin> Filtered()
	{
		// An empty term returns every plugin in its original order.
		string term = _filter.Text ?? string.Empty;
		if (term.Length == 0)
			return _all;
		var startsWith = _all.Where(t => t.Name.StartsWith(term, StringComparison.InvariantCultureIgnoreCase));
		var contains = _all.Where(t => t.Name.Contains(term, StringComparison.InvariantCultureIgnoreCase));
		var byTag = _all.Where(t => t.Tags.Any(tag => tag.Contains(term, StringComparison.InvariantCultureIgnoreCase)));
		// The three queries are lazy and run when Rebuild enumerates them. Distinct keeps the
		// first occurrence, so a match appears in its highest-ranked group only. For example, with
		// the term "sph", "Spherical" comes first as a prefix match and is not repeated among the
		// contains matches. A plugin matched only through a tag comes last.
		return startsWith.Concat(contains).Concat(byTag).Distinct();
	}

	private void Rebuild()
	{
		// Clearing first removes the rows left by the previous filter before the new set is added.
		_list.Children.Clear();
		foreach (var plugin in Filtered())
			_list.Children.Add(Row(plugin));
	}

	/// <summary>One full-width row: the name centered in the panel, with the details
	/// button overlaid on the right.</summary>
	private Control Row(TransformPlugin plugin)
	{
		var label = new TextBlock
		{
			Text = plugin.Name,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			Padding = new Thickness(24, 4),
		};

		// The flyout is built when the row is created, so its content shows the plugin as it was
		// at that rebuild.
		var more = new Button
		{
			Content = "⋮",
			Foreground = Brushes.Gray,
			Background = Brushes.Transparent,
			BorderThickness = new Thickness(0),
			Padding = new Thickness(4, 0),
			MinWidth = 0,
			HorizontalAlignment = HorizontalAlignment.Right,
			VerticalAlignment = VerticalAlignment.Center,
			IsVisible = false,
			Flyout = DetailsFlyout(plugin),
		};

		// Both children share the Grid's single cell, so the right-aligned ⋮ button overlays the
		// centered label. The label's 24-unit side padding leaves room for the button.
		var content = new Grid();
		content.Children.Add(label);
		content.Children.Add(more);

		var row = new Button
		{
			Content = content,
			Classes = { "Flat" },
			Background = Brushes.Transparent,
			BorderThickness = new Thickness(0),
			CornerRadius = new CornerRadius(0),
			Padding = new Thickness(0, 4),
			HorizontalAlignment = HorizontalAlignment.Stretch,
			HorizontalContentAlignment = HorizontalAlignment.Stretch,
		};
		// Clicking the ⋮ button opens its flyout and does not activate the transform: its click is
		// handled there, so it does not bubble up to the row.
		more.Click += (_, e) => e.Handled = true;
		row.Click += (_, _) => TransformActivated?.Invoke(plugin);

		// The ⋮ button is shown while the pointer is over any part of the row and hidden again
		// when it leaves.
		void SetHover(bool inside) { more.IsVisible = inside; }
		row.PointerEntered += (_, _) => SetHover(true);
		row.PointerExited += (_, _) => SetHover(false);

		return row;
	}

	private Flyout DetailsFlyout(TransformPlugin plugin)
	{
		var panel = new StackPanel { MaxWidth = 260, Spacing = 4 };
		panel.Children.Add(new TextBlock { Text = plugin.Name, FontSize = 18, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap });
		// The tag chips are left out when Tags is null or empty.
		if (plugin.Tags is { Count: > 0 })
		{
			var tags = new WrapPanel { Orientation = Orientation.Horizontal };
			foreach (string tag in plugin.Tags)
				tags.Children.Add(new Border
				{
					Background = new SolidColorBrush(Color.Parse("#5a5a5a")),
					CornerRadius = new CornerRadius(9),
					Padding = new Thickness(8, 2),
					Margin = new Thickness(0, 2, 4, 2),
					Child = new TextBlock { Text = tag, FontSize = 11 },
				});
			panel.Children.Add(tags);
		}
		panel.Children.Add(Bold("Description"));
		panel.Children.Add(new TextBlock
		{
			Text = string.IsNullOrWhiteSpace(plugin.Description) ? "—" : plugin.Description,
			TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(8, 0, 0, 0),
		});
		panel.Children.Add(Bold("Include uses"));
		panel.Children.Add(new TextBlock
		{
			Text = plugin.IncludeUses is { Count: > 0 } ? string.Join(", ", plugin.IncludeUses) : "None",
			TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(8, 0, 0, 0),
		});
		// The Information button is added only when a reference URL exists; its tooltip shows the
		// full address.
		if (plugin.ReferenceUrl is not null)
		{
			var info = new Button
			{
				Content = "ℹ️ Information…",
				Classes = { "Flat" },
				Background = Brushes.Transparent,
				BorderThickness = new Thickness(0),
				Padding = new Thickness(0, 4),
				HorizontalAlignment = HorizontalAlignment.Left,
			};
			ToolTip.SetTip(info, plugin.ReferenceUrl.ToString());
			info.Click += (_, _) => Dialogs.OpenUrl(plugin.ReferenceUrl.ToString());
			panel.Children.Add(info);
		}
		var edit = new Button
		{
			Content = "✏️ Edit source",
			Classes = { "Flat" },
			Background = Brushes.Transparent,
			BorderThickness = new Thickness(0),
			Padding = new Thickness(0, 4),
			HorizontalAlignment = HorizontalAlignment.Left,
		};
		edit.Click += (_, _) => EditSourceRequested?.Invoke(plugin);
		panel.Children.Add(edit);
		return new Flyout { Content = panel };
	}

	/// <summary>
	/// Creates a bold section heading; its top margin separates it from the section above.
	/// </summary>
	private static TextBlock Bold(string text) => new()
	{
		Text = text,
		FontWeight = FontWeight.Bold,
		Margin = new Thickness(0, 6, 0, 0),
	};
}
