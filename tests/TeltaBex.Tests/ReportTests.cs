/*
 * Runs device reports through the reports popup. RunReport opens Van 1, waits for the two report
 * types, picks one with a date range and presses Go, landing on FleetReportViewer. The viewer's
 * PdfView receives a file path, which the tests open with PdfPig to check the rendered text. The
 * save icon shares that same file.
 */
using Maui.PDFView;
using TeltaBex.Controls;
using UglyToad.PdfPig;

namespace TeltaBex.Tests;

public class ReportTests : PhoneTest
{
    /// <summary>Opens Van 1, picks the report and the dates in the reports popup and presses Go.</summary>
    private void RunReport(string report, DateTime from, DateTime to)
    {
        OpenDevice(LogIn(), "Van 1");
        Phone.Tap("imgReports");
        Phone.WaitFor(() => Phone.Find<Picker>("cmbReports").Items.Count == 2, "the report types");
        Phone.Pick("cmbReports", report);
        Phone.PickDate(Phone.Find<CustomDatePicker>("dtpFrom"), from);
        Phone.PickDate(Phone.Find<CustomDatePicker>("dtpTo"), to);
        Phone.Click("Go");
        Phone.WaitForPage<FleetReportViewer>();
    }

    [Fact]
    public void APickedReportOpensAsThePdfOfTheDevicesRowsAndIsShared()
    {
        RunReport("Start and Stop Report", new DateTime(2026, 12, 12), new DateTime(2026, 12, 12));

        var lViewer = Phone.Find<PdfView>("pdfviewer");
        Phone.WaitFor(() => lViewer.Uri != null, "the report");
        string lFile = Read(() => lViewer.Uri);
        Assert.Equal("Report.pdf", Path.GetFileName(lFile));
        using (var lPdf = PdfDocument.Open(lFile))
        {
            string lText = string.Join("\n", lPdf.GetPages().Select(p => p.Text));
            // The start and stop report lists the 08:28 stop and its address but not the moving
            // point at 08:04 that the history table shows.
            Assert.Contains("Start and Stop Report: Van 1", lText);
            Assert.Contains("12/12/2026 08:28:00", lText);
            Assert.Contains("Westgate, Wakefield WF1", lText);
            Assert.DoesNotContain("08:04:00", lText);
        }

        Phone.Tap("imgSave");
        Assert.Equal(lFile, Phone.Shared.Single());
    }

    [Fact]
    public void AReportTheServerRefusesShowsThePagesToast()
    {
        // The from date falls after the to date, so the server refuses the report and the viewer
        // gets the page's toast and no file.
        RunReport("Journey Report", new DateTime(2026, 12, 13), new DateTime(2026, 12, 12));

        Phone.WaitFor(() => Phone.Toasts.Contains("Unable to retrieve report from this server at the moment"), "the toast");
        Assert.Null(Read(() => Phone.Find<PdfView>("pdfviewer").Uri));
    }

    [Fact]
    public void TheReportsOpenerIsHiddenWhenTheAccountHasNoReports()
    {
        // ShowVehicleReports false on account 101 hides the reports opener on the device list
        // page.
        Server.Store.Account(101)["Account"]["ShowVehicleReports"] = false;
        var lPage = LogIn();

        Assert.False(Read(() => lPage.FindByName<Label>("imgReports").IsVisible));
    }
}
