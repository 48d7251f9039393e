/*
 * Checks the device history page. OpenHistory logs in, opens a device, taps the history icon and
 * picks a day; the page then draws that day's points as a polyline and pins on the CMMap and fills
 * the totals labels and the journeys list. Tests wait for pin counts to know a draw has finished,
 * since the map fills after the date changes rather than at once. PickTheNoonJourney selects the
 * second journey and waits for its six pins. The switch, deselect and fence icons then redraw from
 * the same loaded day.
 */
using TeltaBex.Controls;
using Polyline = Microsoft.Maui.Controls.Maps.Polyline;

namespace TeltaBex.Tests;

public class HistoryTests : PhoneTest
{
    /// <summary>
    /// Logs in as the default user; picking the date starts the load, and callers do the waiting.
    /// </summary>
    private FleetHistoryPage OpenHistory(string device, DateTime day)
    {
        OpenDevice(LogIn(), device);
        Phone.Tap("imgHistory");
        var lPage = Phone.WaitForPage<FleetHistoryPage>();
        Phone.PickDate(lPage.FindByName<CustomDatePicker>("dtpHistory"), day);
        return lPage;
    }

    private static CMMap Map(FleetHistoryPage page) => page.FindByName<CMMap>("HistoryMap");

    private string Text(FleetHistoryPage page, string label) => Read(() => page.FindByName<Label>(label).Text);

    private List<string> Texts(View row) => Read(() => ((IVisualTreeElement)row).GetVisualTreeDescendants().OfType<Label>().Select(l => l.Text).ToList());

    private void PickTheNoonJourney(FleetHistoryPage page)
    {
        var lList = page.FindByName<CollectionView>("lvwJourneys");
        // Index 1 is the 12:00-12:20 journey of the seeded 12 December day.
        Phone.Ui.Invoke(() => lList.SelectedItem = ((Journeyoverview[])lList.ItemsSource)[1]);
        Phone.WaitFor(() => Map(page).Pins.Count == 6, "the journey's points");
    }

    [Fact]
    public void ADayDrawsItsRouteMarkersAndJourneysWithTheirTotals()
    {
        var lPage = OpenHistory("Van 1", new DateTime(2026, 12, 12));

        Phone.WaitFor(() => Map(lPage).MapElements.OfType<Polyline>().Any(), "the route");
        // The seeded day has 14 points: the route has one geopath point per pin, and the first
        // pin's label gives Start, date, time and speed.
        Assert.Equal(14, Read(() => Map(lPage).MapElements.OfType<Polyline>().Single().Geopath.Count));
        Assert.Equal(14, Read(() => Map(lPage).Pins.Count));
        Assert.Equal("Start - 12/12/2026 08:00:00 - 0mph", Read(() => Map(lPage).Pins[0].Label));
        // Day totals read 16.78 miles, 34 mph average and 40 mph maximum.
        Assert.Equal("Total Distance: 16.78miles", Text(lPage, "lblTotalDistance"));
        Assert.Equal("Avg Speed: 34mph", Text(lPage, "lblAvgSpeed"));
        Assert.Equal("Max Speed: 40mph", Text(lPage, "lblMaxSpeed"));

        var lJourneys = Read(() => ((IEnumerable<Journeyoverview>)lPage.FindByName<CollectionView>("lvwJourneys").ItemsSource).ToList());
        // Journeys are listed in time order with start and end times joined as HH:mm.
        Assert.Equal(new[] { "08:00-08:28", "12:00-12:20" }, lJourneys.Select(j => j.StartTime + "-" + j.EndTime));
        var lRow = Phone.Row(lPage.FindByName<CollectionView>("lvwJourneys"), lJourneys[1]);
        Assert.Contains("Westgate, Wakefield WF1", Texts(lRow));

        // The report icon shows the table of the same 14 points; row 1's labels are time, speed
        // and the from-to addresses.
        Phone.Tap("imgReport");
        var lTable = lPage.FindByName<CollectionView>("lvwHistory");
        Assert.True(Read(() => lTable.IsVisible));
        var lPoints = Read(() => (List<Data>)lTable.ItemsSource);
        Assert.Equal(14, lPoints.Count);
        Assert.Equal(new[] { "12/12/2026 08:04:00", "32mph", "Park Row, Leeds LS1 to Westgate, Wakefield WF1" }, Texts(Phone.Row(lTable, lPoints[1])));
    }

    [Fact]
    public void StartStopOnlyKeepsOnlyTheStartAndStopPoints()
    {
        var lPage = OpenHistory("Van 1", new DateTime(2026, 12, 12));
        Phone.WaitFor(() => Map(lPage).Pins.Count == 14, "the day");
        PickTheNoonJourney(lPage);

        // Turning on Start/Stop cuts the pins to four, each labelled Start or Stop, and lblFilter
        // names the filter; no "No history data" toast may appear.
        Phone.Toggle("switchMap", true);

        Phone.WaitFor(() => Map(lPage).Pins.Count == 4, "start and stop points");
        Assert.All(Read(() => Map(lPage).Pins.Select(p => p.Label).ToList()), l => Assert.Matches("^(Start|Stop) - ", l));
        Assert.Equal("Start/Stop", Text(lPage, "lblFilter"));
        Assert.DoesNotContain("No history data", Read(() => Phone.Toasts.ToList()));
    }

    [Fact]
    public void AJourneyPickedShowsOnlyItsPointsAndTheWholeDayComesBack()
    {
        var lPage = OpenHistory("Van 1", new DateTime(2026, 12, 12));
        Phone.WaitFor(() => Map(lPage).Pins.Count == 14, "the day");

        PickTheNoonJourney(lPage);
        // The picked journey's total is 8.39, half the day's 16.78, shown with "mi" where the day
        // total uses "miles".
        Assert.Equal("Total Distance: 8.39mi", Text(lPage, "lblTotalDistance"));

        // imgdesel clears the pick and the day's 14 pins and totals come back; picking the journey
        // again checks that a pick still works after deselecting.
        Phone.Tap("imgdesel");
        Phone.WaitFor(() => Map(lPage).Pins.Count == 14, "the whole day");
        Assert.Equal("Total Distance: 16.78miles", Text(lPage, "lblTotalDistance"));
        Assert.Equal("Avg Speed: 34mph", Text(lPage, "lblAvgSpeed"));

        PickTheNoonJourney(lPage);
    }

    [Fact]
    public void ADayWithoutDataShowsThePagesToastAndAnEmptyTable()
    {
        var lPage = OpenHistory("Van 1", new DateTime(2026, 12, 12));
        Phone.WaitFor(() => Map(lPage).Pins.Count == 14, "the day");

        // The day is drawn first, so the empty day must clear what is already on the page.
        Phone.PickDate(lPage.FindByName<CustomDatePicker>("dtpHistory"), new DateTime(2026, 12, 10));

        Phone.WaitFor(() => Phone.Toasts.Contains("No history data"), "the toast");
        Assert.Contains("No history found for selected date", Read(() => Phone.Toasts.ToList()));
        Assert.Empty(Read(() => Map(lPage).Pins));
        // With no data, each total shows a dash, and after the report icon the table's source is
        // null rather than an empty list.
        Assert.Equal(new[] { "Avg Speed: -", "Max Speed: -", "Total Distance: -" }, new[] { "lblAvgSpeed", "lblMaxSpeed", "lblTotalDistance" }.Select(l => Text(lPage, l)));

        Phone.Tap("imgReport");
        Assert.Null(Read(() => lPage.FindByName<CollectionView>("lvwHistory").ItemsSource));
    }

    [Fact]
    public void FencesShowOnTheHistoryMapAndStayWhenTheDayIsRedrawn()
    {
        var lPage = OpenHistory("Van 1", new DateTime(2026, 12, 12));
        Phone.WaitFor(() => Map(lPage).Pins.Count == 14, "the day");

        // Fences are turned on before the Start/Stop redraw, and three map elements remain
        // afterwards, so the fence shapes are not dropped with the old route.
        Phone.Tap("imgFence");
        Phone.Toggle("switchMap", true);

        Phone.WaitFor(() => Map(lPage).Pins.Count == 4, "the redrawn day");
        Assert.Equal(3, Read(() => Map(lPage).MapElements.Count));
    }
}
