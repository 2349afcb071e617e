/*
 * Starts the updater form on its own thread against a prepared FTP tree and checks that a check
 * runs at start-up. That check must raise UpdatesFound with a notification and fill the list with
 * one row per app. Only IGCamara gets a versions.xml, install.xml, zip and icon, so it alone
 * should show an update while the other configured apps report a missing versions.xml.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DrariRio;
using Xunit;

namespace SelveBexUpdater.Tests;

[Collection("host")]
public sealed class StartTests
{
    private readonly HostFixture host;

    public StartTests(HostFixture host)
    {
        this.host = host;
    }

    [Fact]
    public void WindowChecksAtStartAndShowsEachAppsState()
    {
        host.WriteFile("/SelveBex/Windows/IGCamara/versions.xml", "<versions><version number=\"1.1\" /></versions>");
        host.WriteFile("/SelveBex/Windows/IGCamara/V1.1/install.xml", "<install><executable>IGCamara.exe</executable></install>");
        host.WriteZip("/SelveBex/Windows/IGCamara/V1.1/app.zip", "IGCamara.exe", "1.1");
        // A 16x16 PNG is saved beside the zip under FtpRoot as that version's icon.
        using (var icon = new Bitmap(16, 16)) icon.Save(Path.Combine(host.FtpRoot, "SelveBex/Windows/IGCamara/V1.1/app.png"), ImageFormat.Png);
        string[][]? rows = null;
        string? notification = null;

        // Windows Forms needs an STA thread running its own message loop, so the form runs here
        // while the test thread waits on Join.
        var thread = new Thread(() =>
        {
            var form = DrariRio.Program.CreateUpdaterForm(host.Paths, host.Configuration);
            var list = form.Controls.OfType<ListView>().Single();
            form.UpdatesFound += (s, text) =>
            {
                notification = text;
                // Each row is the item's ImageKey followed by every subitem text, so row[0] is the
                // image key and row[1] the item text.
                rows = list.Items.Cast<ListViewItem>()
                    .Select(item => new[] { item.ImageKey }.Concat(item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(sub => sub.Text)).ToArray())
                    .ToArray();
                // Ending the loop from inside the handler makes Application.Run return, so the
                // form is disposed and the thread finishes.
                System.Windows.Forms.Application.ExitThread();
            };
            System.Windows.Forms.Application.Run(form);
            form.Dispose();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Join returns false if UpdatesFound never fires within 60 seconds.
        Assert.True(thread.Join(TimeSpan.FromSeconds(60)));

        Assert.Equal("Atualizações disponíveis: IGCamara", notification);
        Assert.Equal(new[] { "IGCamara", "IGInicioLinha", "InspGest", "IGServico IIS" }, rows!.Select(row => row[1]));
        Assert.Equal(new[] { "IGCamara", "IGCamara", "-", "1.1" }, rows[0].Take(4));
        Assert.Equal(new[] { "Atualização disponível", "" }, rows[0].Skip(5));
        Assert.All(rows.Skip(1), row => Assert.Equal(new[] { "Não instalado", "Sem versions.xml no FTP" }, row.Skip(5)));
    }
}
