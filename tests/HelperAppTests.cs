/*
 * Tests of the helper window that work through the registry and the form's controls. Each test
 * writes agent keys under HKLM SOFTWARE\MyUPSMonitor\Agents, either through ServiceRun or by hand,
 * and starts one or two PowerChuteStandIn servers. It then opens Form1, reads and sets its private
 * controls through reflection, and clicks its buttons. Last it checks the labels, the grids and
 * the registry values the form wrote. The registry must be set up before Open, because the form's
 * lists are checked right after it is shown. Close comes last, since closing also stores the
 * actions grid.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using SmartUPSHelperApp;
using Xunit;

namespace MyUPSMonitor.Tests
{
    /// <summary>
    /// Form1 as Program creates it, under X (xvfb-run), with the LDAP stand-in running (stubs/ldap/start.sh),
    /// on the tests' registry folder; the controls are driven as a user drives them.
    /// </summary>
    public class HelperAppTests
    {
        const string Agents = @"SOFTWARE\MyUPSMonitor\Agents\";
        /// <summary>
        /// Built with exactly one slash whether or not BaseDirectory ends in one, because the tests
        /// compare tbDLL's text and the stored DLLPath to this exact string.
        /// </summary>
        static readonly string agentDll = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/AgentPowerChuteWeb.dll";

        /// <summary>
        /// DoEvents handles the messages queued by showing the form before any test reads a
        /// control.
        /// </summary>
        static Form1 Open()
        {
            Form1 form = new Form1();
            form.Show();
            Application.DoEvents();
            return form;
        }

        /// <summary>
        /// Controls are private instance fields of Form1 looked up by field name, odd spellings
        /// included; a name with no such field makes GetField return null, and the test then fails
        /// with NullReferenceException.
        /// </summary>
        static T Get<T>(Form1 form, string control) =>
            (T)typeof(Form1).GetField(control, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        /// <summary>
        /// Setting SelectedIndex raises the box's change events as a user's pick does. An item that
        /// is not listed gives IndexOf -1, which clears the selection instead of failing.
        /// </summary>
        static void Pick(Form1 form, string comboBox, string item)
        {
            ComboBox box = Get<ComboBox>(form, comboBox);
            box.SelectedIndex = box.Items.IndexOf(item);
            Application.DoEvents();
        }

        /// <summary>
        /// Gives every cell value of the first row whose first cell equals name, in column order;
        /// First throws when no row matches, so a missing row fails the test.
        /// </summary>
        static object[] Row(DataGridView grid, string name) =>
            grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[0].Value == name).Cells.Cast<DataGridViewCell>().Select(c => c.Value).ToArray();

        /// <summary>
        /// Close runs the form's closing handling, which the last test relies on to store the
        /// actions grid before it reads the registry.
        /// </summary>
        static void Close(Form1 form)
        {
            form.Close();
            form.Dispose();
        }

        [Fact]
        public void OpensOnThisHostAndFillsThePickedAgent()
        {
            using (PowerChuteStandIn server = new PowerChuteStandIn("On Line", 42))
            {
                // ups1 comes from ServiceRun, while ups2 is built by hand with one action and
                // ups1's values, except that TimeFactor is 2500.
                ServiceRun.NewAgent("ups1", server, 1, 1, 1).Close();
                using (RegistryKey second = Registry.LocalMachine.CreateSubKey(Agents + "ups2"))
                {
                    ServiceRun.NewAction(second, "linux1", ("Type", "Unix-Linux"), ("Down", 5), ("Up", 20), ("TimeOut", 30),
                        ("HostName", "localhost"), ("UserID", "upstest"), ("Password", "host-pw"));
                    CopyValues(Registry.LocalMachine.OpenSubKey(Agents + "ups1"), second, "TimeFactor", 2500);
                }

                Form1 form = Open();
                Assert.Equal(Dns.GetHostName().ToLower(), Get<ComboBox>(form, "cbServers").Text);
                Assert.Contains("fileserver", Get<ComboBox>(form, "cbServers").Items.Cast<string>());
                // Sorted, so the test does not depend on the order in which the form lists agents.
                Assert.Equal(new[] { "ups1", "ups2" }, Get<ComboBox>(form, "cbAgentList").Items.Cast<string>().OrderBy(a => a));

                Pick(form, "cbAgentList", "ups2");
                Assert.Equal(agentDll, Get<TextBox>(form, "tbDLL").Text);
                // The form shows the stored TimeFactor divided by 1000: 2500 appears as 2.5, the
                // reverse of the save checked in the next test.
                Assert.Equal(2.5, double.Parse(Get<TextBox>(form, "tbAgantFactor").Text));
                Assert.Equal(1, Get<NumericUpDown>(form, "nurfon").Value);
                Assert.Contains("MyUPSMonitor.MyUPSAgent", Get<ComboBox>(form, "cbClass").Items.Cast<string>());
                Assert.Equal("MyUPSMonitor.MyUPSAgent", Get<ComboBox>(form, "cbClass").Text);
                Assert.Equal("GetMinutesRemaining", Get<ComboBox>(form, "cbfgmr").Text);
                Assert.Equal("GetStatus", Get<ComboBox>(form, "cbfgs").Text);
                Assert.Equal("IsOnBattery", Get<ComboBox>(form, "cbfiob").Text);
                Assert.Equal(new object[] { "Password", PowerChuteStandIn.Password }, Row(Get<DataGridView>(form, "dgvfiob"), "Password"));
                Assert.Equal(new object[] { "URLBase", server.URLBase }, Row(Get<DataGridView>(form, "dgvfgs"), "URLBase"));
                // The expected cells follow the grid's column order. Numbers loaded from the
                // registry come back as ints, while the later tests type them into new rows as
                // strings.
                Assert.Equal(new object[] { "linux1", "Unix-Linux", 5, 20, null, "localhost", null, 30, "upstest", "host-pw" },
                    Row(Get<DataGridView>(form, "actionGrid"), "linux1"));
                Close(form);
            }
        }

        /// <summary>
        /// Each value keeps its registry kind, so a DWord TimeFactor stays a DWord when its number
        /// is replaced.
        /// </summary>
        static void CopyValues(RegistryKey from, RegistryKey to, string changed, int value)
        {
            foreach (string name in from.GetValueNames())
            {
                to.SetValue(name, name == changed ? value : from.GetValue(name), from.GetValueKind(name));
            }
        }

        [Fact]
        public void GetStateAndSaveShowsTheUPSAndStoresTheAgentAsTheServiceReadsIt()
        {
            using (PowerChuteStandIn server = new PowerChuteStandIn("On Battery", 7))
            using (PowerChuteStandIn moved = new PowerChuteStandIn("On Battery", 7))
            {
                ServiceRun.NewAgent("ups1", server, 1, 1, 1).Close();
                Form1 form = Open();
                Assert.Equal("IsOnBattery", Get<ComboBox>(form, "cbfiob").Text); // else the test would end in a message box
                // Typed as 0.5 so that the save below can be checked to store 0.5 × 1000 = 500.
                Get<TextBox>(form, "tbAgantFactor").Text = "0.5";
                Get<Button>(form, "button1").PerformClick();
                // Runtime 7 is shown with two decimals.
                Assert.Equal("Get Remaining. Result is: 7.00", Get<Label>(form, "lblfgmr").Text);
                Assert.Equal("Get Status. Result is: On Battery", Get<Label>(form, "lblfgs").Text);
                Assert.Equal("Is On Battery. Result is: True", Get<Label>(form, "lblfiob").Text);

                using (RegistryKey saved = Registry.LocalMachine.OpenSubKey(Agents + "ups1"))
                {
                    Assert.Equal(500, saved.GetValue("TimeFactor"));
                    Assert.Equal(RegistryValueKind.DWord, saved.GetValueKind("TimeFactor"));
                    Assert.Equal(1, saved.GetValue("RefreshOffLine"));
                    Assert.Equal("MyUPSMonitor.MyUPSAgent", saved.GetValue("AgentClass"));
                    Assert.Equal("GetStatus", saved.GetValue("GetStatusFunction"));
                    Assert.Equal(server.URLBase, saved.GetValue("URLBase"));
                    // The stored password is what ServiceRun.EncryptPassword gives for the plain
                    // one, while the form's grids hold it in plain text, as the first test shows.
                    Assert.Equal(ServiceRun.EncryptPassword(PowerChuteStandIn.Password), saved.GetValue("Password"));
                }

                // the UPS's web server moved: its new address is typed into the status function's parameters
                Get<DataGridView>(form, "dgvfgs").Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[0].Value == "URLBase").Cells[1].Value = moved.URLBase;
                // A second click stores what was typed into the grid, so a save reads the
                // parameter grids again each time.
                Get<Button>(form, "button1").PerformClick();
                Assert.Equal(moved.URLBase, Registry.LocalMachine.OpenSubKey(Agents + "ups1").GetValue("URLBase"));

                Get<DataGridView>(form, "actionGrid").Rows.Add("svc1", "Service", "4", "15", null, null, "Spooler", "60", null, null);
                Get<ComboBox>(form, "cbAgentList").Text = "ups-main"; // a new name renames the agent
                // This save goes under the new name and carries along both the URL typed earlier
                // and the action row just added.
                Get<Button>(form, "button1").PerformClick();
                Assert.DoesNotContain("ups1", Get<ComboBox>(form, "cbAgentList").Items.Cast<string>());
                Close(form);
                // Only checked after Close, once the form has been disposed; the renamed key holds
                // the DLL path, the moved URL and the svc1 action.
                Assert.Null(Registry.LocalMachine.OpenSubKey(Agents + "ups1"));
                Assert.Equal(agentDll, Registry.LocalMachine.OpenSubKey(Agents + "ups-main").GetValue("DLLPath"));
                Assert.Equal(moved.URLBase, Registry.LocalMachine.OpenSubKey(Agents + "ups-main").GetValue("URLBase"));
                Assert.Equal("Spooler", Registry.LocalMachine.OpenSubKey(Agents + @"ups-main\Actions\svc1").GetValue("Service"));
            }
        }

        [Fact]
        public void CreateNewSetsUpAFirstAgent()
        {
            using (PowerChuteStandIn server = new PowerChuteStandIn("On Line", 42))
            {
                ServiceRun.NewAgent("ups1", server, 1, 1, 1).Close();
                // The whole program key is deleted, so the form opens with no agents and
                // everything below is set through its controls.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\MyUPSMonitor");
                Form1 form = Open();
                Assert.Empty(Get<ComboBox>(form, "cbAgentList").Items);

                Get<ComboBox>(form, "cbAgentList").Text = "ups1";
                Get<TextBox>(form, "tbDLL").Text = agentDll;
                Get<TextBox>(form, "tbAgantFactor").Text = "1";
                Pick(form, "cbClass", "MyUPSMonitor.MyUPSAgent");
                Assert.Contains("GetMinutesRemaining", Get<ComboBox>(form, "cbfgmr").Items.Cast<string>()); // else the test would end in a message box
                Pick(form, "cbfgmr", "GetMinutesRemaining");
                Pick(form, "cbfgs", "GetStatus");
                Pick(form, "cbfiob", "IsOnBattery");
                // Fills every parameter row of the three grids: URLBase gets the server's address,
                // UserName the user, and any other name the password.
                foreach (string grid in new[] { "dgvfgmr", "dgvfgs", "dgvfiob" })
                {
                    foreach (DataGridViewRow row in Get<DataGridView>(form, grid).Rows)
                    {
                        row.Cells[1].Value = (string)row.Cells[0].Value == "URLBase" ? server.URLBase
                            : (string)row.Cells[0].Value == "UserName" ? PowerChuteStandIn.User : PowerChuteStandIn.Password;
                    }
                }
                // button2 both stores the new agent and reads the UPS once, as the label and the
                // single listed agent show.
                Get<Button>(form, "button2").PerformClick();

                Assert.Equal("Get Status. Result is: On Line", Get<Label>(form, "lblfgs").Text);
                Assert.Equal(new[] { "ups1" }, Get<ComboBox>(form, "cbAgentList").Items.Cast<string>());
                using (RegistryKey saved = Registry.LocalMachine.OpenSubKey(Agents + "ups1"))
                {
                    Assert.Equal("MyUPSMonitor.MyUPSAgent", saved.GetValue("AgentClass"));
                    Assert.Equal("GetMinutesRemaining", saved.GetValue("GetRemainingFunction"));
                    Assert.Equal("IsOnBattery", saved.GetValue("IsOnBatteryFunction"));
                    Assert.Equal(PowerChuteStandIn.User, saved.GetValue("UserName"));
                }
                Close(form);
            }
        }

        [Fact]
        public void TheActionsGridIsStoredWhenAnotherAgentIsPickedAndWhenTheWindowCloses()
        {
            using (PowerChuteStandIn server = new PowerChuteStandIn("On Line", 42))
            {
                ServiceRun.NewAgent("ups1", server, 1, 1, 1).Close();
                Registry.LocalMachine.CreateSubKey(Agents + "ups2").Close();
                Form1 form = Open();
                Pick(form, "cbAgentList", "ups1");
                Get<DataGridView>(form, "actionGrid").Rows.Add("linux1", "Unix-Linux", "5", "20", null, "localhost", null, "30", "upstest", "host-pw");
                // Picking ups2 stores ups1's grid, and picking ups1 again stores ups2's rows, the
                // spare one with mostly empty cells included.
                Pick(form, "cbAgentList", "ups2");
                Get<DataGridView>(form, "actionGrid").Rows.Add("svc1", "Service", "4", "15", null, null, "Spooler", "60", null, null);
                Get<DataGridView>(form, "actionGrid").Rows.Add("spare", null, null, null, null, null, null, null, null, null);
                Pick(form, "cbAgentList", "ups1");
                Assert.NotNull(Registry.LocalMachine.OpenSubKey(Agents + @"ups2\Actions\spare")); // stored with no Type, Down or Up
                Pick(form, "cbAgentList", "ups2");
                DataGridView actions = Get<DataGridView>(form, "actionGrid");
                actions.Rows.Remove(actions.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[0].Value == "spare"));
                // Closing stores ups2's grid again, and its action keys now follow the grid's
                // rows, so the removed spare row loses its key.
                Close(form);
                Assert.Null(Registry.LocalMachine.OpenSubKey(Agents + @"ups2\Actions\spare")); // a removed row's action is deleted

                using (RegistryKey linux = Registry.LocalMachine.OpenSubKey(Agents + @"ups1\Actions\linux1"))
                {
                    Assert.Equal("localhost", linux.GetValue("HostName"));
                    Assert.Equal(ServiceRun.EncryptPassword("host-pw"), linux.GetValue("Password"));
                    // Down, Up and TimeOut were typed as the strings "5", "20" and "30" and are
                    // stored as the ints 5, 20 and 30.
                    Assert.Equal(new object[] { 5, 20, 30 }, new[] { "Down", "Up", "TimeOut" }.Select(n => linux.GetValue(n)));
                }
                using (RegistryKey service = Registry.LocalMachine.OpenSubKey(Agents + @"ups2\Actions\svc1"))
                {
                    Assert.Equal("Service", service.GetValue("Type"));
                    Assert.Equal("Spooler", service.GetValue("Service"));
                    // Typed as "60", stored as the int 60; the Service column's text goes to the
                    // Service value.
                    Assert.Equal(60, service.GetValue("TimeOut"));
                }
            }
        }
    }
}
