/*
 * Lets the user pick a computer from the local LDAP domain, then edits the UPS agent settings
 * stored under SOFTWARE\MyUPSMonitor\Agents in that computer's HKLM registry, locally or through a
 * remote registry connection. Choosing a server opens myRemoteRootKey and lists the agents;
 * choosing an agent loads its values, which in turn loads the agent DLL by reflection to fill the
 * class and method lists and the parameter grids. The three flags updateReg, saveActions and
 * updateAgent are switched off around programmatic changes so that cascading change events don't
 * write to the registry or reconnect. The two buttons can test the three chosen agent methods
 * locally, and then write everything back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Net;
using System.DirectoryServices;
using System.Reflection;

namespace SmartUPSHelperApp
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// The registry key of the agent currently being edited; most handlers read and write
        /// through it, and several methods reassign it.
        /// </summary>
        private RegistryKey myAPCAgentReg = null;
        /// <summary>
        /// HKLM of the selected server: Registry.LocalMachine for this computer, otherwise a remote
        /// base key. It is assigned only in cbServers_TextChanged, so everything that opens agent
        /// keys depends on that handler having run first.
        /// </summary>
        private RegistryKey myRemoteRootKey= null;
        /// <summary>
        /// Lower-cased name of the server in use; used to build UNC paths to remote DLLs and to
        /// restore cbServers after a failed connection.
        /// </summary>
        private string actServer;
        /// <summary>
        /// Name of the agent whose action grid is shown; it is read before switching so the
        /// outgoing agent's actions are saved under the right key.
        /// </summary>
        private string myAgentName;
        /// <summary>
        /// While false, the function combo handlers don't store the selected function name, so
        /// filling the lists programmatically doesn't overwrite stored settings.
        /// </summary>
        private bool updateReg;
        /// <summary>
        /// While false, cbServers_TextChanged does nothing; this stops setting cbServers.Text from
        /// code from starting a reconnection.
        /// </summary>
        private bool updateAgent;
        /// <summary>
        /// While false, saveActionGrid writes nothing, so the rows still in actionGrid aren't saved
        /// under a newly loaded agent.
        /// </summary>
        private bool saveActions;
        /// <summary>
        /// True when the selected server is this computer; only then are DLLs loaded from their own
        /// path and agents tested before saving.
        /// </summary>
        private bool localAgent;
        private Assembly agentAssambly;
        private Type thisAgent;

        /// <summary>
        /// Registry writes and action saves stay off until the server list and agents are loaded,
        /// because filling them raises selection events.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
            updateReg = false;
            saveActions = false;

            // Setting cbServers.Text inside fillServerList raises the server handler, which opens
            // myRemoteRootKey and lists the agents itself.
            fillServerList();
            fillAgents();

            
            updateReg = true;
            saveActions = true;

        }

        /// <summary>
        /// Lists every computer object in the local computer's domain in cbServers and then selects
        /// this computer.
        /// </summary>
        private void fillServerList()
        {
            //Get Computer Hostname and the first part of the FQDN (including the
            //first dot. This is used to create an LDAP connection.
            String dnsHost = Dns.GetHostEntry("localhost").HostName;
            // Drops the first DNS label, so a host entry "a.b.c" gives "b.c"; a name with no dot
            // is kept whole because IndexOf returns -1.
            String hostName = dnsHost.Substring(dnsHost.IndexOf(".") + 1);

            // Keeps the handler from connecting while items are being added; it is turned back on
            // just before the final Text assignment, which is meant to trigger a connection.
            updateAgent = false;
            //Create an LDAP connection for the sub domain of the local computer
            //(We can't use "LDAP://Rootdomain" because that will start a search
            //in the Global Catalog, which only contains a partial attribute set)

            DirectoryEntry myLdapConnection = new DirectoryEntry("LDAP://" + hostName);

            DirectorySearcher search = new DirectorySearcher(myLdapConnection);
            search.Filter = ("(objectClass=computer)");
            // Both limits are set to the largest value so that large domains are returned through
            // paging and the results aren't cut short.
            search.SizeLimit = Int32.MaxValue;
            search.PageSize = Int32.MaxValue;

            //Iterate through results.
            foreach (SearchResult sr in search.FindAll())
            {
                String cName = sr.GetDirectoryEntry().Name;

                // Directory entry names come back as "CN=name"; the prefix is removed so the list
                // holds bare computer names, e.g. "CN=PC7" becomes "pc7".
                if (cName.StartsWith("CN=", StringComparison.OrdinalIgnoreCase)) cName = cName.Remove(0, 3);

                cbServers.Items.Add(cName.ToLower());
            }
            search.Dispose();
            myLdapConnection.Dispose();
        
            actServer = Dns.GetHostName().ToLower();
            localAgent=true;
            button1.Text = "GetState && Save";
            updateAgent = true;
            cbServers.Text = Dns.GetHostName();
        }

        /// <summary>
        /// Rebuilds the agent list from the subkey names of Agents, creating that key if it is
        /// missing.
        /// </summary>
        private void fillAgents()
        {
            myAPCAgentReg = myRemoteRootKey.CreateSubKey(@"SOFTWARE\MyUPSMonitor\Agents");

            updateReg = false;
            cbAgentList.Items.Clear();
            foreach (string myVal in myAPCAgentReg.GetSubKeyNames())
            {
                cbAgentList.Items.Add(myVal);
            }
            if (cbAgentList.Items.Count > 0)
            {
                // Selecting the first agent raises cbAgentList_SelectedIndexChanged, which saves
                // the previous agent's actions and loads this one.
                cbAgentList.SelectedIndex = 0;
            }
            updateReg = true;
        }
        /// <summary>
        /// Saves the actions of the agent being left, then loads the selected agent's settings into
        /// the controls and its actions into actionGrid.
        /// </summary>
        private void cbAgentList_SelectedIndexChanged(object sender, EventArgs e)
        {
            
            if (!String.IsNullOrEmpty(myAgentName))
            {
                // myAgentName still holds the previous agent here; it is updated only after the
                // new key has been loaded.
                saveActionGrid(myAgentName);
            }
            updateReg = false;

                myAPCAgentReg = myRemoteRootKey.CreateSubKey(@"SOFTWARE\MyUPSMonitor\Agents\" + cbAgentList.Text);

                // Every field is reset first so that values missing from the registry show as
                // blank or zero. Clearing tbDLL also makes the next assignment raise TextChanged
                // even when two agents use the same DLL path.
                tbDLL.Text = "";
                tbAgantFactor.Text = "0";
                nurfon.Value = 0;
                nurof.Value = 0;

                try
                {
                    tbDLL.Text = (string)myAPCAgentReg.GetValue("DLLPath");
                    // TimeFactor is stored as an integer in thousandths: a stored 1500 is shown as
                    // 1.500. If the value is missing, unboxing null throws, so the rest of the
                    // block is skipped and the defaults remain.
                    tbAgantFactor.Text = ((double)(Int32)(myAPCAgentReg.GetValue("TimeFactor"))/1000).ToString("#,##0.000");
                    nurfon.Value=(int)myAPCAgentReg.GetValue("RefreshOnLine");
                    nurof.Value=(int)myAPCAgentReg.GetValue("RefreshOffLine");

                }
                catch { };
            myAgentName = cbAgentList.Text;
            fillActionGrid(myAgentName);
            updateReg = true;
        }

        /// <summary>
        /// Loads the agent assembly named in tbDLL and lists its types in cbClass, then fills the
        /// method lists. Any load failure, including while the text is only partly typed, is
        /// swallowed and leaves the lists empty.
        /// </summary>
        private void tbDLL_TextChanged(object sender, EventArgs e)
        {
            updateReg = false;

            cbClass.Items.Clear();
            cbfgmr.Items.Clear();
            cbfgs.Items.Clear();
            cbfiob.Items.Clear();

            //DllPath ist filled with the \\ComputerName\C$\UPSHelperAgent\.........
            try
            {
                // For a remote server the local path is turned into an administrative-share path:
                // with actServer "srv", "C:\Agents\a.dll" becomes "\\srv\C$\Agents\a.dll". Every
                // colon in the path becomes a dollar sign.
                agentAssambly = System.Reflection.Assembly.LoadFile(localAgent ? tbDLL.Text : @"\\" + actServer +
                    @"\" + tbDLL.Text.Replace(@":", "$"));
                foreach (Type myType in agentAssambly.GetTypes())
                {
                    cbClass.Items.Add(myType.FullName);
                }
                if (cbClass.Items.Count > 0) cbClass.SelectedIndex = 0;

                // Index 0 is the default; the stored AgentClass replaces it only when that type
                // exists in the loaded assembly.
                if (cbClass.Items.Contains((string)myAPCAgentReg.GetValue("AgentClass"))) cbClass.Text = (string)myAPCAgentReg.GetValue("AgentClass");

                fillFunctions();
            } catch {};

            updateReg = true;
        }

        /// <summary>
        /// The previous updateReg value is restored rather than set to true, so a call nested
        /// inside another handler that has turned writes off doesn't turn them back on early.
        /// </summary>
        private void cbClass_SelectedIndexChanged(object sender, EventArgs e)
        {
            Boolean tmpUpdRegValue = updateReg;

            updateReg = false;
            try
            {
                fillFunctions();
            } catch {};
            updateReg = tmpUpdRegValue;
        }

        /// <summary>
        /// Lists all public methods of the chosen class, including inherited ones, in each of the
        /// three function combos. Selecting an entry raises that combo's handler, which loads the
        /// matching parameter grid.
        /// </summary>
        private void fillFunctions()
        {
            cbfgmr.Items.Clear();
            cbfgs.Items.Clear();
            cbfiob.Items.Clear();

            // Throws when cbClass.Text doesn't name a type in the assembly; both callers catch
            // this.
            thisAgent = agentAssambly.GetType(cbClass.Text);

            foreach (MethodInfo myMeth in thisAgent.GetMethods())
            {
                cbfgmr.Items.Add(myMeth.Name);
                cbfgs.Items.Add(myMeth.Name);
                cbfiob.Items.Add(myMeth.Name);
            }

            if (cbfgmr.Items.Count > 0) cbfgmr.SelectedIndex = 0;
            if (cbfgs.Items.Count > 0) cbfgs.SelectedIndex = 0;
            if (cbfiob.Items.Count > 0) cbfiob.SelectedIndex = 0;

            // The stored function names win over index 0, but only when the class still has a
            // method with that name.
            if (cbfgmr.Items.Contains((string)myAPCAgentReg.GetValue("GetRemainingFunction"))) cbfgmr.Text = (string)myAPCAgentReg.GetValue("GetRemainingFunction");
            if (cbfgs.Items.Contains((string)myAPCAgentReg.GetValue("GetStatusFunction"))) cbfgs.Text=(string)myAPCAgentReg.GetValue("GetStatusFunction");
            if (cbfiob.Items.Contains((string)myAPCAgentReg.GetValue("IsOnBatteryFunction"))) cbfiob.Text = (string)myAPCAgentReg.GetValue("IsOnBatteryFunction");
        }
        /// <summary>
        /// Turns a password into the byte array kept in the registry. The UTF-16 bytes are
        /// Base64-encoded, each ASCII code is squared and written as five digits (for 'A', 65 gives
        /// "04225"), the digit string is Base64-encoded again, and each resulting byte b is stored
        /// as 255 minus b.
        /// </summary>
        private byte[] encryptPassword(string clearText)
        {
            byte[] b;

            string sPart1 = "";

            byte[] bPart1 = System.Text.Encoding.ASCII.GetBytes(
                Convert.ToBase64String(
                System.Text.Encoding.Unicode.GetBytes(clearText), 
                Base64FormattingOptions.InsertLineBreaks));

            foreach(byte enc in bPart1)
            {
                // The largest code that occurs is 122, and 122 squared is 14884, so five digits
                // always hold the square, as decryptPassword requires.
                sPart1=sPart1+((uint)enc*(uint)enc).ToString("D5");
            }
                
            int i=0;
            sPart1=Convert.ToBase64String(
                System.Text.Encoding.ASCII.GetBytes(sPart1),
                Base64FormattingOptions.InsertLineBreaks);

            b = new byte[sPart1.Length];

            bPart1= System.Text.Encoding.ASCII.GetBytes(sPart1);
            foreach(byte enc in bPart1)
            {
                b[i++] = (byte)(255 - enc);
            }
            return b;
        }

        /// <summary>
        /// Undoes encryptPassword step by step: 255 minus each byte, Base64 decoding, five digits
        /// at a time to a square root (sqrt of 4225 is 65, 'A'), a final Base64 decoding and UTF-16
        /// decoding. A missing value (null) gives an empty string.
        /// </summary>
        private string decryptPassword(byte[] encoded)
        {
            if (encoded == null)
            {
                return "";
            }
            else
            {
                string u, k;
                u = "";
                k = "";
                foreach (byte enc in encoded)
                {
                    char[] ch = Encoding.ASCII.GetChars(new byte[]{(byte)(255 - enc)});
                    foreach (char c in ch)
                    {
                        k = k + c;
                    }
                }

                foreach (char c in System.Text.Encoding.ASCII.GetChars(Convert.FromBase64String(k)))
                {
                    u += c.ToString();
                }

                k = "";

                // Relies on the digit string being a whole number of five-digit groups; any other
                // length makes Substring throw.
                for (int i = 0; i < u.Length; i += 5)
                {
                    k = k + (char)Math.Sqrt(uint.Parse(u.Substring(i, 5)));
                }


                u = "";

                foreach (char c in System.Text.Encoding.Unicode.GetChars(Convert.FromBase64String(k)))
                {
                    u += c.ToString();
                }
                return u;
            }
        }
        /// <summary>
        /// Fills actionGrid from the Actions subkeys of the given agent, one row per action, in the
        /// column order of actionGrid. The agent key and its Actions key are created if they are
        /// missing.
        /// </summary>
        private void fillActionGrid(string myAgentName)
        {
            myAPCAgentReg = myRemoteRootKey.CreateSubKey(@"SOFTWARE\MyUPSMonitor\Agents\" + myAgentName);
            RegistryKey actionKey = myAPCAgentReg.CreateSubKey("Actions");

            actionGrid.Rows.Clear();

            RegistryKey actValue;

            foreach(string actName in actionKey.GetSubKeyNames())
            {
                actValue = actionKey.OpenSubKey(actName);


                // Missing values become empty cells; a missing Password shows as an empty string
                // because decryptPassword returns "" for null.
                actionGrid.Rows.Add(new object[] { 
                        actName,
                        (string)actValue.GetValue("Type"),
                        actValue.GetValue("Down"),
                        actValue.GetValue("Up"),
                        (string)actValue.GetValue("State"),
                        (string)(actValue.GetValue("HostName")),
                        (string)(actValue.GetValue("Service")),
                        (actValue.GetValue("TimeOut")),
                        (string)(actValue.GetValue("UserID")),
                        decryptPassword((byte[])actValue.GetValue("Password"))});
                actValue.Close();
            }
        }
        /// <summary>
        /// Writes actionGrid back to the Actions subkey of the given agent. Cells 0 to 9 are the
        /// actionGrid columns Name through Password; cell 4, State, is only displayed and never
        /// written.
        /// </summary>
        private void saveActionGrid(String myAgentName)
        {
            if (saveActions)
            {
                myAPCAgentReg = myRemoteRootKey.CreateSubKey(@"SOFTWARE\MyUPSMonitor\Agents\" + myAgentName);
                // Actions is created here only when the agent key has no subkeys, so that
                // OpenSubKey below finds it.
                if (myAPCAgentReg.GetSubKeyNames().Length == 0)
                {
                    myAPCAgentReg.CreateSubKey("Actions");
                }
                RegistryKey actionKey = myAPCAgentReg.OpenSubKey("Actions",true);

                int prIntValue;

                // an action whose row was removed from the grid is deleted
                foreach (string myAct in actionKey.GetSubKeyNames())
                {
                    // Compares names ignoring case, so renaming an action only by changing its
                    // case keeps its key.
                    if (!actionGrid.Rows.Cast<DataGridViewRow>().Any(myRow => String.Equals((string)myRow.Cells[0].Value, myAct, StringComparison.OrdinalIgnoreCase)))
                    {
                        actionKey.DeleteSubKeyTree(myAct);
                    }
                }


                foreach(DataGridViewRow myRow in actionGrid.Rows)
                {
                    // Rows without a name are skipped; this includes the empty new-row line at the
                    // bottom of the grid.
                    if (!String.IsNullOrEmpty((string)myRow.Cells[0].Value))
                    {
                        RegistryKey actValue = actionKey.CreateSubKey(
                            (string)myRow.Cells[0].Value, 
                            RegistryKeyPermissionCheck.ReadWriteSubTree);

                        // An empty text or a number that doesn't parse leaves any value already
                        // stored for that field unchanged; nothing is ever deleted here. "15" in
                        // Down is stored as the integer 15, while "abc" is ignored.
                        if (!String.IsNullOrEmpty((string)myRow.Cells[1].Value))
                        {
                            actValue.SetValue("Type", (string)myRow.Cells[1].Value);
                        }
                        if (myRow.Cells[2].Value != null)
                        {
                            if (int.TryParse(myRow.Cells[2].Value.ToString(), out prIntValue))
                            {
                                actValue.SetValue("Down", prIntValue);
                            }
                        }
                        if (myRow.Cells[3].Value != null)
                        {
                            if (int.TryParse(myRow.Cells[3].Value.ToString(), out prIntValue))
                            {
                                actValue.SetValue("Up", prIntValue);
                            }
                        }
                        if (!String.IsNullOrEmpty((string)myRow.Cells[5].Value))
                        {
                            actValue.SetValue("HostName", (string)myRow.Cells[5].Value);
                        }
                        if (!String.IsNullOrEmpty((string)myRow.Cells[6].Value))
                        {
                            actValue.SetValue("Service", (string)myRow.Cells[6].Value);
                        }
                        if (myRow.Cells[7].Value != null)
                        {
                            if (int.TryParse(myRow.Cells[7].Value.ToString(), out prIntValue))
                            {
                                actValue.SetValue("TimeOut", prIntValue);
                            }
                        }
                        if (!String.IsNullOrEmpty((string)myRow.Cells[8].Value))
                        {
                            actValue.SetValue("UserID", (string)myRow.Cells[8].Value);
                        }
                        if (!String.IsNullOrEmpty((string)myRow.Cells[9].Value))
                        {
                            actValue.SetValue("Password", encryptPassword((string)myRow.Cells[9].Value));
                        }
                        actValue.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Saves the current agent's actions on exit; saveActionGrid writes nothing if saveActions
        /// is false at that moment.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            saveActionGrid(myAgentName);
        }

        /// <summary>
        /// When the user picks a method, its name is stored as GetRemainingFunction; in every case
        /// the grid is refilled with the method's parameters. Each parameter's value is read from
        /// an agent value of the same name, so parameters with the same name share one stored value
        /// across all three functions.
        /// </summary>
        private void cbfgmr_SelectedIndexChanged(object sender, EventArgs e)
        {
            Boolean tmpUpdRegValue = updateReg;

            if (updateReg)
            {
                myAPCAgentReg.SetValue("GetRemainingFunction", cbfgmr.Text);
            }

            updateReg = false;
            dgvfgmr.Rows.Clear();
            ParameterInfo[] pinfo = thisAgent.GetMethod(cbfgmr.Text).GetParameters();
            foreach (ParameterInfo param in pinfo)
            {
                // Only a parameter named exactly "Password" is stored as encrypted bytes; every
                // other value is shown as stored, or left empty when missing.
                if (param.Name == "Password")
                {
                dgvfgmr.Rows.Add(param.Name, 
                    decryptPassword((byte[])myAPCAgentReg.GetValue(param.Name)));
                }
                else
                {
                dgvfgmr.Rows.Add(param.Name, myAPCAgentReg.GetValue(param.Name));
                }
            }
            updateReg = tmpUpdRegValue;
        }

        /// <summary>
        /// Same as cbfgmr_SelectedIndexChanged, but for the status function, its grid and the
        /// GetStatusFunction value.
        /// </summary>
        private void cbfgs_SelectedIndexChanged(object sender, EventArgs e)
        {
            Boolean tmpUpdRegValue = updateReg;

            if (updateReg)
            {
                myAPCAgentReg.SetValue("GetStatusFunction", cbfgs.Text);
            }

            updateReg = false;
            dgvfgs.Rows.Clear();
            ParameterInfo[] pinfo = thisAgent.GetMethod(cbfgs.Text).GetParameters();
            foreach (ParameterInfo param in pinfo)
            {
                if (param.Name == "Password")
                {
                    dgvfgs.Rows.Add(param.Name,
                        decryptPassword((byte[])myAPCAgentReg.GetValue(param.Name)));
                }
                else
                {
                    dgvfgs.Rows.Add(param.Name, myAPCAgentReg.GetValue(param.Name));
                }
            }
            updateReg = tmpUpdRegValue;
        }

        /// <summary>
        /// Same as cbfgmr_SelectedIndexChanged, but for the on-battery function, its grid and the
        /// IsOnBattery function value.
        /// </summary>
        private void cbfiob_SelectedIndexChanged(object sender, EventArgs e)
        {
            Boolean tmpUpdRegValue = updateReg;

            if (updateReg)
            {
                myAPCAgentReg.SetValue("IsOnBatteryFunction", cbfiob.Text);
            }


            updateReg = false;
            dgvfiob.Rows.Clear();
            ParameterInfo[] pinfo = thisAgent.GetMethod(cbfiob.Text).GetParameters();
            foreach (ParameterInfo param in pinfo)
            {
                if (param.Name == "Password")
                {
                dgvfiob.Rows.Add(param.Name,
                    decryptPassword((byte[])myAPCAgentReg.GetValue(param.Name)));
                }
                else
                {
                dgvfiob.Rows.Add(param.Name, myAPCAgentReg.GetValue(param.Name));
                }
            }
            updateReg = tmpUpdRegValue;

        }

        /// <summary>
        /// Returns the Value cell of the row whose name matches, ignoring case, or null when no row
        /// matches; if several rows match, the last one is used.
        /// </summary>
        private object getParamValueByName(DataGridViewRowCollection myRows, string myParamName)
        {
            object returnValue = null;

            foreach (DataGridViewRow myRow in myRows)
            {
                if (((string)myRow.Cells[0].Value).ToLower() == myParamName.ToLower())
                {
                    returnValue = myRow.Cells[1].Value;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// The remaining function's parameters, then those changed in the status and on-battery functions' grids
        /// </summary>
        private List<DataGridViewRow> getParamRowsToSave()
        {
            // Because of where the brackets sit, the filter applies only to the status and
            // on-battery rows: a row from those grids is kept only when its value (empty if null)
            // differs from the stored value (or the decrypted password). Every remaining-function
            // row is kept.
            return dgvfgmr.Rows.Cast<DataGridViewRow>().Concat(dgvfgs.Rows.Cast<DataGridViewRow>().Concat(dgvfiob.Rows.Cast<DataGridViewRow>())
                .Where(myRow => !Equals(myRow.Cells[1].Value ?? "", (string)myRow.Cells[0].Value == "Password" ? decryptPassword((byte[])myAPCAgentReg.GetValue("Password")) : myAPCAgentReg.GetValue((string)myRow.Cells[0].Value) ?? ""))).ToList();
        }

        /// <summary>
        /// "GetState &amp; Save": for a local server it first calls the three chosen static methods
        /// with the grid values and shows the results; any failure shows a message and saves
        /// nothing. For a remote server it saves without testing.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            bool tmpGetValue = true;
            string myNameStr=cbAgentList.Text;
            int tmpInt;
            String tmpStr;
            Boolean tmpBool;

            //Set TimeFactor to Regsitry
            UInt32 timeFactor = (UInt32)((Double.Parse(tbAgantFactor.Text))*1000);

            //Set RefreshOnLine to Registry
            int refreshOnLine =(int)(nurfon.Value);

            //Set RefreshOffLine to Registry
            int refreshOffLine = (int)(nurof.Value);

            //Set DLL
            String dllPath = tbDLL.Text;
            //Set Class
            String agClass = cbClass.Text;

            if (localAgent)
            {
                try
                {
                    //Testing Agent
                    Assembly tstAgent = Assembly.LoadFile(dllPath);
                    // The two true arguments make a missing class throw instead of returning null,
                    // and match the class name ignoring case.
                    Type tstType = tstAgent.GetType(agClass, true, true);

                    //Set FGMR
                    String fgmrFunc = cbfgmr.Text;
                    //Set FGR Pars
                    ParameterInfo[] fgmrPInfo = ((MethodInfo)(tstType.GetMember(fgmrFunc)[0])).GetParameters();
                    object[] fgmrParList = new object[fgmrPInfo.Length];
                    for (int i = 0; i < fgmrPInfo.Length; i++)
                    {
                        fgmrParList[i] = getParamValueByName(dgvfgmr.Rows, fgmrPInfo[i].Name);
                    }
                    //Set FGS
                    String fgsFunc = cbfgs.Text;

                    //Set FGS Pars
                    ParameterInfo[] fgsPInfo = ((MethodInfo)(tstType.GetMember(fgsFunc)[0])).GetParameters();
                    object[] fgsParList = new object[fgsPInfo.Length];
                    for (int i = 0; i < fgsPInfo.Length; i++)
                    {
                        fgsParList[i] = getParamValueByName(dgvfgs.Rows, fgsPInfo[i].Name);
                    }
                    //Set iOB
                    String iobFunc = cbfiob.Text;

                    //Set iOB Pars
                    ParameterInfo[] iobPInfo = ((MethodInfo)(tstType.GetMember(iobFunc)[0])).GetParameters();
                    object[] iobParList = new object[iobPInfo.Length];
                    for (int i = 0; i < iobPInfo.Length; i++)
                    {
                        iobParList[i] = getParamValueByName(dgvfiob.Rows, iobPInfo[i].Name);
                    }

                    //Call Agent Functions
                    tmpInt = (int)tstType.InvokeMember(fgmrFunc,
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod,
                        null, null, fgmrParList);
                    tmpStr = (string)tstType.InvokeMember(fgsFunc,
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod,
                        null, null, fgsParList);
                    tmpBool = (bool)tstType.InvokeMember(iobFunc,
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod,
                        null, null, iobParList);

                    //Show function result
                    lblfgmr.Text = "Get Remaining. Result is: " + tmpInt.ToString("#,##0.00");
                    lblfgs.Text = "Get Status. Result is: " + tmpStr;
                    lblfiob.Text = "Is On Battery. Result is: " + tmpBool.ToString();


                }
                catch (Exception ex)
                {
                    lblfgmr.Text = "Get Remaining";
                    lblfgs.Text = "Get Status";
                    lblfiob.Text = "Is On Battery";
                    tmpGetValue = false;
                    MessageBox.Show("Exception thrown while querying the UPS:" + "\r\n" + ex.Message, "Error!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }


            }

            if (tmpGetValue)
            {
                // Collected before anything is written, while myAPCAgentReg still holds the values
                // the grids were compared against.
                List<DataGridViewRow> myParamRows = getParamRowsToSave();


                // When the name typed in cbAgentList no longer matches the key being edited, the
                // key is copied to the new name and the old one removed, so the agent and its
                // actions move together.
                if (!String.Equals(myAPCAgentReg.Name, @"HKEY_LOCAL_MACHINE\SOFTWARE\MyUPSMonitor\Agents\" + myNameStr, StringComparison.OrdinalIgnoreCase))
                {
                    myAPCAgentReg = RenameSubKey(myAPCAgentReg, myNameStr);
                    myAgentName = myNameStr;
                }

                myAPCAgentReg.SetValue("AgentClass", agClass);
                myAPCAgentReg.SetValue("DLLPath", dllPath, RegistryValueKind.ExpandString);
                myAPCAgentReg.SetValue("GetRemainingFunction", cbfgmr.Text);
                myAPCAgentReg.SetValue("GetStatusFunction", cbfgs.Text);
                myAPCAgentReg.SetValue("IsOnBatteryFunction", cbfiob.Text);
                myAPCAgentReg.SetValue("TimeFactor", timeFactor, RegistryValueKind.DWord);
                myAPCAgentReg.SetValue("RefreshOnLine", refreshOnLine, RegistryValueKind.DWord);
                myAPCAgentReg.SetValue("RefreshOffLine", refreshOffLine, RegistryValueKind.DWord);

                foreach (DataGridViewRow myRow in myParamRows)
                {
                    if ((string)myRow.Cells[0].Value == "Password")
                        {
                        myAPCAgentReg.SetValue((string)myRow.Cells[0].Value, 
                            encryptPassword((string)myRow.Cells[1].Value));
                        }
                    else
                    {
                        myAPCAgentReg.SetValue((string)myRow.Cells[0].Value, (string)myRow.Cells[1].Value);
                    }

                }
                // Reloading the functions makes the parameter grids show the values just saved.
                cbClass_SelectedIndexChanged(sender, e); // the grids show the saved parameters again
                // After a rename the new name is not in the list yet; fillAgents reloads the list,
                // and selecting the new name loads that agent.
                if (myAgentName == myNameStr && !cbAgentList.Items.Contains(myNameStr))
                {
                    fillAgents();
                    cbAgentList.SelectedIndex = cbAgentList.Items.IndexOf(myNameStr);
                }
            }
 



        }
        /// <summary>
        /// Renames a subkey of parentKey by copying it with everything under it and then deleting
        /// the original; it returns true in every case that doesn't throw.
        /// </summary>
        public bool RenameSubKey(RegistryKey parentKey,string subKeyName, string newSubKeyName)
        {
            CopyKey(parentKey, subKeyName, newSubKeyName);
            parentKey.DeleteSubKeyTree(subKeyName);
            return true;
        }

        /// <summary>
        /// Renames the given key and returns the renamed key opened for writing. Its parent path is
        /// taken from the full key name by dropping the 19-character "HKEY_LOCAL_MACHINE\" prefix
        /// and the last segment, then opened under myRemoteRootKey.
        /// </summary>
        public RegistryKey RenameSubKey(RegistryKey subKey, string newSubKeyName)
        {
            string subKeyName =subKey.Name.Substring(subKey.Name.LastIndexOf(@"\")+1);
            RegistryKey parentKey =
                myRemoteRootKey.OpenSubKey(subKey.Name.Substring(19,subKey.Name.LastIndexOf(@"\")-19),true);

            CopyKey(parentKey,subKeyName,newSubKeyName);
            parentKey.DeleteSubKeyTree(subKeyName);
            return parentKey.OpenSubKey(newSubKeyName, true);
        }
        /// <summary>
        /// Creates newKeyName under parentKey and copies every value and subkey of keyNameToCopy
        /// into it; a destination that already exists is merged into rather than replaced.
        /// </summary>
        public bool CopyKey(RegistryKey parentKey,string keyNameToCopy, string newKeyName)
        {
            //Create new key
            RegistryKey destinationKey =parentKey.CreateSubKey(newKeyName);

            //Open the sourceKey we are copying from
            RegistryKey sourceKey = parentKey.OpenSubKey(keyNameToCopy);

            RecurseCopyKey(sourceKey, destinationKey);

            return true;
        }
 
        /// <summary>
        /// Copies values with their original kinds, so DWord, binary password and ExpandString
        /// values keep their types, then repeats this for each subkey at any depth.
        /// </summary>
        private void RecurseCopyKey(RegistryKey sourceKey, RegistryKey destinationKey)
        {
            //copy all the values
            foreach (string valueName in sourceKey.GetValueNames())
            {
                object objValue = sourceKey.GetValue(valueName);
                RegistryValueKind valKind = sourceKey.GetValueKind(valueName);
                destinationKey.SetValue(valueName, objValue, valKind);
            }
 
            //For Each subKey 
            //Create a new subKey on destinationKey 
            //Put the values into the new subkeys 
            foreach (string sourceSubKeyName in sourceKey.GetSubKeyNames())
            {
                RegistryKey sourceSubKey = sourceKey.OpenSubKey(sourceSubKeyName);
                RegistryKey destSubKey = destinationKey.CreateSubKey(sourceSubKeyName);
                RecurseCopyKey(sourceSubKey, destSubKey);
            }
        }

        /// <summary>
        /// "Create New": runs the same test as button1_Click, but when the typed name differs from
        /// the current key it creates a new agent key and writes the settings there, leaving the
        /// old agent unchanged. The action grid is not copied to the new key.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {

            bool tmpGetValue = true;
            string myNameStr = cbAgentList.Text;
            int tmpInt;
            String tmpStr;
            Boolean tmpBool;

            //Set TimeFactor to Regsitry
            UInt32 timeFactor = (UInt32)((Double.Parse(tbAgantFactor.Text)) * 1000);

            //Set RefreshOnLine to Registry
            int refreshOnLine = (int)(nurfon.Value);

            //Set RefreshOffLine to Registry
            int refreshOffLine = (int)(nurof.Value);

            //Set DLL
            String dllPath = tbDLL.Text;
            //Set Class
            String agClass = cbClass.Text;

            if (localAgent)
            {
                try
                {
                    //Testing Agent
                    Assembly tstAgent = Assembly.LoadFile(dllPath);
                    Type tstType = tstAgent.GetType(agClass, true, true);




                    //Set FGMR
                    String fgmrFunc = cbfgmr.Text;
                    //Set FGR Pars
                    ParameterInfo[] fgmrPInfo = ((MethodInfo)(tstType.GetMember(fgmrFunc)[0])).GetParameters();
                    object[] fgmrParList = new object[fgmrPInfo.Length];
                    for (int i = 0; i < fgmrPInfo.Length; i++)
                    {
                        fgmrParList[i] = getParamValueByName(dgvfgmr.Rows, fgmrPInfo[i].Name);
                    }
                    //Set FGS
                    String fgsFunc = cbfgs.Text;

                    //Set FGS Pars
                    ParameterInfo[] fgsPInfo = ((MethodInfo)(tstType.GetMember(fgsFunc)[0])).GetParameters();
                    object[] fgsParList = new object[fgsPInfo.Length];
                    for (int i = 0; i < fgsPInfo.Length; i++)
                    {
                        fgsParList[i] = getParamValueByName(dgvfgs.Rows, fgsPInfo[i].Name);
                    }
                    //Set iOB
                    String iobFunc = cbfiob.Text;

                    //Set iOB Pars
                    ParameterInfo[] iobPInfo = ((MethodInfo)(tstType.GetMember(iobFunc)[0])).GetParameters();
                    object[] iobParList = new object[iobPInfo.Length];
                    for (int i = 0; i < iobPInfo.Length; i++)
                    {
                        iobParList[i] = getParamValueByName(dgvfiob.Rows, iobPInfo[i].Name);
                    }

                    //Call Agent Functions
                    tmpInt = (int)tstType.InvokeMember(fgmrFunc,
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod,
                        null, null, fgmrParList);
                    tmpStr = (string)tstType.InvokeMember(fgsFunc,
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod,
                        null, null, fgsParList);
                    tmpBool = (bool)tstType.InvokeMember(iobFunc,
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod,
                        null, null, iobParList);

                    //Show function result
                    lblfgmr.Text = "Get Remaining. Result is: " + tmpInt.ToString("#,##0.00");
                    lblfgs.Text = "Get Status. Result is: " + tmpStr;
                    lblfiob.Text = "Is On Battery. Result is: " + tmpBool.ToString();


                }
                catch (Exception ex)
                {
                    lblfgmr.Text = "Get Remaining";
                    lblfgs.Text = "Get Status";
                    lblfiob.Text = "Is On Battery";
                    tmpGetValue = false;
                    MessageBox.Show("Exception thrown while querying the UPS:" + "\r\n" + ex.Message, "Error!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }


            }

            if (tmpGetValue)
            {
                List<DataGridViewRow> myParamRows = getParamRowsToSave();
                // Unlike button1_Click, this comparison is case-sensitive, so a name that differs
                // only in case counts as a new key.
                if (myAPCAgentReg.Name != @"HKEY_LOCAL_MACHINE\SOFTWARE\MyUPSMonitor\Agents\" + myNameStr)
                {
                    myAPCAgentReg = myRemoteRootKey.CreateSubKey(@"SOFTWARE\MyUPSMonitor\Agents\" + myNameStr);
                }

                myAPCAgentReg.SetValue("AgentClass", agClass);
                myAPCAgentReg.SetValue("DLLPath", dllPath, RegistryValueKind.ExpandString);
                myAPCAgentReg.SetValue("GetRemainingFunction", cbfgmr.Text);
                myAPCAgentReg.SetValue("GetStatusFunction", cbfgs.Text);
                myAPCAgentReg.SetValue("IsOnBatteryFunction", cbfiob.Text);
                myAPCAgentReg.SetValue("TimeFactor", timeFactor, RegistryValueKind.DWord);
                myAPCAgentReg.SetValue("RefreshOnLine", refreshOnLine, RegistryValueKind.DWord);
                myAPCAgentReg.SetValue("RefreshOffLine", refreshOffLine, RegistryValueKind.DWord);

                foreach (DataGridViewRow myRow in myParamRows)
                {
                    if ((string)myRow.Cells[0].Value == "Password")
                    {
                        myAPCAgentReg.SetValue((string)myRow.Cells[0].Value,
                            encryptPassword((string)myRow.Cells[1].Value));
                    }
                    else
                    {
                        myAPCAgentReg.SetValue((string)myRow.Cells[0].Value, (string)myRow.Cells[1].Value);
                    }
                }
                updateReg = false;
                // The agent list is reloaded and its first entry is selected, which loads that
                // agent into the form.
                fillAgents();
                updateReg = true;
            }
        }

        /// <summary>
        /// Attached to SelectedIndexChanged: connects to the chosen server's HKLM, local or remote,
        /// switches the test mode and lists its agents.
        /// </summary>
        private void cbServers_TextChanged(object sender, EventArgs e)
        {
            try
            {
                if (updateAgent)
                {
                    // The registry is opened remotely only when the name differs from this
                    // computer's host name, ignoring case.
                    myRemoteRootKey = cbServers.Text.ToLower() == Dns.GetHostName().ToLower() ? Registry.LocalMachine :
                        RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, cbServers.Text);
                    actServer = cbServers.Text.ToLower();
                    if (actServer.ToLower() == Dns.GetHostName().ToLower())
                    {
                        localAgent = true;
                        button1.Text = "GetState && Save";
                    }
                    else
                    {
                        localAgent = false;
                        // Remote agents can't be test-loaded, so the button only saves.
                        button1.Text = "Save wo test";
                    }
                    updateReg = false;
                    // With saving off, fillAgents' first selection doesn't write the old server's
                    // action rows into the new server's registry.
                    saveActions = false;
                    fillAgents();
                    updateReg = true;
                    saveActions = true;
                }
            }
            catch (Exception ex)
            {
                // On failure the previous server's name is put back with updateAgent off, so
                // restoring it doesn't start another connection; myRemoteRootKey still points at
                // the previous server.
                MessageBox.Show("Error occured connecting to \"" + cbServers.Text + "\"" + ": " + "\r\n" + ex.Message, "Error", MessageBoxButtons.OK);
                updateAgent = false;
                cbServers.Text = actServer.ToLower();
                updateAgent = true;
            }
        }

    }

}
