/*
 * Runs an on-screen numeric keypad that turns button presses into native keystrokes, created
 * through a lazily built SharpHook EventSimulator, aimed at whatever control has keyboard focus. A
 * class-wide focus handler, plus the navigator's editor-change event, switches the keypad between
 * number keys, a date selector and a pick-list selector, based on the focused control or its
 * trait-editor data context. The ShowDateSelector and ShowListSelector change hooks keep those
 * modes apart. UpdateDates owns SelectedDate and its neighbouring day, month and year strings,
 * while _pickListIndex walks _pickListValues with wraparound. Enter then writes the chosen date or
 * item into the focused control. SetTheme fills the colour properties from a static brush cache
 * and saves the theme name to settings.
 */
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.NoteTaking;
using ELBELIA.Alta.Views;
using DorneBex.Core;
using DorneBex.Core.Caching;
using DorneBex.Core.Data.Statistics;
using DorneBex.Wpf;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using SharpHook;
using SharpHook.Native;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ELBELIA.Alta.ViewModels
{
	[Injectable(InjectAs.Singleton)]
	public partial class TenKeyViewModel : ViewModelBase
	{
		/// <summary>
		/// ToggleTheme cycles these in declared order. Each mixed theme uses the button palette of
		/// its first half and takes Background, SubTextColor2 and DimTextBrush2 from the other
		/// half.
		/// </summary>
		public enum ColorTheme
		{
			Dark,
			Light,
			LightDark,
			DarkLight
		}

		/// <summary>
		/// Shared by every instance and holds up to 100 entries. Construct is passed as the factory
		/// that builds the brush for a colour that SetTheme asks for.
		/// </summary>
		private static readonly LruCache<Color, Brush> BrushCache = new LruCache<Color, Brush>(Construct, 100);

		private readonly INoteTakingNavigator _noteTakingNavigator;
		private readonly ISettings _settings;

		[ObservableProperty]
		[NotNull]
		private Brush? _background;

		[ObservableProperty]
		private double _buttonBorderThickness;

		[ObservableProperty]
		private Color _controlButtonBrush1;

		[ObservableProperty]
		private Color _controlButtonBrush2;

		[ObservableProperty]
		[NotNull]
		private string? _currentListItem;

		[ObservableProperty]
		[NotNull]
		private string? _day;

		[ObservableProperty]
		[NotNull]
		private string? _dayOfWeek;

		/// <summary>
		/// Lazy, so the simulator is only created on the first simulated key or text entry, not
		/// when the singleton is built.
		/// </summary>
		private readonly Lazy<EventSimulator> _inputSimulator = new Lazy<EventSimulator>(() => new EventSimulator());

		[ObservableProperty]
		[NotNull]
		private Brush? _dimTextBrush;

		[ObservableProperty]
		[NotNull]
		private Brush? _dimTextBrush2;

		/// <summary>
		/// Set by AttachToWindow and null before that, so Close does nothing until a window has
		/// attached.
		/// </summary>
		private IFloatingTenKey? _floatingTenKey;

		[ObservableProperty]
		[NotNull]
		private Brush? _highlightColor;

		[ObservableProperty]
		[NotNull]
		private string? _monthName;

		[ObservableProperty]
		[NotNull]
		private string? _monthNumber;

		[ObservableProperty]
		[NotNull]
		private string? _nextDay;

		[ObservableProperty]
		[NotNull]
		private string? _nextDayOfWeek;

		[ObservableProperty]
		[NotNull]
		private string? _nextListItem;

		[ObservableProperty]
		[NotNull]
		private string? _nextMonthName;

		[ObservableProperty]
		[NotNull]
		private string? _nextMonthNumber;

		[ObservableProperty]
		[NotNull]
		private string? _nextYear;

		[ObservableProperty]
		[NotNull]
		private Brush? _numPadButtonBorderBrush;

		[ObservableProperty]
		[NotNull]
		private Brush? _numPadButtonBrush1;

		[ObservableProperty]
		[NotNull]
		private Brush? _numPadButtonBrush2;

		/// <summary>
		/// Position of CurrentListItem in _pickListValues. ShowPickListSelector resets it to 0
		/// whenever it falls outside the list.
		/// </summary>
		private int _pickListIndex;

		/// <summary>
		/// Holds the pick list taken either from a focused trait editor's PickListValues or from
		/// the string items of a focused ComboBox. It stays null until one of those has been
		/// focused.
		/// </summary>
		private List<string?>? _pickListValues;

		[ObservableProperty]
		[NotNull]
		private Brush? _pressedBackground;

		/// <summary>
		/// The Previous*, current and Next* date strings are written only by UpdateDates, always
		/// together from the same SelectedDate.
		/// </summary>
		[ObservableProperty]
		[NotNull]
		private string? _previousDay;

		[ObservableProperty]
		[NotNull]
		private string? _previousDayOfWeek;

		[ObservableProperty]
		[NotNull]
		private string? _previousListItem;

		[ObservableProperty]
		[NotNull]
		private string? _previousMonthName;

		[ObservableProperty]
		[NotNull]
		private string? _previousMonthNumber;

		[ObservableProperty]
		[NotNull]
		private string? _previousYear;

		[ObservableProperty]
		private bool _showDateSelector;

		[ObservableProperty]
		private bool _showDecimalKey;

		[ObservableProperty]
		private bool _showListSelector;

		[ObservableProperty]
		[NotNull]
		private Brush? _subTextColor;

		[ObservableProperty]
		[NotNull]
		private Brush? _subTextColor2;

		[ObservableProperty]
		[NotNull]
		private Brush? _textColor;

		[ObservableProperty]
		[NotNull]
		private Brush? _textColorPressed;

		/// <summary>
		/// Backing state for the three Is*Checked properties. It becomes None when the part that
		/// was checked is unchecked.
		/// </summary>
		private DateElement _selectedDateElement;

		private ColorTheme _theme;

		[ObservableProperty]
		[NotNull]
		private string? _year;

		public TenKeyViewModel([NotNull] ELBELIA.Alta.Navigation.INoteTakingNavigator noteTakingNavigator,
			ISettings settings,
			ILogger<TenKeyViewModel> logger)
			: base(logger)
		{
			#region Navigator

			_noteTakingNavigator = noteTakingNavigator ?? throw new ArgumentNullException(nameof(noteTakingNavigator));

			#endregion

			#region Settings

			_settings = settings ?? throw new ArgumentNullException(nameof(settings));

			#endregion

			_noteTakingNavigator.CurrentEditorChanged += OnCurrentEditorChanged;

			// SelectedDate is set to default (DateTime.MinValue) so that the next UpdateDates call
			// differs by far more than one second and fills every date string.
			IsDayChecked = true;
			SelectedDate = default;
			UpdateDates(DateTime.Now);

			// A class handler fires for PreviewGotKeyboardFocus on every UIElement in the
			// application, so the keypad follows focus in any window, not only in note-taking
			// editors.
			EventManager.RegisterClassHandler(typeof(UIElement),
				Keyboard.PreviewGotKeyboardFocusEvent,
				new KeyboardFocusChangedEventHandler(OnKeyboardFocusedChanged));
		}

		/// <summary>
		/// Follows the current UI culture, for example "," under de-DE and "." under en-US.
		/// </summary>
		public string DecimalString => CultureInfo.CurrentUICulture.NumberFormat.NumberDecimalSeparator;

		/// <summary>
		/// Setting true selects Day. Setting false clears the selection only when Day was the
		/// selected part, so unchecking Day while Month is selected leaves Month. All three
		/// properties are notified because one field drives them.
		/// </summary>
		public bool IsDayChecked
		{
			get => _selectedDateElement == DateElement.Day;
			set
			{
				OnPropertyChanging(nameof(IsDayChecked));
				OnPropertyChanging(nameof(IsMonthChecked));
				OnPropertyChanging(nameof(IsYearChecked));
				_selectedDateElement = value ? DateElement.Day : (_selectedDateElement == DateElement.Day ? DateElement.None : _selectedDateElement);
				OnPropertyChanged(nameof(IsDayChecked));
				OnPropertyChanged(nameof(IsMonthChecked));
				OnPropertyChanged(nameof(IsYearChecked));
			}
		}

		/// <summary>
		/// Same single-field selection rule as IsDayChecked, applied to Month.
		/// </summary>
		public bool IsMonthChecked
		{
			get => _selectedDateElement == DateElement.Month;
			set
			{
				OnPropertyChanging(nameof(IsMonthChecked));
				OnPropertyChanging(nameof(IsDayChecked));
				OnPropertyChanging(nameof(IsYearChecked));
				_selectedDateElement = value ? DateElement.Month : (_selectedDateElement == DateElement.Month ? DateElement.None : _selectedDateElement);
				OnPropertyChanged(nameof(IsMonthChecked));
				OnPropertyChanged(nameof(IsDayChecked));
				OnPropertyChanged(nameof(IsYearChecked));
			}
		}

		/// <summary>
		/// Same single-field selection rule as IsDayChecked, applied to Year.
		/// </summary>
		public bool IsYearChecked
		{
			get => _selectedDateElement == DateElement.Year;
			set
			{
				OnPropertyChanging(nameof(IsYearChecked));
				OnPropertyChanging(nameof(IsDayChecked));
				OnPropertyChanging(nameof(IsMonthChecked));
				_selectedDateElement = value ? DateElement.Year : (_selectedDateElement == DateElement.Year ? DateElement.None : _selectedDateElement);
				OnPropertyChanged(nameof(IsYearChecked));
				OnPropertyChanged(nameof(IsDayChecked));
				OnPropertyChanged(nameof(IsMonthChecked));
			}
		}

		/// <summary>
		/// Changed only through UpdateDates. KeyEnter writes this value into date pickers and empty
		/// text boxes.
		/// </summary>
		public DateTime SelectedDate { get; private set; }

		/// <summary>
		/// Every assignment writes the name to settings and saves, including the assignment made by
		/// OnLoad. Theme.ToString() reads the field that was just assigned.
		/// </summary>
		public ColorTheme Theme
		{
			get => _theme;
			private set
			{
				_theme = value;
				_settings.TenKeyColorTheme = Theme.ToString();
				_settings.Save();
				OnPropertyChanged(nameof(Theme));
			}
		}

		public void OnLoad()
		{
			// A missing or unrecognised stored name falls back to Light. Enum.TryParse also
			// accepts numeric strings.
			if (!Enum.TryParse(_settings.TenKeyColorTheme, out ColorTheme theme))
			{
				// Default to light
				SetTheme(ColorTheme.Light);
			}
			else
			{
				SetTheme(theme);
			}
		}

		/// <summary>
		/// SharpHook injects the key at the operating-system level, so it reaches whichever window
		/// and control hold focus, not a chosen WPF element.
		/// </summary>
		public void SendKeyboardEventToCurrentFocus(KeyCode inputKey)
		{
			_inputSimulator.Value.SimulateKeyPress(inputKey);
		}

		/// <summary>
		/// Theme is assigned first, so the choice is saved before any brush changes. A value
		/// outside the four themes throws after that save has already happened.
		/// </summary>
		public void SetTheme(ColorTheme theme)
		{
			Theme = theme;

			switch (theme)
			{
				case ColorTheme.DarkLight:
				case ColorTheme.Dark:
					// Hex strings become colours, and the cache is asked for a brush for each.
					// ControlButtonBrush1/2 are Color properties, so they bypass the cache.
					NumPadButtonBrush1 = BrushCache.Get("42414A".GetColorFromHexString());
					NumPadButtonBrush2 = BrushCache.Get("474A4F".GetColorFromHexString());
					ControlButtonBrush1 = "312C39".GetColorFromHexString();
					ControlButtonBrush2 = "312C39".GetColorFromHexString();
					Background = theme == ColorTheme.Dark ? Brushes.Black : BrushCache.Get("E5E6E8".GetColorFromHexString());
					TextColor = Brushes.White;
					SubTextColor = Brushes.WhiteSmoke;
					SubTextColor2 = theme == ColorTheme.Dark ? SubTextColor : BrushCache.Get("302F37".GetColorFromHexString());
					TextColorPressed = Brushes.Black;
					PressedBackground = Brushes.WhiteSmoke;
					HighlightColor = BrushCache.Get("006184".GetColorFromHexString());
					DimTextBrush = Brushes.Gainsboro;
					DimTextBrush2 = theme == ColorTheme.Dark ? DimTextBrush : BrushCache.Get("45444C".GetColorFromHexString());
					ButtonBorderThickness = 0;
					NumPadButtonBorderBrush = Brushes.Transparent;
					break;
				case ColorTheme.LightDark:
				case ColorTheme.Light:
					NumPadButtonBrush1 = BrushCache.Get("FCFCFC".GetColorFromHexString());
					NumPadButtonBrush2 = Brushes.GhostWhite;
					ControlButtonBrush1 = "D4D5D8".GetColorFromHexString();
					ControlButtonBrush2 = "C2C5CA".GetColorFromHexString();
					Background = theme == ColorTheme.Light ? BrushCache.Get("E5E6E8".GetColorFromHexString()) : BrushCache.Get("101010".GetColorFromHexString());
					TextColor = BrushCache.Get("101010".GetColorFromHexString());
					SubTextColor = BrushCache.Get("302F37".GetColorFromHexString());
					SubTextColor2 = theme == ColorTheme.Light ? SubTextColor : Brushes.WhiteSmoke;
					TextColorPressed = Brushes.White;
					PressedBackground = BrushCache.Get("101010".GetColorFromHexString());
					HighlightColor = BrushCache.Get("5790C5".GetColorFromHexString());
					DimTextBrush = BrushCache.Get("45444C".GetColorFromHexString());
					DimTextBrush2 = theme == ColorTheme.Light ? DimTextBrush : Brushes.Gainsboro;
					// Light-based themes draw a 1-pixel border with a visible brush around number
					// buttons. Dark-based themes use no border and a transparent brush.
					ButtonBorderThickness = 1;
					NumPadButtonBorderBrush = BrushCache.Get("B8BCC2".GetColorFromHexString());
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(theme));
			}
		}

		/// <summary>
		/// Only the most recent window is kept. Close hides that one.
		/// </summary>
		public void AttachToWindow(IFloatingTenKey floatingTenKey)
		{
			_floatingTenKey = floatingTenKey;
		}

		/// <summary>
		/// Freezing makes the brush immutable and shareable across threads, which lets one cached
		/// instance serve every binding that uses it.
		/// </summary>
		private static Brush Construct(Color color)
		{
			var brush = new SolidColorBrush(color);
			brush.Freeze();
			return brush;
		}

		/// <summary>
		/// Each neighbour comes from DateTime arithmetic, and AddMonths clamps to month end. From
		/// 31 March in a leap year, the previous month is February (29 February) and the next day
		/// is "01". Day and month are padded to two digits, and names come from the current UI
		/// culture.
		/// </summary>
		public void UpdateDates(DateTime selectedDate)
		{
			// Changes under one second are ignored, so repeated focus events with the same date
			// neither log nor re-raise a dozen property changes.
			if (Math.Abs((selectedDate - SelectedDate).TotalSeconds) < 1)
			{
				return;
			}

			Logger.LogDebug("Updating date from {FromDate} to {ToDate}", SelectedDate, selectedDate);

			SelectedDate = selectedDate;
			// Example: from 1 January, PreviousDay is "31", PreviousMonthNumber is "12", and
			// PreviousYear is one less than Year.
			PreviousDay = selectedDate.AddDays(-1).Day.ToString("00", CultureInfo.CurrentUICulture);
			PreviousDayOfWeek = CultureInfo.CurrentUICulture.DateTimeFormat.GetDayName(selectedDate.AddDays(-1).DayOfWeek);
			PreviousMonthNumber = selectedDate.AddMonths(-1).Month.ToString("00", CultureInfo.CurrentUICulture);
			PreviousMonthName = CultureInfo.CurrentUICulture.DateTimeFormat.GetMonthName(selectedDate.AddMonths(-1).Month);
			PreviousYear = selectedDate.AddYears(-1).Year.ToString(CultureInfo.CurrentUICulture);
			Day = selectedDate.Day.ToString("00", CultureInfo.CurrentUICulture);
			DayOfWeek = CultureInfo.CurrentUICulture.DateTimeFormat.GetDayName(selectedDate.DayOfWeek);
			MonthNumber = selectedDate.Month.ToString("00", CultureInfo.CurrentUICulture);
			MonthName = CultureInfo.CurrentUICulture.DateTimeFormat.GetMonthName(selectedDate.Month);
			Year = selectedDate.Year.ToString(CultureInfo.CurrentUICulture);
			NextDay = selectedDate.AddDays(1).Day.ToString("00", CultureInfo.CurrentUICulture);
			NextDayOfWeek = CultureInfo.CurrentUICulture.DateTimeFormat.GetDayName(selectedDate.AddDays(1).DayOfWeek);
			NextMonthNumber = selectedDate.AddMonths(1).Month.ToString("00", CultureInfo.CurrentUICulture);
			NextMonthName = CultureInfo.CurrentUICulture.DateTimeFormat.GetMonthName(selectedDate.AddMonths(1).Month);
			NextYear = selectedDate.AddYears(1).Year.ToString(CultureInfo.CurrentUICulture);
		}

		private bool CanChangeKeyboardType()
		{
			// The command is disabled while the pick-list selector is visible.
			return ShowListSelector == false;
		}

		[RelayCommand(CanExecute = nameof(CanChangeKeyboardType))]
		private void ChangeKeyboardType()
		{
			// In decimal mode this button acts as the decimal key. Otherwise it toggles the date
			// selector, and turning that on clears the other modes through
			// OnShowDateSelectorChanged.
			if (ShowDecimalKey)
			{
				KeyDecimal();
				return;
			}

			if (ShowListSelector)
			{
				ShowPickListSelector();
				return;
			}

			ShowDateSelector = !ShowDateSelector;
		}

		[RelayCommand]
		private void Clear()
		{
			// Acts directly on the WPF focused element rather than through simulated keys. A
			// TextBox is emptied, a ComboBox loses its selection, and any other control is left
			// alone.
			if (Keyboard.FocusedElement is TextBox textBox)
			{
				textBox.Clear();
			}
			else if (Keyboard.FocusedElement is ComboBox focusedCombo)
			{
				focusedCombo.SelectedItem = null;
			}
		}

		[RelayCommand]
		private void Close()
		{
			_floatingTenKey?.Hide();
		}

		/// <summary>
		/// Climbs the logical Parent and switches to TemplatedParent only when Parent is null, so
		/// it can leave a control template, such as a ComboBox's inner text box. Matching is by
		/// exact type, so subclasses of T are not found. It returns null at the root or at a
		/// non-FrameworkElement ancestor.
		/// </summary>
		private T? FindParent<T>(FrameworkElement? view) where T : FrameworkElement
		{
			var type = typeof(T);
			while (true)
			{
				if (view is null)
				{
					return null;
				}

				if (view.GetType() == type)
				{
					return (T)view;
				}

				if (view.Parent is null && view.TemplatedParent is not null)
				{
					view = view.TemplatedParent as FrameworkElement;
				}
				else
				{
					view = view.Parent as FrameworkElement;
				}
			}
		}

		private void InvalidateListItems()
		{
			// A null or empty list clears all three shown items.
			if (_pickListValues?.Count is null or 0)
			{
				CurrentListItem = null;
				PreviousListItem = NextListItem = null;
				return;
			}

			CurrentListItem = _pickListValues[_pickListIndex];
			// Neighbours wrap around. For [A, B, C], index 0 shows C, A, B and index 2 shows B, C,
			// A. A one-item list shows the same item three times.
			if (_pickListIndex == 0)
			{
				PreviousListItem = _pickListValues.Last();
			}
			else if (_pickListIndex - 1 >= 0)
			{
				PreviousListItem = _pickListValues[_pickListIndex - 1];
			}

			if (_pickListIndex + 1 >= _pickListValues.Count)
			{
				NextListItem = _pickListValues.FirstOrDefault();
			}
			else
			{
				NextListItem = _pickListValues[_pickListIndex + 1];
			}
		}

		[RelayCommand]
		private void KeyBackSpace()
		{
			SendKeyboardEventToCurrentFocus(KeyCode.VcBackspace);
		}

		[RelayCommand]
		private void KeyDecimal()
		{
			if (ShowDecimalKey)
			{
				// Decimal mode types the culture's separator as text, so a comma culture gets ",".
				// Otherwise the numpad decimal key is sent, and its character is left to the
				// receiving system.
				_inputSimulator.Value.SimulateTextEntry(CultureInfo.CurrentUICulture.NumberFormat.NumberDecimalSeparator);
			}
			else
			{
				SendKeyboardEventToCurrentFocus(KeyCode.VcNumPadDecimal);
			}
		}

		[RelayCommand]
		private void KeyDown()
		{
			// In list mode the down arrow moves the selection instead of sending a key.
			if (ShowListSelector)
			{
				MoveNextList();
			}
			else
			{
				SendKeyboardEventToCurrentFocus(KeyCode.VcDown);
			}
		}

		[RelayCommand]
		private void KeyEight()
		{
			SendKeyboardEventToCurrentFocus(KeyCode.VcNumPad8);
		}

		[RelayCommand]
		[Localizable(false)]
		private void KeyEnter()
		{
			// List mode comes first. It fills a focused trait editor's StringValue, or the text of
			// an editable ComboBox that doesn't already show the item. Once the combo shows it,
			// control falls through, so a second press confirms with Enter.
			if (ShowListSelector)
			{
				if (Keyboard.FocusedElement is FrameworkElement fe)
				{
					if (fe.DataContext is ITraitEditor textTraitEditor)
					{
						textTraitEditor.StringValue = CurrentListItem;
						return;
					}

					if (FindParent<ComboBox>(fe) is { } combo && combo.IsEditable && combo.Text != CurrentListItem)
					{
						combo.Text = CurrentListItem;
						return;
					}
				}
			}

			if (ShowDateSelector)
			{
				// A DatePicker holding focus itself gets SelectedDate written directly.
				var dp = Keyboard.FocusedElement as DatePicker;
				if (dp is not null)
				{
					dp.SetValue(DatePicker.SelectedDateProperty, SelectedDate);
					return;
				}

				// Whichever branch returns, and also when nothing matches and control reaches the
				// final Enter, the finally block resets the selector to today and redraws the
				// picker, so the next entry starts from today.
				try
				{
					// For a picker's inner text box, the visual tree is walked up to the owning
					// DatePicker. The first press sets the date, and a press when the picker
					// already holds SelectedDate sends a real Enter.
					if (Keyboard.FocusedElement is DatePickerTextBox textBox)
					{
						DependencyObject? o = textBox;
						while (o is not null && o is not DatePicker)
						{
							o = VisualTreeHelper.GetParent(o);
						}
						if (o is not null)
						{
							dp = (DatePicker)o;
							if (dp.SelectedDate != SelectedDate)
							{
								dp.SetValue(DatePicker.SelectedDateProperty, SelectedDate);
								return;
							}
							else
							{
								_inputSimulator.Value.SimulateKeyPress(KeyCode.VcEnter);
								return;
							}
						}
					}

					var tb = Keyboard.FocusedElement as TextBox;
					// Runs when no TextBox is focused or the focused TextBox is empty. Non-empty
					// text boxes fall through to a plain Enter.
					if (tb == null || string.IsNullOrEmpty(tb.Text))
					{
						if (tb?.DataContext is ITraitEditor)
						{
							var traitData = tb.DataContext as TraitDataViewModel;
							// Only a trait editor that is also a TraitDataViewModel with Length
							// under 10 gets Enter instead, because the formatted date below is ten
							// characters long.
							if (traitData?.Length < 10)
							{
								SendKeyboardEventToCurrentFocus(KeyCode.VcEnter);
								return;
							}
						}

						// In a custom format, "/" becomes the culture's date separator, so a
						// culture that uses "." types something like 03.15 followed by the year.
						_inputSimulator.Value.SimulateTextEntry(SelectedDate.ToString("MM/dd/yyyy", CultureInfo.CurrentUICulture));
						return;
					}
				}
				finally
				{
					UpdateDates(DateTime.Today);
					dp?.InvalidateVisual();
				}
			}

			SendKeyboardEventToCurrentFocus(KeyCode.VcEnter);
		}

		[RelayCommand]
		private void KeyFive()
		{
			SendKeyboardEventToCurrentFocus(KeyCode.VcNumPad5);
		}

		[RelayCommand]
		private void KeyFour()
		{
			SendKeyboardEventToCurrentFocus(KeyCode.VcNumPad4);
		}

		[RelayCommand]
		private void KeyFunction(int function)
		{
			// 1–10 map to F1–F10, and any other number, 0 and 11 included, sends F1.
			KeyCode key = function switch
			{
				1 => KeyCode.VcF1,
				2 => KeyCode.VcF2,
				3 => KeyCode.VcF3,
				4 => KeyCode.VcF4,
				5 => KeyCode.VcF5,
				6 => KeyCode.VcF6,
				7 => KeyCode.VcF7,
				8 => KeyCode.VcF8,
				9 => KeyCode.VcF9,
				10 => KeyCode.VcF10,
				_ => KeyCode.VcF1
			};
			SendKeyboardEventToCurrentFocus(key);
		}

		[RelayCommand]
		private void KeyLeft()
		{
			SendKeyboardEventToCurrentFocus(KeyCode.VcLeft);
		}

		[RelayCommand]
		private void KeyNine()
		{
			SendKeyboardEventToCurrentFocus(KeyCode.VcNumPad9);
		}

		[RelayCommand]
		private void KeyOne()
		{
			SendKeyboardEventToCurrentFocus(KeyCode.VcNumPad1);
		}

		[RelayCommand]
		private void KeyRight()
		{
			SendKeyboardEventToCurrentFocus(KeyCode.VcRight);
		}

		[RelayCommand]
		private void KeySeven()
		{
			SendKeyboardEventToCurrentFocus(KeyCode.VcNumPad7);
		}

		[RelayCommand]
		private void KeySix()
		{
			SendKeyboardEventToCurrentFocus(KeyCode.VcNumPad6);
		}

		[RelayCommand]
		private void KeyThree()
		{
			SendKeyboardEventToCurrentFocus(KeyCode.VcNumPad3);
		}

		[RelayCommand]
		private void KeyTwo()
		{
			SendKeyboardEventToCurrentFocus(KeyCode.VcNumPad2);
		}

		[RelayCommand]
		private void KeyUp()
		{
			// In list mode the up arrow steps back through the list instead of sending a key.
			if (ShowListSelector)
			{
				MovePreviousList();
			}
			else
			{
				SendKeyboardEventToCurrentFocus(KeyCode.VcUp);
			}
		}

		[RelayCommand]
		private void KeyZero()
		{
			// In list mode, zero opens the drop-down of the focused ComboBox, or of the ComboBox
			// that contains the focused element.
			if (ShowListSelector)
			{
				var combo = Keyboard.FocusedElement as ComboBox;
				if (combo is null)
				{
					if (Keyboard.FocusedElement is FrameworkElement fe)
					{
						combo = FindParent<ComboBox>(fe);
					}
				}

				if (combo is not null)
				{
					combo.IsDropDownOpen = true;
				}
			}
			else if (ShowDateSelector)
			{
				// Compares only day, month and year. If the selector is already on today, zero
				// acts as Enter. Otherwise it jumps to today, so pressing zero twice enters
				// today's date.
				if (SelectedDate.Day == DateTime.Now.Day && SelectedDate.Month == DateTime.Now.Month && SelectedDate.Year == DateTime.Now.Year)
				{
					KeyEnter();
				}
				else
				{
					UpdateDates(DateTime.Now);
				}
			}
			else
			{
				SendKeyboardEventToCurrentFocus(KeyCode.VcNumPad0);
			}
		}

		[RelayCommand]
		private void MoveNextDay()
		{
			// The Move* date commands all go through UpdateDates. Month and year steps clamp the
			// day: 31 January plus one month gives the end of February, and stepping back gives 28
			// or 29 January, not 31.
			UpdateDates(SelectedDate.AddDays(1));
		}

		//When pickListValues exist
		[RelayCommand]
		private void MoveNextList()
		{
			if (_pickListValues.Count > 0)
			{
				// Wraps to the start: with 3 items, index 2 becomes 0.
				_pickListIndex = (_pickListIndex + 1) % _pickListValues.Count;
			}
			InvalidateListItems();
		}

		[RelayCommand]
		private void MoveNextMonth()
		{
			UpdateDates(SelectedDate.AddMonths(1));
		}

		[RelayCommand]
		private void MoveNextYear()
		{
			UpdateDates(SelectedDate.AddYears(1));
		}

		[RelayCommand]
		private void MovePreviousDay()
		{
			UpdateDates(SelectedDate.AddDays(-1));
		}

		//When pickListValues exist
		[RelayCommand]
		private void MovePreviousList()
		{
			if (_pickListValues.Count > 0)
			{
				// PositiveModulo is used instead of %, because C# % keeps the dividend's sign and
				// -1 % 3 is -1.
				_pickListIndex = (int)CustomMath.PositiveModulo(_pickListIndex - 1, _pickListValues.Count);
			}
			InvalidateListItems();
		}

		[RelayCommand]
		private void MovePreviousMonth()
		{
			UpdateDates(SelectedDate.AddMonths(-1));
		}

		[RelayCommand]
		private void MovePreviousYear()
		{
			UpdateDates(SelectedDate.AddYears(-1));
		}

		private void OnCurrentEditorChanged(object? sender, CurrentEditorChangedEventArgs e)
		{
			// A null editor leaves every mode unchanged. Otherwise the date selector shows only
			// for DateTime traits, seeded with the stored value, or the current time when the
			// value is unset.
			if (e.Current is not null)
			{
				ShowDateSelector = e.Current.ViewModel.Trait.DataType == ELBELIA.Alta.Map.DataType.DateTime;
				if (ShowDateSelector)
				{
					if (e.Current.ViewModel.TraitData is DateTimeTraitData dateData)
					{
						UpdateDates(dateData.DateValue ?? DateTime.Now);
					}
				}
			}
		}

		/// <summary>
		/// For each focus change, date controls (including calendar day buttons) turn date mode on
		/// and seed it. Typed text is parsed with the UI culture first, then the picker's
		/// SelectedDate is tried, and otherwise the current time is used. Any other focus turns
		/// date mode off and may enable list or decimal mode.
		/// </summary>
		private void OnKeyboardFocusedChanged(object sender, KeyboardFocusChangedEventArgs e)
		{
			//DatePicker can be in TextBox mode or on Calendar mode
			//  When state changes, the previous is lost, so we'll manually open a 10key numpad for convenience
			//  Once we're in calendar mode - focus gets lost very quickly, so we'll keep 'open' the 10key when calendar controls are focused.
			//  Currently a bit hacky and can be improved a bit but interactions with 10key seem to be working well enough

			if (e.NewFocus is DatePicker or DatePickerTextBox or CalendarDayButton or System.Windows.Controls.Calendar)
			{
				ShowDateSelector = true;

				if (e.NewFocus as DatePickerTextBox is { } dateText && !string.IsNullOrEmpty(dateText.Text)
					&& DateTime.TryParse(dateText.Text, CultureInfo.CurrentUICulture, DateTimeStyles.None, out var typedDate))
				{
					UpdateDates(typedDate);
				}
				else if (e.NewFocus as DatePicker is { } datePick && datePick.SelectedDate is { } dateVal)
				{
					UpdateDates(dateVal);
				}
				else
				{
					UpdateDates(DateTime.Now);
				}

				return;
			}
			else
			{
				ShowDateSelector = false;
			}

			// Focus on something other than a FrameworkElement leaves the list and decimal modes
			// as they were.
			if (e.NewFocus is not FrameworkElement fElement) return;
			if (fElement.DataContext is not null)
			{
				if (fElement.DataContext is ITraitEditor editor)
				{
					if (editor.Trait is not null)
					{
						if (editor.Trait.IsPickList)
						{
							_pickListValues = editor.Trait.PickListValues;
							if(editor.StringValue is not null)
							{
								// IndexOf uses exact, case-sensitive matching. A value not in the
								// list starts at index 0, while a null StringValue keeps the
								// previous index for ShowPickListSelector to clamp.
								_pickListIndex = _pickListValues.IndexOf(editor.StringValue);
								if (_pickListIndex < 0)
								{
									_pickListIndex = 0;
								}
							}
							ShowPickListSelector();
						}
						else
						{
							ShowListSelector = false;
						}
					}
					// Evaluated for every trait editor, including pick lists, and true only for
					// Float traits.
					ShowDecimalKey = editor.Trait?.DataType == ELBELIA.Alta.Map.DataType.Float;
				}
			}
			else if (fElement is ComboBox comboBox && comboBox.ItemsSource != null)
			{
				// This branch is reached only when the element has no DataContext. Non-string
				// items are dropped, so a ComboBox of objects yields an empty list and no
				// selector. The index is not reset here.
				_pickListValues = comboBox.ItemsSource.OfType<string>().ToList();
				if (_pickListValues.Count > 0)
				{
					ShowPickListSelector();
				}
			}
		}

		[RelayCommand]
		private void SelectListItem()
		{
			// Shares KeyEnter's behaviour, so choosing an item and pressing Enter do the same
			// thing.
			KeyEnter();
		}

		/// <summary>
		/// Turning the date selector on clears the list selector and decimal key. The resulting
		/// false notification for the list selector does nothing, so the two hooks don't loop.
		/// </summary>
		partial void OnShowDateSelectorChanged(bool value)
		{
			if (value)
			{
				ShowDecimalKey = false;
				ShowListSelector = false;
			}
		}

		/// <summary>
		/// Turning the list selector on clears the date selector. Turning either selector off
		/// changes no other mode.
		/// </summary>
		partial void OnShowListSelectorChanged(bool value)
		{
			if (value)
			{
				ShowDateSelector = false;
			}
		}

		private void ShowPickListSelector()
		{
			if (_pickListValues is null)
			{
				ShowListSelector = false;
				return;
			}

			// An index left over from a longer list is reset, for example index 5 when the new
			// list has 3 items. An empty list also resets to 0, clears the items, and still shows
			// the selector.
			if (_pickListIndex < 0 || _pickListIndex >= _pickListValues.Count)
			{
				_pickListIndex = 0;
			}
			InvalidateListItems();
			ShowListSelector = true;
		}

		[RelayCommand]
		private void ToggleTheme()
		{
			// Each step goes through SetTheme, so every toggle is saved to settings.
			var newTheme = Theme switch
			{
				ColorTheme.Dark => ColorTheme.Light,
				ColorTheme.Light => ColorTheme.LightDark,
				ColorTheme.LightDark => ColorTheme.DarkLight,
				ColorTheme.DarkLight => ColorTheme.Dark,
				_ => throw new ArgumentOutOfRangeException()
			};

			SetTheme(newTheme);
		}
	}
}
