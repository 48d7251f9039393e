// Stand-in for the phone: the Android side of MAUI that runs the app on this machine, with its own
// id kept in its data folder. It builds MauiProgram.CreateMauiApp(), creates the App's window,
// prints each page as it is shown and each toast and alert, answers alerts from a queue (accept
// when empty), offers the input a user gives: tap, click, type, pick, toggle, pick a date, draw, the
// back button, and shows the screen as text.
using System.Collections.Concurrent;
using System.Reflection;
using CommunityToolkit.Maui.Alerts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;
using Newtonsoft.Json.Linq;
using TeltaBex.Controls;
using MapsMap = Microsoft.Maui.Controls.Maps.Map;

namespace TeltaBex.Host;

public sealed class Phone
{
    private const BindingFlags Internal = BindingFlags.Instance | BindingFlags.NonPublic;

    private static readonly UiThread sUi = new();
    private static bool sInstalled;
    private static Phone sCurrent;

    private readonly ConcurrentQueue<object> mAnswers = new();
    private IMauiContext mContext;

    /// <summary>The phone the app runs on now.</summary>
    public static Phone Current => sCurrent;

    public UiThread Ui => sUi;
    public string DataDirectory { get; }
    public Window Window { get; private set; }

    public List<string> Pages { get; } = new();
    public List<string> Toasts { get; } = new();
    public List<string> Alerts { get; } = new();
    public List<string> Launched { get; } = new();
    public List<string> Shared { get; } = new();

    /// <summary>Where the phone is (Leeds by default), as its location service gives it.</summary>
    public Microsoft.Maui.Devices.Sensors.Location Location { get; set; } = new(53.7960, -1.5470);

    private Phone(string dataDirectory)
    {
        DataDirectory = dataDirectory;
    }

    /// <summary>
    /// Starts the app on this phone, with its data in the folder given and the server address
    /// setting pointed at apiUrl. A phone already running is switched off first.
    /// </summary>
    public static Phone Start(string dataDirectory, string apiUrl)
    {
        sCurrent?.Stop();
        var lPhone = sCurrent = new Phone(dataDirectory);
        lPhone.SetServerAddress(apiUrl);
        lPhone.KeepAndroidId();
        sUi.Invoke(lPhone.Boot);
        return lPhone;
    }

    /// <summary>The app's own settings file, as StorageModel keeps it, with the server address set.</summary>
    private void SetServerAddress(string apiUrl)
    {
        var lFile = Path.Combine(DataDirectory, "cache", "CMStorage", "CMStorage.json");
        Directory.CreateDirectory(Path.GetDirectoryName(lFile));
        var lSettings = File.Exists(lFile) ? JObject.Parse(File.ReadAllText(lFile)) : new JObject();
        lSettings["ApiUrl"] = apiUrl;
        File.WriteAllText(lFile, lSettings.ToString());
    }

    /// <summary>The phone's own id: made at its first start and kept in its data folder.</summary>
    private void KeepAndroidId()
    {
        var lFile = Path.Combine(DataDirectory, "android_id");
        if (!File.Exists(lFile)) File.WriteAllText(lFile, Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8)));
        Android.App.Application.Context.ContentResolver.SecureSettings[Android.Provider.Settings.Secure.AndroidId] = File.ReadAllText(lFile);
    }

    private void Boot()
    {
        if (!sInstalled)
        {
            DispatcherProvider.SetCurrent(sUi);
            Essentials.Install(sUi);
            Toast.Shown += (s, t) => Current.Record(Current.Toasts, "toast", t.Text);
            OneSignalSDK.DotNet.OneSignal.User.SetSubscription("host-player-id", "host-push-token");
            sInstalled = true;
        }

        var lMauiApp = MauiProgram.CreateMauiApp();
        mContext = new MauiContext(new PhoneServices(lMauiApp.Services, this));
        var lApp = (IApplication)lMauiApp.Services.GetRequiredService<IApplication>();
        Window = (Window)lApp.CreateWindow(new ActivationState(mContext));

        var lHandler = new PhoneWindowHandler();
        lHandler.SetMauiContext(mContext);
        Window.Handler = lHandler;

        Window.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(Window.Page)) Shown(Window.Page);
        };
        Window.ModalPushed += (s, e) => Shown(e.Modal);
        Window.ModalPopped += (s, e) => Shown(CurrentPage);
        Shown(Window.Page);
        ((IWindow)Window).Created();
        ((IWindow)Window).Activated();
    }

    /// <summary>Switches the app off: logs out so its timers and connection stop, and lets the
    /// calls under way finish.</summary>
    public void Stop()
    {
        sUi.Invoke(() => App.Instance?.Api?.Logout());
        Thread.Sleep(300);
        sUi.Invoke(() => { });
    }

    /// <summary>The page on top: the last modal page, else the window's page.</summary>
    public Page CurrentPage => sUi.Invoke(() => Window.Navigation.ModalStack.LastOrDefault() ?? Window.Page);

    /// <summary>A page is on the screen: the window shows its alerts, its views are loaded and its
    /// maps get their Android views.</summary>
    private void Shown(Page page)
    {
        if (page == null) return;
        // After the window has let go of the page it showed before, as a platform page would.
        sUi.Dispatch(() =>
        {
            var lAlerts = typeof(Window).GetProperty("AlertManager", Internal).GetValue(Window);
            lAlerts.GetType().GetMethod("Subscribe").Invoke(lAlerts, null);
        });
        typeof(VisualElement).GetProperty("IsPlatformEnabled", Internal | BindingFlags.Public).SetValue(page, true);
        foreach (var lMap in ((IVisualTreeElement)page).GetVisualTreeDescendants().OfType<MapsMap>().Where(m => m.Handler == null))
        {
            lMap.ToHandler(mContext);
        }
        foreach (var lView in ((IVisualTreeElement)page).GetVisualTreeDescendants().OfType<VisualElement>())
        {
            typeof(VisualElement).GetMethod("SendLoaded", Internal, System.Type.EmptyTypes).Invoke(lView, null);
        }
        Record(Pages, "page", page.GetType().Name);
    }

    internal bool Record(List<string> list, string kind, string text)
    {
        lock (list) list.Add(text);
        Console.WriteLine(kind + ": " + text);
        return true;
    }

    #region Alerts

    /// <summary>The answer to the next alert: true/false for an alert, a text for a choice or prompt.</summary>
    public void Answer(object answer) => mAnswers.Enqueue(answer);

    private T Next<T>(T whenEmpty) => mAnswers.TryDequeue(out var lAnswer) ? (T)lAnswer : whenEmpty;

    private Task<bool> ShowAlert(Page page, AlertArguments args)
    {
        bool lAnswer = Next(true);
        Record(Alerts, "alert", args.Title + ": " + args.Message + " -> " + (lAnswer ? args.Accept ?? args.Cancel : args.Cancel));
        return Task.FromResult(lAnswer);
    }

    private Task<string> ShowActionSheet(Page page, ActionSheetArguments args)
    {
        string lAnswer = Next(args.Buttons.FirstOrDefault());
        Record(Alerts, "choice", args.Title + ": " + string.Join(" | ", args.Buttons) + " -> " + lAnswer);
        return Task.FromResult(lAnswer);
    }

    private Task<string> ShowPrompt(Page page, PromptArguments args)
    {
        string lAnswer = Next(args.InitialValue ?? "");
        Record(Alerts, "prompt", args.Title + ": " + args.Message + " -> " + lAnswer);
        return Task.FromResult(lAnswer);
    }

    /// <summary>The app's services, with the phone's alert dialogs added.</summary>
    private sealed class PhoneServices : IServiceProvider, IKeyedServiceProvider
    {
        private readonly IServiceProvider mApp;
        private readonly IKeyedServiceProvider mDialogs;

        public PhoneServices(IServiceProvider app, Phone phone)
        {
            mApp = app;
            mDialogs = (IKeyedServiceProvider)new ServiceCollection()
                .AddKeyedSingleton<Func<Page, AlertArguments, Task<bool>>>("Microsoft.Maui.Controls.DisplayAlert", (s, k) => phone.ShowAlert)
                .AddKeyedSingleton<Func<Page, ActionSheetArguments, Task<string>>>("Microsoft.Maui.Controls.DisplayActionSheet", (s, k) => phone.ShowActionSheet)
                .AddKeyedSingleton<Func<Page, PromptArguments, Task<string>>>("Microsoft.Maui.Controls.DisplayPrompt", (s, k) => phone.ShowPrompt)
                .BuildServiceProvider();
        }

        public object GetService(Type serviceType) => mApp.GetService(serviceType);
        public object GetKeyedService(Type serviceType, object serviceKey) => mDialogs.GetKeyedService(serviceType, serviceKey) ?? ((IKeyedServiceProvider)mApp).GetKeyedService(serviceType, serviceKey);
        public object GetRequiredKeyedService(Type serviceType, object serviceKey) => GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException(serviceType + " " + serviceKey);
    }

    private sealed class PhoneWindowHandler : ElementHandler<IWindow, object>
    {
        public PhoneWindowHandler() : base(new PropertyMapper<IWindow, PhoneWindowHandler>())
        {
        }

        protected override object CreatePlatformElement() => new object();
    }

    #endregion

    #region Input

    /// <summary>The view of that name on the page on top.</summary>
    public T Find<T>(string name) where T : Element => sUi.Invoke(() => CurrentPage.FindByName<T>(name)) ?? throw new KeyNotFoundException(name + " on " + CurrentPage.GetType().Name);

    /// <summary>A finger on the view: its tap recognizers fire.</summary>
    public void Tap(View view) => sUi.Invoke(() =>
    {
        foreach (var lTap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
        {
            typeof(TapGestureRecognizer).GetMethod("SendTapped", Internal).Invoke(lTap, new object[] { view, null });
        }
    });

    public void Tap(string name) => Tap(Find<View>(name));

    /// <summary>
    /// With a text: in a list, the tappable view of the row showing it; on a map, the marker titled
    /// with it, giving its info window's texts. Without a view of that name: the view showing that text.
    /// </summary>
    public List<string> Tap(string name, string text)
    {
        var lView = sUi.Invoke(() => CurrentPage.FindByName(name) as View);
        if (lView == null) Tap(Showing(text == null ? name : name + " " + text));
        else if (text == null) Tap(lView);
        else if (lView is MapsMap lMap) return TapMarker(lMap, text);
        else
        {
            var lRow = sUi.Invoke(() => RowShowing(lView, text).Row);
            Tap(Tappable(lRow as View ?? ((ViewCell)lRow).View));
        }
        return new List<string>();
    }

    private View Showing(string text) => sUi.Invoke(() => ((IVisualTreeElement)CurrentPage).GetVisualTreeDescendants().OfType<View>()
        .FirstOrDefault(v => TextOf(v) == text && Shown(v))) ?? throw new KeyNotFoundException(text + " on " + CurrentPage.GetType().Name);

    /// <summary>A finger on the map's marker: the texts of the info window it opens.</summary>
    private List<string> TapMarker(MapsMap map, string title) => sUi.Invoke(() =>
    {
        var lMap = ((Microsoft.Maui.Maps.Handlers.MapHandler)map.Handler).Map;
        var lMarker = lMap.Markers.FirstOrDefault(m => m.Title?.Contains(title) == true) ?? throw new KeyNotFoundException(title + " on " + map.StyleId);
        lMap.ClickMarker(lMarker);
        if (!lMarker.IsInfoWindowShown) return new List<string>();
        return lMarker.InfoWindow is Android.Views.ViewGroup lWindow
            ? lWindow.Children.OfType<Android.Widget.TextView>().Select(t => t.Text).ToList()
            : new List<string> { lMarker.Title, lMarker.Snippet };
    });

    public void Click(Button button) => sUi.Invoke(() => ((IButton)button).Clicked());

    /// <summary>The button of that name, else the button on screen showing that text, a list's rows included.</summary>
    public void Click(string name) => Click(sUi.Invoke(() => CurrentPage.FindByName<Button>(name) ?? Buttons(CurrentPage).FirstOrDefault(b => b.Text == name && Shown(b)))
        ?? throw new KeyNotFoundException(name + " on " + CurrentPage.GetType().Name));

    private IEnumerable<Button> Buttons(Page page)
    {
        var lViews = ((IVisualTreeElement)page).GetVisualTreeDescendants().OfType<View>().ToList();
        var lRows = lViews.OfType<ListView>().SelectMany(Rows).Select(r => r.Row).OfType<ViewCell>();
        return lViews.Concat(lRows.SelectMany(c => ((IVisualTreeElement)c.View).GetVisualTreeDescendants())).OfType<Button>();
    }

    private static bool Shown(Element element) => element == null || (element is not VisualElement v || v.IsVisible) && Shown(element.Parent);

    /// <summary>Text typed into an entry, editor or search bar; with complete, the enter key after an entry's.</summary>
    public void Type(InputView input, string text, bool complete = false) => sUi.Invoke(() =>
    {
        input.Text = text;
        if (complete && input is IEntry lEntry) lEntry.Completed();
    });

    public void Type(string name, string text, bool complete = false) => Type(Find<InputView>(name), text, complete);

    /// <summary>The item shown with this text chosen in the picker.</summary>
    public void Pick(Picker picker, string text) => sUi.Invoke(() =>
    {
        int lIndex = picker.Items.IndexOf(text);
        if (lIndex < 0) throw new KeyNotFoundException(text + " in " + string.Join(", ", picker.Items));
        picker.SelectedIndex = lIndex;
    });

    /// <summary>The row of a list (ListView or CollectionView) whose shown texts include this text, tapped.</summary>
    public void Pick(string name, string text)
    {
        var lView = Find<View>(name);
        if (lView is Picker lPicker) Pick(lPicker, text);
        else sUi.Invoke(() =>
        {
            var lItem = RowShowing(lView, text).Item;
            if (lView is ListView lList) lList.SelectedItem = lItem;
            else ((SelectableItemsView)lView).SelectedItem = lItem;
        });
    }

    /// <summary>A list's rows as it shows them: a ListView's cells, a CollectionView's item views.</summary>
    private IEnumerable<(object Item, Element Row)> Rows(View list) => list is ListView lList
        ? ((ITemplatedItemsView<Cell>)lList).TemplatedItems.Cast<Cell>().Select(c => (c.BindingContext, (Element)c))
        : (((ItemsView)list).ItemsSource?.Cast<object>() ?? Enumerable.Empty<object>()).Select(i => (i, (Element)Row((ItemsView)list, i)));

    private (object Item, Element Row) RowShowing(View list, string text) =>
        Rows(list).FirstOrDefault(r => Texts(r.Row).Any(t => t.Contains(text))) is var lRow && lRow.Row != null
            ? lRow : throw new KeyNotFoundException(text + " in " + list.StyleId);

    /// <summary>A switch switched, or a check box ticked, on or off.</summary>
    public void Toggle(View toggle, bool on) => sUi.Invoke(() => { if (toggle is CheckBox lBox) lBox.IsChecked = on; else ((Switch)toggle).IsToggled = on; });

    /// <summary>The switch or check box of that name, or else the one beside the label showing that text.</summary>
    public void Toggle(string name, bool on) => Toggle(sUi.Invoke(() => CurrentPage.FindByName(name) as View
        ?? ((IVisualTreeElement)CurrentPage).GetVisualTreeDescendants().OfType<Label>().Where(l => l.Text == name)
            .Select(l => (l.Parent as Layout)?.Children.OfType<View>().FirstOrDefault(v => v is Switch or CheckBox)).FirstOrDefault(s => s != null)) ?? Find<View>(name), on);

    /// <summary>The date chosen in the picker's dialog and OK pressed.</summary>
    public void PickDate(CustomDatePicker picker, DateTime date) => sUi.Invoke(() => picker.SendOkPressed(date));

    /// <summary>A finger drawing one line through the points.</summary>
    public void Draw(string name, params PointF[] points) => sUi.Invoke(() => Find<CommunityToolkit.Maui.Views.DrawingView>(name).Draw(points));

    /// <summary>The phone's back button: the page on top handles it, or else it is popped.</summary>
    public void Back() => sUi.Invoke(() =>
    {
        if (!((IWindow)Window).BackButtonClicked() && Window.Navigation.ModalStack.Count > 0) Window.Navigation.PopModalAsync();
    });

    /// <summary>
    /// The page on top as its screen shows it: each visible view's text, led by its name where it
    /// has one, each list's rows and each map's pins and route lines.
    /// </summary>
    public List<string> Screen() => sUi.Invoke(() =>
    {
        var lLines = new List<string> { "screen: " + CurrentPage.GetType().Name };
        Describe(CurrentPage, lLines);
        return lLines;
    });

    private void Describe(Element element, List<string> lines)
    {
        foreach (var lChild in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>().Where(e => e is not VisualElement v || v.IsVisible && v.Opacity > 0))
        {
            string lName = string.IsNullOrEmpty(lChild.StyleId) ? "" : lChild.StyleId + ": ";
            if (lChild is ListView or ItemsView)
            {
                var lRows = Rows((View)lChild).ToList();
                lines.Add("  " + lName + lRows.Count + " rows");
                lines.AddRange(lRows.Select(r => "    " + string.Join(" | ", Texts(r.Row))));
            }
            else if (lChild is MapsMap lMap)
            {
                lines.Add("  " + lName + "map");
                lines.AddRange(lMap.Pins.Select(p => "    pin: " + p.Label + " | " + p.Address));
                lines.AddRange(lMap.MapElements.OfType<Microsoft.Maui.Controls.Maps.Polyline>().Select(l => "    route: "
                    + string.Join(" ", l.Geopath.Select(g => g.Latitude + "," + g.Longitude))));
            }
            else if (TextOf(lChild) is string lText) lines.Add("  " + lName + lText);
            else
            {
                if (lName != "" && lChild is View lView && lView.GestureRecognizers.Any()) lines.Add("  [" + lChild.StyleId + "]");
                Describe(lChild, lines);
            }
        }
    }

    /// <summary>The texts a list's row shows.</summary>
    private static List<string> Texts(Element row) => ((IVisualTreeElement)row).GetVisualTreeDescendants().OfType<Element>()
        .Where(e => Shown(e)).Select(TextOf).Where(t => !string.IsNullOrEmpty(t)).ToList();

    /// <summary>What the view shows as text; none for a container, an image or an icon.</summary>
    private static string TextOf(Element view) => view switch
    {
        Label l when (l.Text ?? l.FormattedText?.ToString()) is string lText && lText != "" && !lText.All(c => c >= '\uE000' && c <= '\uF8FF') => lText,
        Button b => "[" + b.Text + "]",
        Entry { IsPassword: true } e => new string('*', e.Text?.Length ?? 0),
        InputView i => i.Text ?? "",
        Picker p => p.SelectedIndex < 0 ? p.Title ?? "" : p.Items[p.SelectedIndex],
        Switch s => s.IsToggled ? "on" : "off",
        CheckBox c => c.IsChecked ? "on" : "off",
        DatePicker d => d.Date?.ToString(d.Format) ?? "",
        TextCell c => c.Text + (string.IsNullOrEmpty(c.Detail) ? "" : " " + c.Detail),
        _ => null
    };

    /// <summary>The row a list shows for an item, as it scrolls into view.</summary>
    public View Row(ItemsView list, object item) => sUi.Invoke(() =>
    {
        var lTemplate = list.ItemTemplate is DataTemplateSelector lSelector ? lSelector.SelectTemplate(item, list) : list.ItemTemplate;
        var lRow = (View)lTemplate.CreateContent();
        lRow.BindingContext = item;
        return lRow;
    });

    /// <summary>The view inside a row whose tap does the job named, or with none named, the first that takes a tap.</summary>
    public View Tappable(View row, string handler = null) => sUi.Invoke(() =>
        ((IVisualTreeElement)row).GetVisualTreeDescendants().OfType<View>().Prepend(row)
            .FirstOrDefault(v => v.GestureRecognizers.OfType<TapGestureRecognizer>().Any(t => handler == null || HandlerOf(t) == handler)))
        ?? throw new KeyNotFoundException("no view in the row takes a tap" + (handler == null ? "" : " for " + handler));

    private static string HandlerOf(TapGestureRecognizer tap) =>
        (typeof(TapGestureRecognizer).GetField("Tapped", Internal)?.GetValue(tap) as Delegate)?.GetInvocationList().FirstOrDefault()?.Method.Name;

    /// <summary>Waits until the condition, read on the UI thread, holds.</summary>
    public void WaitFor(Func<bool> condition, string what, int seconds = 15)
    {
        var lUntil = DateTime.UtcNow.AddSeconds(seconds);
        while (!sUi.Invoke(condition))
        {
            if (DateTime.UtcNow > lUntil) throw new TimeoutException("Waited for " + what + " on " + CurrentPage?.GetType().Name);
            Thread.Sleep(50);
        }
    }

    /// <summary>Waits until the page on top is of this type.</summary>
    public T WaitForPage<T>(int seconds = 15) where T : Page
    {
        WaitFor(() => CurrentPage is T, typeof(T).Name, seconds);
        return (T)CurrentPage;
    }

    #endregion
}
