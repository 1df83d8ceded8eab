/*
 * Tests the MVVM layer, mostly through TestHost. The tests cover screen messages shown and hidden
 * with their view models, back navigation, view lookup by name, wizard steps, toast and blocking
 * notifications with priorities, progress splitting, and attribute validation. Tests that use a
 * host wrap it in await using, so the host is disposed even when an assertion throws. The helper
 * types declared here are minimal subclasses that give fixed answers or expose a step load.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Mvvm.ViewModel.Validation;

namespace DorneBex.Mvvm.Tests;

public class ScreenNavigationTests
{
    [Fact]
    public async Task ScreenMessageThroughHubIsShownWithLocatedViewModelAndHidden()
    {
        // The registration pairs SampleScreenViewModel with TestView, which is what
        // Presenter.Content is expected to hold after Show.
        await using var host = new TestHost(views => views.Register<SampleScreenViewModel, TestView>());
        var message = new SampleScreenMessage();

        await message.Show();

        Assert.Same(message, host.ViewHost.CurrentScreen);
        Assert.True(message.IsShowing);
        var viewModel = Assert.IsType<SampleScreenViewModel>(message.ViewModel);
        Assert.Same(viewModel, Assert.IsType<TestView>(host.Presenter.Content).ViewModel);

        await message.Hide();

        Assert.Null(host.ViewHost.CurrentScreen);
        Assert.Null(host.Presenter.Content);
        Assert.True(message.HasBeenHidden);
        // A None-context view model is disposed with its screen.
        Assert.True(viewModel.IsDisposed);
    }

    [Fact]
    public async Task BackNavigationReturnsToCoveredScreen()
    {
        await using var host = new TestHost(views => views.Register<SampleScreenViewModel, TestView>());
        var first = new SampleScreenMessage();
        var second = new OtherScreenMessage();
        await first.Show();
        // The second screen covers the first, making the view stack two deep.
        await second.Show();
        Assert.Equal(2, host.ViewHost.ViewStackCount);

        // GoBack hides the top screen and returns true; once only the first screen is left, a
        // further GoBack returns false.
        Assert.True(await host.ViewHost.GoBack());

        Assert.Same(first, host.ViewHost.CurrentScreen);
        Assert.True(second.HasBeenHidden);
        Assert.Same(first.ViewModel, Assert.IsType<TestView>(host.Presenter.Content).ViewModel);
        Assert.False(await host.ViewHost.GoBack());
    }

    [Fact]
    public void ViewIsFoundByNameWhenItsViewModelIsDeclaredFirst()
    {
        // A fresh factory with nothing registered, so the view must be found from the view model's
        // name alone.
        var views = new ViewFactory(Microsoft.Extensions.Logging.Abstractions.NullLogger<ViewFactory>.Instance);

        Assert.IsType<LookupSampleView>(views.GetViewForViewModel<LookupSampleViewModel>());
    }

    [Fact]
    public async Task LoadedWizardStepEnablesOkAndAClearedStepDoesNotBreakDispose()
    {
        var wizard = new SampleWizardViewModel();
        var okChanged = false;
        // Subscribed before Load, so a CanExecuteChanged raised while the step loads is caught.
        wizard.OkCommand.CanExecuteChanged += (_, _) => okChanged = true;
        var step = new SampleWizardStep();

        await wizard.Load(step);

        Assert.True(okChanged);
        Assert.True(wizard.OkCommand.CanExecute(null));

        // CurrentStep is cleared before Dispose; disposal must still reach the step loaded earlier
        // without failing on the null current step.
        wizard.CurrentStep = null;
        wizard.Dispose();

        Assert.True(step.IsDisposed);
    }
}

// Declared before its view, so a name search over the assembly meets the view model first.
public sealed class LookupSampleViewModel : ViewModelBase
{
}

/// <summary>
/// Only stores the view model it is bound to, so the lookup can be checked by type alone.
/// </summary>
public sealed class LookupSampleView : IView
{
    public IViewModel ViewModel { get; private set; } = null!;

    public void BindViewModel(IViewModel viewModel) => ViewModel = viewModel;
}

/// <summary>
/// Always allows OK and creates a TestView, so whether OK can run depends only on the step being
/// loaded.
/// </summary>
public sealed class SampleWizardStep : WizardStep
{
    protected override bool CanSelectOk() => true;

    protected override Task<IView?> CreateView() => Task.FromResult<IView?>(new TestView());
}

public sealed class SampleWizardViewModel : WizardViewModel<SampleScreenMessage, SampleWizardStep>
{
    /// <summary>
    /// Forwards to LoadStep so the test can load a step from outside the wizard.
    /// </summary>
    public Task Load(SampleWizardStep step) => LoadStep(step);
}

public class NotificationTests
{
    [Fact]
    public async Task ToastReachesHubSubscriber()
    {
        ToastNotification? received = null;
        EventHandler<NotificationEventArgs<ToastNotification>> handler = (_, e) => received = e.Notification;
        // The hub event is static, so the handler is removed in finally; otherwise it would keep
        // catching toasts raised by other tests.
        NotificationHub.ToastNotificationRequest += handler;
        try
        {
            // ShowWarning returns the notification it raised, and the subscriber must have
            // received that same instance.
            var toast = await ToastNotification.ShowWarning("Disk almost full", "Storage");

            Assert.Same(toast, received);
            Assert.Equal(NotificationSeverity.Warning, received!.Severity);
        }
        finally
        {
            NotificationHub.ToastNotificationRequest -= handler;
        }
    }

    [Fact]
    public async Task BlockingNotificationIsShownAndItsActionAnswers()
    {
        await using var host = new TestHost();
        var answered = false;

        // ForAction binds the lambda to a button captioned "Delete", which the view model exposes
        // as Button1Action.
        var notification = await BlockingUserNotification.ShowNormal("Delete the map?", "Maps",
            NotificationAction.ForAction(() => answered = true, "Delete"));

        Assert.True(host.ViewHost.IsNotificationVisible);
        var viewModel = Assert.IsType<UserNotificationViewModel>(Assert.IsType<TestView>(host.Presenter.NotificationContent).ViewModel);
        Assert.Equal("Delete the map?", viewModel.Message);
        Assert.Equal("Delete", viewModel.Button1Action.Caption);

        // Running the button calls the action, completes the awaited notification with true and
        // hides the notification view.
        await viewModel.Button1Action.ExecuteAsync(null);

        Assert.True(answered);
        Assert.True(await notification);
        Assert.False(host.ViewHost.IsNotificationVisible);
        Assert.Null(host.Presenter.NotificationContent);
    }

    [Fact]
    public async Task HigherPriorityNotificationPreemptsAndTheOtherReturns()
    {
        await using var host = new TestHost();
        // Both notifications use the same host, and the higher priority one takes over the single
        // notification view model.
        var low = await BlockingUserNotification.ShowNormal("Low", "c", NotificationPriority.Low);
        var high = await BlockingUserNotification.ShowNormal("High", "c", NotificationPriority.High);
        var viewModel = (UserNotificationViewModel)((TestView)host.Presenter.NotificationContent!).ViewModel;
        Assert.Equal("High", viewModel.Message);

        // Dismissing High brings Low back into the same view model, read through the reference
        // taken earlier.
        high.Dismiss();

        Assert.Equal("Low", viewModel.Message);
        low.Dismiss();
        Assert.False(host.ViewHost.IsNotificationVisible);
    }

    [Fact]
    public async Task TickedCheckBoxSurvivesAChangeOfTheVisibleNotification()
    {
        await using var host = new TestHost();
        var notification = new UserNotification("Sync", "c", NotificationSeverity.Normal, NotificationPriority.Normal, "Don't ask again");
        await notification.Show();
        var viewModel = (UserNotificationViewModel)((TestView)host.Presenter.NotificationContent!).ViewModel;

        // The box is ticked on the view model; the notification is then marked as processing and
        // dismissed, and its own CheckBoxIsChecked must still read true.
        viewModel.CheckBoxIsChecked = true;
        notification.Processing = true;
        notification.Dismiss();

        Assert.True(notification.CheckBoxIsChecked);
    }

    [Fact]
    public async Task TickedCheckBoxSurvivesPreemption()
    {
        await using var host = new TestHost();
        var low = new UserNotification("Low", "c", NotificationSeverity.Normal, NotificationPriority.Low, "Don't ask again");
        await low.Show();
        var viewModel = (UserNotificationViewModel)((TestView)host.Presenter.NotificationContent!).ViewModel;

        // The High notification takes over the view while Low waits and is dismissed at once, so
        // Low's tick must outlast being covered and shown again.
        viewModel.CheckBoxIsChecked = true;
        (await BlockingUserNotification.ShowNormal("High", "c", NotificationPriority.High)).Dismiss();
        low.Dismiss();

        Assert.True(low.CheckBoxIsChecked);
    }
}

public class ProgressTests
{
    [Fact]
    public async Task SplitProgressReportsCombinedFractionToShownProgressViewModel()
    {
        await using var host = new TestHost(views => views.Register<ProgressViewModel, TestView>());
        // ShowAsync returns a message that is already the current screen.
        var message = await ProgressMessage.ShowAsync("Importing");
        Assert.Same(message, host.ViewHost.CurrentScreen);
        var viewModel = message.ViewModel!;

        // The splitter shares the message's progress by weight: Split() counts 1 and Split(3)
        // counts 3, so the parts cover 25% and 75%. Completing the first gives 25; half of the
        // second adds 37.5, giving 62.5, which is reported as 62.
        using (var splitter = new ProgressSplitter(message))
        {
            var first = splitter.Split();
            var second = splitter.Split(3);
            first.UpdateProgress(Progress.Complete);
            Assert.Equal(25, viewModel.Progress.ProgressPercentage);

            second.UpdateProgress(Progress.FromPercentage(50));
            Assert.Equal(62, viewModel.Progress.ProgressPercentage);

            second.UpdateStatus("Reading plots");
            Assert.Equal("Reading plots", viewModel.Status);
        }

        // Disposing the splitter completes the progress and clears the status.
        Assert.Equal(100, viewModel.Progress.ProgressPercentage);
        Assert.Equal(string.Empty, viewModel.Status);
        // A weight of zero is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => new ProgressSplitter(message).Split(0));
        await message.Hide();
    }
}

public partial class ValidatedViewModel : ViewModelBase
{
    [ObservableProperty, NotifyDataErrorInfo, Required]
    private string? _name;

    [ObservableProperty, NotifyDataErrorInfo, Range(1, 10)]
    private int _count = 1;

    /// <summary>
    /// Minimum has no validation attribute of its own; the GreaterThan rule on Maximum reads it by
    /// name.
    /// </summary>
    [ObservableProperty]
    private int _minimum = 5;

    /// <summary>
    /// ErrorMethodName routes the message to GetMaximumError, giving text such as "Maximum must
    /// exceed 5".
    /// </summary>
    [ObservableProperty, NotifyDataErrorInfo, GreaterThan(nameof(Minimum), ErrorMethodName = nameof(GetMaximumError))]
    private int _maximum = 6;

    [ObservableProperty]
    private string _password = "secret";

    /// <summary>
    /// Confirmation must equal Password; both start with the same text, so only Name fails at
    /// first.
    /// </summary>
    [ObservableProperty, NotifyDataErrorInfo, EqualTo(nameof(Password))]
    private string _confirmation = "secret";

    [ObservableProperty, NotifyDataErrorInfo, FileName]
    private string _fileName = "map.csv";

    /// <summary>
    /// ValidateAllProperties runs every property's validation attributes, including those of
    /// properties that were never set.
    /// </summary>
    public void Validate() => ValidateAllProperties();

    /// <summary>
    /// name is the property being validated; Minimum is read when the message is built, so the
    /// message shows its current value.
    /// </summary>
    private string GetMaximumError(string name) => $"{name} must exceed {Minimum}";
}

public partial class ErrorMethodViewModel(string label) : ViewModelBase
{
    [ObservableProperty, NotifyDataErrorInfo, Required(ErrorMethodName = nameof(GetError))]
    private string? _name;

    /// <summary>
    /// _count starts at 0, outside 1 to 10, and _maximum at 0 is not greater than Count 0, so
    /// Validate reports all three properties.
    /// </summary>
    [ObservableProperty, NotifyDataErrorInfo, Range(1, 10, ErrorMethodName = nameof(GetError))]
    private int _count;

    [ObservableProperty, NotifyDataErrorInfo, GreaterThan(nameof(Count), ErrorMethodName = nameof(GetError))]
    private int _maximum;

    public void Validate() => ValidateAllProperties();

    /// <summary>
    /// The message uses the label of the instance being validated, so any text left over from an
    /// earlier instance would show.
    /// </summary>
    private string GetError(string name) => $"{name} fails in {label}";
}

public class ValidationTests
{
    [Fact]
    public void AttributesReportErrorsAndClearWhenFixed()
    {
        var viewModel = new ValidatedViewModel();
        // _name starts null and every other field starts valid, so a first Validate reports only
        // Name.
        viewModel.Validate();
        Assert.Equal([nameof(ValidatedViewModel.Name)], ErrorProperties(viewModel));

        viewModel.Name = "North field";
        // Each change breaks one rule: 11 is above 10, 5 is not greater than Minimum 5, and
        // "secrets" differs from Password.
        viewModel.Count = 11;
        viewModel.Maximum = 5;
        viewModel.Confirmation = "secrets";
        // "/" is not allowed in a file name on any platform.
        viewModel.FileName = "maps/north.csv";

        // ErrorProperties keeps the order of its fixed list, so the expected order does not depend
        // on when errors were raised.
        Assert.Equal(
            [nameof(ValidatedViewModel.Confirmation), nameof(ValidatedViewModel.Count), nameof(ValidatedViewModel.FileName), nameof(ValidatedViewModel.Maximum)],
            ErrorProperties(viewModel));
        Assert.Equal("Maximum must exceed 5", Assert.Single(viewModel.GetErrors(nameof(ValidatedViewModel.Maximum))).ErrorMessage);

        // Setting each property back to a passing value revalidates it, so HasErrors clears
        // without another Validate.
        viewModel.Count = 10;
        viewModel.Maximum = 6;
        viewModel.Confirmation = "secret";
        viewModel.FileName = "map.csv";

        Assert.False(viewModel.HasErrors);
    }

    [Fact]
    public void ComparisonConvertsComparandAndFailsOnNull()
    {
        // The comparand is 2: 2.5 passes, 2L fails because 2 is not greater than 2, and null fails
        // outright.
        var attribute = new GreaterThanAttribute(2);
        var context = new System.ComponentModel.DataAnnotations.ValidationContext(new object());

        Assert.Null(attribute.GetValidationResult(2.5, context));
        Assert.NotNull(attribute.GetValidationResult(2L, context));
        Assert.NotNull(attribute.GetValidationResult(null, context));
    }

    [Fact]
    public void ErrorMethodMessagesComeFromTheModelBeingValidated()
    {
        // A first instance is validated with the label "first", so a message kept from it would
        // name the wrong label.
        new ErrorMethodViewModel("first").Validate();
        var second = new ErrorMethodViewModel("second");

        second.Validate();

        Assert.Equal("Name fails in second", Assert.Single(second.GetErrors(nameof(ErrorMethodViewModel.Name))).ErrorMessage);
        Assert.Equal("Count fails in second", Assert.Single(second.GetErrors(nameof(ErrorMethodViewModel.Count))).ErrorMessage);
        Assert.Equal("Maximum fails in second", Assert.Single(second.GetErrors(nameof(ErrorMethodViewModel.Maximum))).ErrorMessage);
    }

    /// <summary>
    /// Filters a fixed list of property names down to those with errors, keeping the list's order.
    /// </summary>
    private static string[] ErrorProperties(ValidatedViewModel viewModel)
        => new[] { nameof(ValidatedViewModel.Confirmation), nameof(ValidatedViewModel.Count), nameof(ValidatedViewModel.FileName),
                nameof(ValidatedViewModel.Maximum), nameof(ValidatedViewModel.Name) }
            .Where(property => viewModel.GetErrors(property).Any()).ToArray();
}
