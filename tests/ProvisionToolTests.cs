/*
 * Drives ProvisionTool's Form1 from a DefaultConfig.ini written in a temp working directory. It
 * checks which ProvisionItem rows the form builds and how the IMEI row judges input on Enter.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ProvisionTool;
using Xunit;

public class MainWindowTests
{
    static Label Status(ProvisionItem row)
    {
        return Helpers.Field<Label>(row, "labStatus");
    }

    [Fact]
    public void RowsFollowTheSwitchedOnItemsAndTheImeiRowsCheckOnEnter()
    {
        string old = Environment.CurrentDirectory;
        Environment.CurrentDirectory = Helpers.TempDir();
        // IMEI and SN are switched on and SSD off, so the form shows exactly the rows IMEI and SN,
        // in that order.
        File.WriteAllLines("DefaultConfig.ini", new[] { "[General]", "IMEIChecked=True", "SSDChecked=False", "SNChecked=True", "SwVer=1.0" });
        var form = new Form1();
        try
        {
            form.Show();
            var rows = Helpers.Field<FlowLayoutPanel>(form, "flpItems").Controls.Cast<ProvisionItem>().ToList();
            Assert.Equal(new[] { "IMEI", "SN" }, rows.Select(r => Helpers.Field<Label>(r, "labCaption").Text));
            // Only the IMEI row shows an enabled input box; the SN row hides its box.
            Assert.True(rows[0].tbInput.Visible && rows[0].tbInput.Enabled);
            Assert.False(rows[1].tbInput.Visible);

            rows[0].tbInput.Text = "490154203237518";
            Helpers.Press(rows[0].tbInput, Keys.Enter);
            Assert.Equal("PASS", Status(rows[0]).Text);
            // Changing only the last digit of the accepted IMEI turns the result to FAIL.
            rows[0].tbInput.Text = "490154203237517";
            Helpers.Press(rows[0].tbInput, Keys.Enter);
            Assert.Equal("FAIL", Status(rows[0]).Text);

            Helpers.Press(form, Keys.Control | Keys.Alt | Keys.O);
            Assert.Contains(Application.OpenForms.Cast<Form>(), f => f.Visible && f.Text == "ProvisionTool - 异常监测器");
        }
        finally
        {
            // Closes every open form, the monitor included, so no window outlives the test.
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                f.Close();
            Environment.CurrentDirectory = old;
        }
    }
}
