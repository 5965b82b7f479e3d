/*
 * Builds the window's list of provisioning items. For each public field of CONFIG_ITEM whose value
 * ends in "Checked" and whose General setting parses as true, a ProvisionItem row is added,
 * captioned with that value minus the suffix. IMEI and IMEI2 rows also get an input box whose text
 * is checked on Enter and marked PASS or FAIL.
 */
using System.Reflection;
using System.Windows.Forms;

namespace ProvisionTool
{
    public partial class Form1 : Form
    {
        private const string STATUS_PASS = "PASS";
        private const string STATUS_FAIL = "FAIL";

        public Form1()
        {
            InitializeComponent();
            Program.sExceptionAssist = new ExceptionAssist(this);

            // One row per switched-on "...Checked" item of the General section.
            foreach (FieldInfo field in typeof(CONFIG_ITEM).GetFields())
            {
                string item = (string)field.GetValue(null);
                bool isChecked;
                // A missing or unparsable setting counts as off: the default "False" and a failed
                // TryParse both skip the item.
                if (!item.EndsWith("Checked")
                    || !bool.TryParse(Program.sConfig.ReadString("General", item, "False"), out isChecked) || !isChecked)
                    continue;

                ProvisionItem row = new ProvisionItem();
                row.setCaption(item.Substring(0, item.Length - "Checked".Length));
                row.setStatus("");
                if (item == CONFIG_ITEM.IMEI || item == CONFIG_ITEM.IMEI2)
                {
                    row.showInput();
                    row.tbInput.Enabled = true;
                    row.tbInput.KeyDown += delegate(object sender, KeyEventArgs e)
                    {
                        if (e.KeyCode == Keys.Enter)
                            row.setStatus(Utils.CheckIMEIValidity(row.tbInput.Text) ? STATUS_PASS : STATUS_FAIL);
                    };
                }
                flpItems.Controls.Add(row);
            }
        }
    }
}
