using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using BravoTra.Diagnostics;
using Path = System.Windows.Shapes.Path;

namespace SomedayDesk;

/// <summary>
/// The "Today" card: the day laid out in the cells of the honeycomb --
/// what's up today, how the habits are going, and anything nearly due.
/// </summary>
internal sealed partial class HoneycombPanel : Canvas
{
	// A habit's cell: done today means coral, with a check in a white ring.
	private void HabitCell(int row, int column, Widget card, Habit habit, bool nameCard,
		DateOnly today, bool picture)
	{
		var done = Tracking.DoneOn(habit, today);
		var streak = Tracking.Streak(habit, today);

		var stack = new StackPanel();
		// The card's name is shown only when there are several habit cards, so the cells can be
		// told apart.
		if (nameCard && !string.IsNullOrWhiteSpace(card.Text))
		{
			var title = Words(Glance.Short(card.Text), Theme.Sans, 10.5, "SD.SoftInk", 0, 4);
			if (done) title.Foreground = Brushes.White;
			stack.Children.Add(title);
		}

		var check = new Grid { Width = 34, Height = 34, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 8) };
		var ring = new Ellipse { StrokeThickness = 2 };
		if (done)
		{
			ring.Fill = Brushes.White;
			ring.Stroke = Brushes.White;
		}
		else Theme.Paint(Theme.Paint(ring, Shape.FillProperty, "SD.FieldBack"), Shape.StrokeProperty, "SD.CheckBorder");
		check.Children.Add(ring);
		if (done) check.Children.Add(Theme.Paint(new TextBlock
		{
			Text = "\uE73E",
			FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
			FontSize = 17,
			FontWeight = FontWeights.Bold,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
		}, TextBlock.ForegroundProperty, "SD.Coral"));
		stack.Children.Add(check);

		var name = Words(habit.Name, Theme.Display, 16.5, "SD.Ink", 0, 0);
		name.MaxHeight = 46;                    // two lines, no more
		name.TextTrimming = TextTrimming.WordEllipsis;
		if (done)
		{
			name.Foreground = Brushes.White;
			name.FontWeight = FontWeights.SemiBold;
		}
		stack.Children.Add(name);

		if (streak > 0)
		{
			var days = Words(Tracking.StreakWords(streak), Theme.Sans, 11.5, "SD.SoftInk", 3, 0);
			if (done) days.Foreground = Brushes.White;
			stack.Children.Add(days);
		}

		// done = coral, not done = paper
		var cell = Cell(row, column, done ? "SD.Coral" : "SD.Paper", stack, picture,
			done ? OpenTabOverPicture : null, !done);
		EditCorner(cell, card, done);

		// tap to tick it off (or undo)
		if (!done) marks.TryAdd(Mark.Habit, cell);
		AsButton(cell, habit.Name, done ? "Done today. Click to undo." : "Click when you've done it today",
			() =>
			{
				// done is the state at the time the cell was built. The click writes its opposite
				// for today.
				Tracking.Set(habit, today, !done);
				AppLog.Info("Habit " + (done ? "undone" : "done") + " today");
				board.Saved();
			});
	}

	/// <summary>
	/// A reminder's cell, in the habit cell's shape: the circle, what it is, and when.
	/// One with a time turns gold while it reminds; one without a time is checked off
	/// like a habit.
	/// </summary>
	private void ReminderCell(int row, int column, Widget card, Reminder reminder, DateTime now,
		DateOnly today, bool picture)
	{
		var stack = new StackPanel();

		// The circle on top and the name, each put straight into the cell's stack.
		Grid Circle()
		{
			var grid = new Grid { Width = 34, Height = 34, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 8) };
			stack.Children.Add(grid);
			return grid;
		}
		TextBlock NameText(double top)
		{
			var text = Words(reminder.Text, Theme.Display, 16.5, "SD.Ink", top, 0);    // the habit size
			text.MaxHeight = 46;                           // two lines, no more
			text.TextTrimming = TextTrimming.WordEllipsis;
			stack.Children.Add(text);
			return text;
		}

		// A timed reminder is gold from At minus Before minutes through At plus the grace, both
		// ends included. At 3:00 PM with Before 15, it turns gold at 2:45 PM.
		if (reminder.At is { } at)
		{
			// From its reminding time until the grace is over: the reminding cell, gold
			// all over. Before or after that, it's a normal cell with its time, like the rest.
			var reminding = now >= at.AddMinutes(-reminder.Before) && now <= at + Reminders.Grace;
			var ink = reminding ? "SD.GoldInk" : "SD.Ink";
			var soft = reminding ? "SD.GoldInk" : "SD.SoftInk";

			var circle = Circle();
			circle.Children.Add(Theme.Paint(Theme.Paint(new Ellipse { StrokeThickness = 2 },
				Shape.FillProperty, reminding ? "SD.Gold" : "SD.FieldBack"),
				Shape.StrokeProperty, reminding ? "SD.GoldInk" : "SD.CheckBorder"));
			circle.Children.Add(Theme.Paint(new TextBlock
			{
				Text = "\uE823",
				FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
				FontSize = 16,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center,
			}, TextBlock.ForegroundProperty, reminding ? "SD.GoldInk" : "SD.Coral"));

			// Time above, what it's for below, the habit cell's own two lines.
			var when = Words(Reminders.Clock(reminder.Time!.Value), Theme.Sans, 12.5, soft, 0, 0);
			when.FontWeight = FontWeights.SemiBold;
			stack.Children.Add(when);
			Theme.Paint(NameText(1), TextBlock.ForegroundProperty, ink);
			// On a still panel this line shows how it repeats instead of the text Until gives for
			// now.
			var until = still ? Reminders.RepeatWords(reminder) : Reminders.Until(reminder, now);
			if (until.Length > 0) stack.Children.Add(Words(until, Theme.Sans, 11, soft, 2, 0));

			//gold (the reminding cell always wears the tab readable)
			var cell = Cell(row, column, reminding ? "SD.Gold" : "SD.Paper", stack, picture, reminding ? OpenTabOverPicture : null);
			EditCorner(cell, card, false);
			// The tooltip uses the Befores entry's words when one matches Before exactly.
			// Otherwise it falls back to plain minutes, so a Before of 20 with no entry reads "20
			// minutes before".
			cell.ToolTip = reminder.Text + ", " + Reminders.Clock(reminder.Time!.Value)
				+ (Reminders.RepeatWords(reminder) is { Length: > 0 } every ? ", " + every : "")
				+ ". It reminds you "
				+ (Reminders.Befores.Where(b => b.Minutes == reminder.Before).Select(b => b.Label).FirstOrDefault()
					?? reminder.Before + " minutes before").ToLowerInvariant() + ".";
			return;
		}

		// No time: a thing, done any day, and done again each day it repeats.
		var done = reminder.DoneOn == today;

		// A thing without a time counts as done only on the day in DoneOn, so a repeating one
		// ticked yesterday is open again today.
		var dot = Circle();
		var ring = new Ellipse { StrokeThickness = 2 };
		if (done) ring.Fill = ring.Stroke = Brushes.White;
		else Theme.Paint(Theme.Paint(ring, Shape.FillProperty, "SD.FieldBack"), Shape.StrokeProperty, "SD.CheckBorder");
		dot.Children.Add(ring);
		if (done) dot.Children.Add(Theme.Paint(new TextBlock               // the check mark
		{
			Text = "\uE73E",
			FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
			FontSize = 17,
			FontWeight = FontWeights.Bold,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
		}, TextBlock.ForegroundProperty, "SD.Coral"));

		var title = NameText(0);
		if (done)
		{
			title.Foreground = Brushes.White;
			title.FontWeight = FontWeights.SemiBold;
		}
		// One line under it, like the habit cell's: its due day, and a repeat when it has one.
		var sub = Reminders.DueWords(reminder, today);
		// The repeat is left off once it's done, so a done cell keeps only its due-day line.
		if (!done && Reminders.RepeatWords(reminder) is { Length: > 0 } repeats)
			sub = sub.Length > 0 ? sub + ", " + repeats : repeats;
		if (sub.Length > 0)
		{
			var note = Words(sub, Theme.Sans, 11, "SD.SoftInk", 3, 0);
			if (done) note.Foreground = Brushes.White;
			stack.Children.Add(note);
		}

		// done = coral, open = paper
		var thingCell = Cell(row, column, done ? "SD.Coral" : "SD.Paper", stack,
			picture, done ? OpenTabOverPicture : null, glow: !done);
		EditCorner(thingCell, card, done);  // its corner mark edits the reminder
		AsButton(thingCell, reminder.Text, done ? "Done. Click to undo." : "Click when it's done",
			() =>
			{
				// Undo clears DoneOn altogether rather than restoring an earlier day.
				reminder.DoneOn = done ? null : today;
				AppLog.Info("Reminder " + (done ? "undone" : "done"));
				board.Saved();
			});
	}

	// The add-a-reminder cell: a "+ Add a reminder" button; once it's pressed, the
	// fields to add one, right in this cell.
	private void AddReminderCell(int row, int column, bool picture)
	{
		if (!addingReminder)
		{
			var tab = new StackPanel();
			var medallion = new Grid { Width = 40, Height = 40, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 6) };
			medallion.Children.Add(Theme.Paint(Theme.Paint(new Ellipse { StrokeThickness = 1 },
				Shape.FillProperty, "SD.Pill"), Shape.StrokeProperty, "SD.Line"));
			medallion.Children.Add(Theme.Paint(new TextBlock
			{
				Text = "\uEA8F",
				FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
				FontSize = 18,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center,
			}, TextBlock.ForegroundProperty, "SD.Ink"));
			LookInk(medallion);
			tab.Children.Add(medallion);
			tab.Children.Add(Words("An appointment, or something to do?", Theme.Sans, 11.5,
				"SD.SoftInk", 0, 6));
			var addOne = new Button
			{
				Content = "+ Add a reminder",
				Style = Theme.Button,
				FontSize = 11.5,
				Padding = new Thickness(10, 2, 10, 3),
				HorizontalAlignment = HorizontalAlignment.Center,
				ToolTip = "Add an appointment to be reminded of, or a thing to do",
			};
			// Open sets the flag first, so the next build of this cell shows the fields instead
			// of the button.
			addOne.Click += new ReminderCard { Panel = this }.Open;
			LookInk(addOne);
			tab.Children.Add(addOne);
			// paper (an empty cell)
			Cell(row, column, "SD.Paper", tab, picture, glow: true);
			return;
		}

		// The fields are kept narrower than the cell so they fit inside the hexagon.
		var stack = new StackPanel { Width = CellWidth - 44 };
		var what = new TextBox { FontSize = 12, MaxLength = 80 };
		var whatField = Theme.HintedField(what, "Remind me to...");
		whatField.Padding = new Thickness(8, 4, 8, 4);
		stack.Children.Add(whatField);
		var day = new DatePicker
		{
			SelectedDateFormat = DatePickerFormat.Short,
			FontSize = 12,
			ToolTip = "The day (type it, like 12/24, or pick it). Empty: today for a time, or no day for a thing to do.",
			Margin = new Thickness(0, 5, 0, 0),
		};
		System.Windows.Automation.AutomationProperties.SetName(day, "The day");
		var dayField = Theme.HintedDate(day, "Day", 12);
		dayField.Padding = new Thickness(8, 3, 8, 3);
		stack.Children.Add(dayField);
		var line = new DockPanel { Margin = new Thickness(0, 5, 0, 0) };
		var time = new TextBox { FontSize = 12, MaxLength = 12, Width = 46, ToolTip = "Like 3:00 PM. Leave it empty for a thing to do." };
		var timeField = Theme.HintedField(time, "Time");
		timeField.Padding = new Thickness(8, 4, 8, 4);
		DockPanel.SetDock(timeField, Dock.Left);
		line.Children.Add(timeField);
		var card = new ReminderCard { Panel = this, repeat = Repeat.Never, what = what, time = time, timeField = timeField, day = day };
		var repeat = Theme.Chooser(Reminders.Repeats.Select(r => r.Label).ToArray(), 0,
			card.PickRepeat, "How it repeats", 11.5, null);
		repeat.Margin = new Thickness(5, 0, 0, 0);
		repeat.Padding = new Thickness(8, 3, 8, 4);
		line.Children.Add(repeat);
		stack.Children.Add(line);

		var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 7, 0, 0) };
		var add = new Button { Content = "Add", Style = Theme.Primary, FontSize = 12, Padding = new Thickness(12, 3, 12, 4) };
		var cancel = new Button { Content = "Cancel", Style = Theme.Button, FontSize = 12, Padding = new Thickness(10, 3, 10, 4), Margin = new Thickness(6, 0, 0, 0) };
		buttons.Children.Add(add);
		buttons.Children.Add(cancel);
		stack.Children.Add(buttons);
		LookInk(stack);

		// Add keeps the form open with what was typed when the text is empty or the time can't be
		// read; a reminder goes on the first Reminders card, or a new card when there is none.
		add.Click += card.AddClicked;
		cancel.Click += card.CloseClicked;
		// Enter adds and Escape cancels from either text box. The date picker has no such keys.
		what.KeyDown += card.KeyPressed;
		time.KeyDown += card.KeyPressed;
		// Focus waits for Loaded because a WPF element can't take focus before it is in the visual
		// tree.
		what.Loaded += card.Loaded;
		// paper (an empty cell)
		Cell(row, column, "SD.Paper", stack, picture, glow: false);
	}

	/// <summary>
	/// The glance: the countdowns coming, soonest first and at most MostGoals of them, worded as
	/// Glance words them, then the cells to add a goal and a habit in place (not on a still
	/// panel). Last, for the end of the Today cells, a cell for each photo card.
	/// </summary>
	private (List<Action<int, int>> First, List<Action<int, int>> Last) GlanceCells(List<Widget> cards, DateOnly today, bool picture)
	{
		var first = new List<Action<int, int>>();
		// Glance.Goals gives the dated cards in date order, the order they are given here, so
		// each line pairs with its card.
		var dated = cards.Where(w => Upcoming(w, today)).OrderBy(w => w.Date).ToList();
		foreach (var (card, goal) in dated.Zip(Glance.Goals(dated, today)).Take(MostGoals))
			first.Add((r, c) => EditCorner(Cell(r, c, "SD.Paper",
				Stack(Heading(goal.Figure, 24), Heading(Glance.Short(goal.Text), 15)), picture), card));
		if (!still)
		{
			first.Add((r, c) => AddingCell(r, c, Quick.Goal, picture));
			first.Add((r, c) => AddingCell(r, c, Quick.Habit, picture));
		}

		var last = new List<Action<int, int>>();
		foreach (var card in cards.Where(w => w.Kind == WidgetKind.Photo && w.Photo is not null))
			last.Add((r, c) => PictureCell(r, c, card, picture));
		return (first, last);
	}

	/// <summary>
	/// A cell to add a goal or a habit right here: its button, and once that's pressed, a box for
	/// the name with Add and Cancel. The tour points at it.
	/// </summary>
	private void AddingCell(int row, int column, Quick kind, bool picture)
	{
		var what = kind == Quick.Goal ? "goal" : "habit";
		var stack = new StackPanel { Width = CellWidth - 44 };
		if (adding != kind)
		{
			var medallion = new Grid { Width = 40, Height = 40, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 6) };
			medallion.Children.Add(Theme.Paint(Theme.Paint(new Ellipse { StrokeThickness = 1 },
				Shape.FillProperty, "SD.Pill"), Shape.StrokeProperty, "SD.Line"));
			medallion.Children.Add(Theme.Paint(new TextBlock
			{
				Text = kind == Quick.Goal ? "\uE7C1" : "\uECAD",
				FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
				FontSize = 18,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center,
			}, TextBlock.ForegroundProperty, "SD.Ink"));
			stack.Children.Add(medallion);
			stack.Children.Add(Words(kind == Quick.Goal ? "A dream, in a few words?" : "Something to do each day?",
				Theme.Sans, 11.5, "SD.SoftInk", 0, 6));
			var start = new Button
			{
				Content = "+ Add a " + what,
				Style = Theme.Button,
				FontSize = 11.5,
				Padding = new Thickness(10, 2, 10, 3),
				HorizontalAlignment = HorizontalAlignment.Center,
				ToolTip = kind == Quick.Goal ? "Add a goal to your board" : "Add a habit to check off each day",
			};
			start.Click += (s, e) => StartAdding(kind);
			stack.Children.Add(start);
		}
		else
		{
			var name = new TextBox { FontSize = 12, MaxLength = 80 };
			var field = Theme.HintedField(name, kind == Quick.Goal ? "Your goal..." : "Your habit...");
			field.Padding = new Thickness(8, 4, 8, 4);
			stack.Children.Add(field);
			var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 7, 0, 0) };
			var add = new Button { Content = "Add", Style = Theme.Primary, FontSize = 12, Padding = new Thickness(12, 3, 12, 4) };
			var cancel = new Button { Content = "Cancel", Style = Theme.Button, FontSize = 12, Padding = new Thickness(10, 3, 10, 4), Margin = new Thickness(6, 0, 0, 0) };
			add.Click += (s, e) => FinishAdding(kind, name, what);
			cancel.Click += (s, e) => CancelAdding();
			buttons.Children.Add(add);
			buttons.Children.Add(cancel);
			stack.Children.Add(buttons);
			// Enter adds and Escape cancels.
			name.KeyDown += (s, e) => AddingKeyDown(kind, name, what, e);
			// Focus waits for Loaded, when the box is in the visual tree.
			name.Loaded += (s, e) => name.Focus();
		}
		LookInk(stack);
		var cell = Cell(row, column, "SD.Paper", stack, picture, glow: adding != kind);
		marks.TryAdd(kind == Quick.Goal ? Mark.AddGoal : Mark.AddHabit, cell);
	}

	/// <summary>
	/// A photo card's picture filling its cell, cut to the card's shape around its focus, with its
	/// caption over it; a picture that can't be read leaves the cell plain.
	/// </summary>
	private void PictureCell(int row, int column, Widget card, bool picture)
	{
		var caption = string.IsNullOrWhiteSpace(card.Text) ? null : Words(Glance.Short(card.Text), Theme.Display, 15, "SD.Ink", 0, 0);
		var cell = Cell(row, column, "SD.Paper", caption, picture);
		if (Photos.Preview(card.Photo!) is { } photo)
		{
			var crop = Photos.Crop(photo.PixelWidth, photo.PixelHeight, CellWidth / (2 * CellRadius), card.FocusX ?? 0.5, card.FocusY ?? 0.5);
			// Just above the face, under the halo and the caption.
			cell.Children.Insert(1, new Path
			{
				Data = Outline(new Point(CellWidth / 2, CellRadius)),
				Fill = new ImageBrush(photo) { Viewbox = crop, Stretch = Stretch.Fill },
				IsHitTestVisible = false,
			});
		}
		EditCorner(cell, card);
	}

	// Today's cells, in order: the glance cells, today's reminders and a cell to add
	// one, the habits, the Steps, Progress and goal cards, then the pictures; shown a
	// page at a time.
	private void TodayCells(bool picture)
	{
		var today = DateOnly.FromDateTime(DateTime.Today);

		// the cards on the board, in their order
		var onBoard = board.OnBoard.ToList();
		var habitCards = onBoard.Where(w => w.Kind == WidgetKind.Habits).ToList();

		// the glance cells come first; the picture cells go last
		var (glance, lastGlance) = GlanceCells(onBoard, today, picture);

		// Each cell is an action that builds itself once its row and column are known. Only the
		// shown page's cells are ever built.
		var cells = new List<Action<int, int>>(glance);

		// Today's reminders, gathered from all the reminder cards; each cell wears the
		// corner marks of the card it sits on.
		var reminderCards = onBoard.Where(w => w.Kind == WidgetKind.Reminders).ToList();
		// Taken once so every reminder cell judges its gold window against the same instant.
		var now = DateTime.Now;
		foreach (var reminder in Reminders.OnToday(reminderCards.SelectMany(c => c.Reminders), today))
		{
			// Every reminder came from one of these cards, so First finds one. A reminder held by
			// two cards shows under the earlier card.
			var card = reminderCards.First(c => c.Reminders.Contains(reminder));
			cells.Add((r, c) => ReminderCell(r, c, card, reminder, now, today, picture));
		}

		// a cell to add one (not on a still panel)
		if (!still) cells.Add((r, c) => AddReminderCell(r, c, picture));

		// the habits, one cell each; none: one line that says how. With several habit
		// cards, each cell says which card it's on.
		foreach (var card in habitCards) foreach (var habit in card.Habits)
				cells.Add((r, c) => HabitCell(r, c, card, habit, habitCards.Count > 1, today, picture));
		if (habitCards.Count == 0)
			cells.Add((r, c) => Cell(r, c, "SD.Paper",
				Words("Add a habit with the ring's + Add, then check it off here each day.",
					Theme.Sans, 12.5, "SD.SoftInk", 0, 0), picture));

		// the Steps and Progress cards, then the goals not yet reached; none of them:
		// one line that says how
		var stepCards = onBoard.Where(w => w.Kind == WidgetKind.Steps).ToList();
		var progressCards = onBoard.Where(w => w.Kind == WidgetKind.Progress).ToList();
		foreach (var card in stepCards)
			cells.Add((r, c) => StepsCell(r, c, card, today, picture));
		foreach (var card in progressCards)
			cells.Add((r, c) => ProgressCell(r, c, card, today, picture));

		// Goals already reached get no cell.
		var goalCards = onBoard.Where(w => w.Kind == WidgetKind.Goal && !w.Reached).ToList();
		foreach (var card in goalCards)
			cells.Add((r, c) => GoalCell(r, c, card, today, picture));
		// This hint line also keeps the cell list from ever being empty.
		if (stepCards.Count == 0 && progressCards.Count == 0 && goalCards.Count == 0)
			cells.Add((r, c) => Cell(r, c, "SD.Paper",
				Words("Add a Steps card to check off a goal step by step, or a Progress card to count toward a number.",
					Theme.Sans, 12.5, "SD.SoftInk", 0, 0), picture));

		// pictures last
		cells.AddRange(lastGlance);

		// A still panel (the flipped side) shows the first page only; otherwise, when
		// there are more cells than fit, the last cell turns the pages
		var turns = !still && cells.Count > PageCells.Length;
		// When the cells overflow, the last slot of every page is kept for the page turner, so a
		// page holds one cell fewer. With 12 page slots and 30 cells: 11 per page, (30 + 10) / 11
		// = 3 pages.
		var pageSize = turns ? PageCells.Length - 1 : PageCells.Length;
		var pages = (cells.Count + pageSize - 1) / pageSize;
		// Keeps the remembered page in range when the cell count shrinks between builds. pages is
		// never 0, because the Steps/Progress/goal part always adds at least one cell; Math.Clamp
		// would throw if the max fell below 0.
		todayPage = Math.Clamp(todayPage, 0, pages - 1);
		// A still panel never turns, so it always starts at cell 0 and shows one full page.
		var shown = cells.Skip(still ? 0 : todayPage * pageSize).Take(pageSize).ToList();
		// Slots past the last shown cell get a blank paper cell, so every page fills the same
		// pattern.
		for (var slot = 0; slot < pageSize; slot++)
		{
			var (row, column) = PageCells[slot];
			if (slot < shown.Count) shown[slot](row, column);
			else Cell(row, column, "SD.Paper", null, picture);
		}
		if (turns)
		{
			// The turner takes the one slot that pageSize left out.
			var (row, column) = PageCells[^1];
			Cell(row, column, "SD.Paper", PageTurner(todayPage, pages, page => todayPage = page),
				picture, glow: false);
		}
	}

}
