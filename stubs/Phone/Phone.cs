// Stand-in for the phone's app host (what the Android activity and Forms platform do for a
// running app): creates App, sends it start, shows MainPage, drives the page life cycle
// (platform enabled, Appearing/Disappearing, back button), shows alerts, action sheets, picker
// dialogs and popups, and carries out what a person does on the screen. Tests use it directly.
using System;
using System.Collections.Generic;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.Globalization;
using System.Linq;
using System.Threading;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace LanneRex.Phone
{
    /// <summary>An alert (DisplayAlert).</summary>
    public sealed class PhoneAlert
    {
        public string Title { get; internal set; }
        public string Message { get; internal set; }
        /// <summary>The accept button of a two-button alert, else null.</summary>
        public string Accept { get; internal set; }
        /// <summary>The cancel button (the only button of a one-button alert).</summary>
        public string Cancel { get; internal set; }
        internal Action<bool> Answer;
        public override string ToString() => $"{Title}: {Message}";
    }

    /// <summary>A command the phone could not carry out (no such element, wrong kind, ...).</summary>
    public sealed class PhoneException : Exception
    {
        public PhoneException(string message) : base(message) { }
    }

    public sealed class Phone : IDisposable
    {
        public const string DefaultWsUrl = "http://127.0.0.1:5080/portal/";
        public const string DefaultPayUrl = "http://127.0.0.1:5080";

        private readonly Screen _screen = new Screen();
        private readonly List<PhoneAlert> _alerts = new List<PhoneAlert>();
        private readonly List<string> _notices = new List<string>();
        private readonly HashSet<object> _hooked = new HashSet<object>(ReferenceEqualityComparer.Instance);
        private List<Page> _appeared = new List<Page>();
        private bool _reconciling, _again, _stopped;

        /// <summary>The phone started last (there is one at a time).</summary>
        public static Phone Current { get; private set; }

        public App App { get; private set; }

        public UiThread Ui => PhonePlatform.Ui;

        /// <summary>How long the UI queue must stay quiet to count as idle.</summary>
        public TimeSpan Settle { get; set; } = TimeSpan.FromMilliseconds(50);

        /// <summary>Longest wait for the UI to become idle after a command.</summary>
        public TimeSpan CommandTimeout { get; set; } = TimeSpan.FromSeconds(10);

        /// <summary>Raised (on the UI thread) when the app opens an address or file.</summary>
        public event Action<string> Opened;

        private Phone() { }

        /// <summary>
        /// Starts a fresh App on the phone (the platform is set up once per process). The phone
        /// started before, if any, is stopped first. clearData forgets saved preferences and
        /// secure storage (a fresh install); else saved credentials log in automatically.
        /// Sets LANNEREX_WS_URL and LANNEREX_PAY_URL to the local PortalServer when unset.
        /// </summary>
        public static Phone Start(bool clearData = false)
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LANNEREX_WS_URL")))
                Environment.SetEnvironmentVariable("LANNEREX_WS_URL", DefaultWsUrl);
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LANNEREX_PAY_URL")))
                Environment.SetEnvironmentVariable("LANNEREX_PAY_URL", DefaultPayUrl);
            PhonePlatform.Init();
            Current?.Stop();
            if (clearData)
                PhoneStore.ClearAll();
            var phone = new Phone();
            Current = phone;
            phone.Boot();
            return phone;
        }

        private void Boot()
        {
            Launcher.ClearOpened();
            Ui.ClearErrors();
            Launcher.Opened += OnOpened;
            Ui.Drained += Reconcile;
            Ui.Invoke(() =>
            {
                while (PopupNavigation.Instance.PopupStack.Count > 0)
                    PopupNavigation.Instance.PopAsync(false);
                PopupNavigation.Instance.StackChanged += OnPopupsChanged;
                MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, OnAlert);

                App.ScreenHeight = PhonePlatform.ScreenHeight;
                App = new App();
                App.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(Application.MainPage))
                        Reconcile();
                };
                App.SendStart();
                Reconcile();
            });
            WaitIdle();
        }

        /// <summary>Ends this phone's session: its pages disappear and it stops listening.</summary>
        public void Stop()
        {
            if (_stopped)
                return;
            _stopped = true;
            Launcher.Opened -= OnOpened;
            Ui.Drained -= Reconcile;
            Ui.Invoke(() =>
            {
                PopupNavigation.Instance.StackChanged -= OnPopupsChanged;
                MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
                foreach (var page in Enumerable.Reverse(_appeared))
                    page.SendDisappearing();
                _appeared.Clear();
                App?.SendSleep();
            });
            if (Current == this)
                Current = null;
        }

        public void Dispose() => Stop();

        // ---------------------------------------------------------------- what is on screen

        /// <summary>The screen as text (rendered now).</summary>
        public string Screen => Render();

        public string Render() => Ui.Invoke(() => _screen.Render(this).Text);

        /// <summary>The screen as text with its numbered targets (rendered now).</summary>
        public Rendering RenderTargets() => Ui.Invoke(() => _screen.Render(this));

        /// <summary>The alert or action sheet shown, or null.</summary>
        public PhoneAlert Alert => Ui.Invoke(() => CurrentAlert);

        /// <summary>Addresses and file paths the app opened (Launcher), oldest first.</summary>
        public IReadOnlyList<string> OpenedItems => Launcher.OpenedItems;

        /// <summary>Unhandled exceptions in the app's UI work since the start.</summary>
        public IReadOnlyList<Exception> Errors => Ui.Errors;

        /// <summary>The innermost page shown (the top popup if one is open).</summary>
        public Page VisiblePage => Ui.Invoke(() => (Page)TopPopup ?? VisibleChain().LastOrDefault());

        /// <summary>The number of the first target whose text contains the text; throws when none does.</summary>
        public int Find(string text)
        {
            var rendering = RenderTargets();
            var target = rendering.Targets.FirstOrDefault(t => t.Text != null && t.Text.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
            if (target == null)
                throw new PhoneException($"nothing to act on shows \"{text}\" on the screen:\n{rendering.Text}");
            return target.Number;
        }

        /// <summary>Runs a function on the UI thread (to look at the app's state from a test).</summary>
        public T Invoke<T>(Func<T> func) => Ui.Invoke(func);

        /// <summary>Waits until the UI queue is idle; false on time-out.</summary>
        public bool WaitIdle(TimeSpan? timeout = null) => Ui.WaitIdle(Settle, timeout ?? CommandTimeout);

        /// <summary>Waits until the screen shows the text; false on time-out.</summary>
        public bool WaitFor(string text, TimeSpan timeout)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                if (Render().IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
                if (watch.Elapsed > timeout)
                    return false;
                Thread.Sleep(50);
            }
        }

        public bool WaitFor(string text) => WaitFor(text, TimeSpan.FromSeconds(15));

        /// <summary>
        /// Waits until the UI is idle and the screen has not changed for the quiet time (async
        /// work such as HTTP calls shows its result); false when the timeout passes first.
        /// </summary>
        public bool Settled(TimeSpan quiet, TimeSpan timeout)
        {
            var watch = Stopwatch.StartNew();
            string last = null;
            var stableSince = watch.Elapsed;
            while (watch.Elapsed < timeout)
            {
                if (Ui.IsIdle(Settle))
                {
                    var now = Render();
                    if (now != last)
                    {
                        last = now;
                        stableSince = watch.Elapsed;
                    }
                    else if (watch.Elapsed - stableSince >= quiet)
                        return true;
                }
                else
                    stableSince = watch.Elapsed;
                Thread.Sleep(25);
            }
            return false;
        }

        // ---------------------------------------------------------------- commands

        public const string Help =
            "commands: tap N | type N TEXT | enter N | pick N INDEX | toggle N | date N YYYY-MM-DD | select N | tab N | back | ok | yes | no\n" +
            "          wait TEXT | sleep MS | screen | help | quit";

        /// <summary>
        /// Does what a person would do (see Help), then waits until the UI queue is idle.
        /// Throws PhoneException when the command cannot be carried out.
        /// </summary>
        public void Do(string command)
        {
            command = (command ?? "").Trim();
            var space = command.IndexOf(' ');
            var verb = (space < 0 ? command : command.Substring(0, space)).ToLowerInvariant();
            var rest = space < 0 ? "" : command.Substring(space + 1).Trim();
            switch (verb)
            {
                case "":
                case "screen":
                    return;
                case "help":
                    throw new PhoneException(Help);
                case "wait":
                    if (!WaitFor(rest))
                        throw new PhoneException($"the screen did not show \"{rest}\"");
                    return;
                case "sleep":
                    Thread.Sleep(int.Parse(rest, CultureInfo.InvariantCulture));
                    return;
            }
            Ui.Invoke(() =>
            {
                lock (_notices) _notices.Clear();
                Execute(verb, rest);
                Reconcile();
            });
            WaitIdle();
        }

        private void Execute(string verb, string rest)
        {
            var alert = CurrentAlert;
            if (alert != null)
            {
                switch (verb)
                {
                    case "ok":
                    case "back":
                        _alerts.Remove(alert);
                        alert.Answer(false);
                        return;
                    case "yes":
                    case "no":
                        if (alert.Accept == null)
                            throw new PhoneException("this alert has one button: answer ok");
                        _alerts.Remove(alert);
                        alert.Answer(verb == "yes");
                        return;
                    default:
                        throw new PhoneException(alert.Accept != null ? "answer the alert first: yes or no" : "answer the alert first: ok");
                }
            }

            switch (verb)
            {
                case "ok":
                case "yes":
                case "no":
                    throw new PhoneException("no alert is shown");
                case "back":
                    Back();
                    return;
                case "tab":
                {
                    var tabbed = VisibleChain().OfType<TabbedPage>().LastOrDefault()
                        ?? throw new PhoneException("no tabs are shown");
                    if (OpenPicker != null || TopPopup != null)
                        throw new PhoneException("close the picker or popup first");
                    int index = Number(rest) - 1;
                    if (index < 0 || index >= tabbed.Children.Count)
                        throw new PhoneException($"no tab {rest}");
                    tabbed.CurrentPage = tabbed.Children[index];
                    return;
                }
            }

            var target = FindTarget(rest, out var argument);
            var element = target.Element as VisualElement;
            if (element != null && !element.IsEnabled && verb != "select")
                throw new PhoneException($"[{target.Number}] is disabled");
            switch (verb)
            {
                case "tap":
                    Tap(target);
                    break;
                case "select":
                    if (target.Kind != "item")
                        throw new PhoneException($"[{target.Number}] is not a list item");
                    target.Owner.SelectedItem = target.Item;
                    break;
                case "type":
                    if (element is InputView input)
                    {
                        SetFocus(input, true);
                        input.Text = argument;
                        SetFocus(input, false);
                    }
                    else
                        throw new PhoneException($"[{target.Number}] is not a text field");
                    break;
                case "enter":
                    if (element is Entry entry)
                        entry.SendCompleted();
                    else
                        throw new PhoneException($"[{target.Number}] is not an entry");
                    break;
                case "pick":
                    if (!(element is Picker picker))
                        throw new PhoneException($"[{target.Number}] is not a picker");
                    if (picker.Items.Count == 0)
                        throw new PhoneException($"[{target.Number}] has no options (back closes it)");
                    if (!int.TryParse(argument, out var pick) || pick < -1 || pick >= picker.Items.Count)
                        throw new PhoneException($"pick {target.Number} INDEX: INDEX from 0 to {picker.Items.Count - 1}");
                    SetFocus(picker, true);
                    picker.SelectedIndex = pick;
                    SetFocus(picker, false);
                    break;
                case "toggle":
                    if (element is Switch toggle) toggle.IsToggled = !toggle.IsToggled;
                    else if (element is CheckBox check) check.IsChecked = !check.IsChecked;
                    else throw new PhoneException($"[{target.Number}] is not a switch or check box");
                    break;
                case "date":
                    if (!(element is DatePicker datePicker))
                        throw new PhoneException($"[{target.Number}] is not a date");
                    if (!DateTime.TryParseExact(argument, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                        throw new PhoneException("date N YYYY-MM-DD");
                    SetFocus(datePicker, true);
                    datePicker.Date = date;
                    SetFocus(datePicker, false);
                    break;
                default:
                    throw new PhoneException($"unknown command \"{verb}\"\n{Help}");
            }
        }

        private Target FindTarget(string rest, out string argument)
        {
            var parts = rest.Split(new[] { ' ' }, 2);
            int number = Number(parts[0]);
            argument = parts.Length > 1 ? parts[1] : "";
            var rendering = _screen.Render(this);
            return rendering.Targets.FirstOrDefault(t => t.Number == number)
                ?? throw new PhoneException($"no [{number}] on the screen");
        }

        private static int Number(string text) =>
            int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : throw new PhoneException($"\"{text}\" is not a number");

        private static void Tap(Target target)
        {
            switch (target.Element)
            {
                case Button button:
                    ((IButtonController)button).SendPressed();
                    ((IButtonController)button).SendReleased();
                    ((IButtonController)button).SendClicked();
                    return;
                case ImageButton imageButton:
                    ((IButtonController)imageButton).SendPressed();
                    ((IButtonController)imageButton).SendReleased();
                    ((IButtonController)imageButton).SendClicked();
                    return;
            }
            if (target.Kind == "item")
            {
                target.Owner.SelectedItem = target.Item;
                return;
            }
            if (target.Kind == "tap" && target.Element is View view)
            {
                foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                    tap.SendTapped(view);
                return;
            }
            if (target.Element is InputView || target.Element is Picker || target.Element is DatePicker)
            {
                ((VisualElement)target.Element).Focus();
                return;
            }
            throw new PhoneException($"[{target.Number}] does nothing on a tap");
        }

        /// <summary>The hardware back button.</summary>
        private void Back()
        {
            var picker = OpenPicker;
            if (picker != null)
            {
                SetFocus(picker, false);
                return;
            }
            var popup = TopPopup;
            if (popup != null)
            {
                if (!popup.SendBackButtonPressed())
                    PopupNavigation.Instance.PopAsync();
                return;
            }
            if (App?.MainPage == null || !App.MainPage.SendBackButtonPressed())
                lock (_notices) _notices.Add("back: nothing to go back to");
        }

        // ---------------------------------------------------------------- page life cycle

        internal PopupPage TopPopup => PopupNavigation.Instance.PopupStack.LastOrDefault();

        internal PhoneAlert CurrentAlert => _alerts.FirstOrDefault();

        internal IReadOnlyList<string> Notices { get { lock (_notices) return _notices.ToArray(); } }

        /// <summary>A picker the app opened (focused), shown as a dialog over the screen.</summary>
        internal Picker OpenPicker
        {
            get
            {
                foreach (var page in VisibleChain().Concat(PopupNavigation.Instance.PopupStack).Reverse())
                {
                    var picker = page.Descendants().OfType<Picker>().FirstOrDefault(p => p.IsFocused);
                    if (picker != null)
                        return picker;
                }
                return null;
            }
        }

        /// <summary>MainPage, then each container's current page, down to the innermost page.</summary>
        internal List<Page> VisibleChain()
        {
            var chain = new List<Page>();
            var page = App?.MainPage;
            var modal = page?.Navigation.ModalStack;
            if (modal != null && modal.Count > 0)
                page = modal[modal.Count - 1];
            while (page != null && !chain.Contains(page))
            {
                chain.Add(page);
                page = (page as IPageContainer<Page>)?.CurrentPage;
            }
            return chain;
        }

        /// <summary>
        /// Brings the platform in line with the app: every page shown is platform-enabled and
        /// hooked; pages no longer shown get Disappearing, newly shown ones Appearing.
        /// </summary>
        private void Reconcile()
        {
            if (_stopped || App == null)
                return;
            if (_reconciling)
            {
                _again = true;
                return;
            }
            _reconciling = true;
            try
            {
                int rounds = 0;
                do
                {
                    _again = false;
                    ReconcileOnce();
                }
                while (_again && ++rounds < 20);
            }
            finally
            {
                _reconciling = false;
            }
        }

        private void ReconcileOnce()
        {
            var shown = VisibleChain();
            shown.AddRange(PopupNavigation.Instance.PopupStack);
            foreach (var page in shown)
                Hook(page);
            var gone = _appeared.Where(p => !shown.Contains(p)).Reverse().ToList();
            var added = shown.Where(p => !_appeared.Contains(p)).ToList();
            _appeared = shown;
            foreach (var page in gone)
                page.SendDisappearing();
            foreach (var page in added)
                page.SendAppearing();
        }

        private void Hook(Page page)
        {
            page.IsPlatformEnabled = true;
            if (page is NavigationPage nav)
            {
                foreach (var inStack in nav.Navigation.NavigationStack)
                    Hook(inStack);
                if (_hooked.Add(nav))
                {
                    nav.Pushed += (s, e) => Reconcile();
                    nav.Popped += (s, e) => Reconcile();
                    nav.PoppedToRoot += (s, e) => Reconcile();
                }
            }
            else if (page is TabbedPage tabbed)
            {
                foreach (var child in tabbed.Children)
                    Hook(child);
                if (_hooked.Add(tabbed))
                    tabbed.CurrentPageChanged += (s, e) => Reconcile();
            }
            foreach (var element in page.Descendants().OfType<VisualElement>())
            {
                if ((element is Picker || element is DatePicker || element is InputView) && _hooked.Add(element))
                    element.FocusChangeRequested += OnFocusChangeRequested;
            }
        }

        /// <summary>What a platform renderer does when the app calls Focus() or Unfocus().</summary>
        private void OnFocusChangeRequested(object sender, VisualElement.FocusRequestArgs args)
        {
            SetFocus((VisualElement)sender, args.Focus);
            args.Result = true;
        }

        private static void SetFocus(VisualElement element, bool focused)
        {
            if (element.IsFocused != focused)
                element.SetValue(VisualElement.IsFocusedPropertyKey, focused);
        }

        private void OnPopupsChanged(object sender, EventArgs e) => Reconcile();

        private void OnAlert(Page page, AlertArguments args)
        {
            _alerts.Add(new PhoneAlert
            {
                Title = args.Title,
                Message = args.Message,
                Accept = args.Accept,
                Cancel = args.Cancel,
                Answer = args.SetResult,
            });
        }

        private void OnOpened(string what)
        {
            lock (_notices) _notices.Add($"opened {what}");
            Opened?.Invoke(what);
        }
    }
}
