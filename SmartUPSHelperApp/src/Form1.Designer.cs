namespace SmartUPSHelperApp
{
    partial class Form1
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.Agents = new System.Windows.Forms.TabPage();
            this.label3 = new System.Windows.Forms.Label();
            this.cbServers = new System.Windows.Forms.ComboBox();
            this.nurof = new System.Windows.Forms.NumericUpDown();
            this.nurfon = new System.Windows.Forms.NumericUpDown();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.dgvfiob = new System.Windows.Forms.DataGridView();
            this.dgvciobName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.dgvciobValue = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.dgvfgs = new System.Windows.Forms.DataGridView();
            this.dgvcfgsName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.dgvcfgsValue = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.dgvfgmr = new System.Windows.Forms.DataGridView();
            this.dgvcgmrName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.dgvcgmrValue = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.cbfiob = new System.Windows.Forms.ComboBox();
            this.cbfgs = new System.Windows.Forms.ComboBox();
            this.cbfgmr = new System.Windows.Forms.ComboBox();
            this.lblx = new System.Windows.Forms.Label();
            this.tbAgantFactor = new System.Windows.Forms.TextBox();
            this.tbDLL = new System.Windows.Forms.TextBox();
            this.actionGrid = new System.Windows.Forms.DataGridView();
            this.agcName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.agcType = new System.Windows.Forms.DataGridViewComboBoxColumn();
            this.agcDown = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.agcUp = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.agcState = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.agcHostName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.agcService = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.agcTimeOut = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.agcUID = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.agcPwd = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.cbClass = new System.Windows.Forms.ComboBox();
            this.cbAgentList = new System.Windows.Forms.ComboBox();
            this.lblfiob = new System.Windows.Forms.Label();
            this.lblfgs = new System.Windows.Forms.Label();
            this.lblfgmr = new System.Windows.Forms.Label();
            this.lblClass = new System.Windows.Forms.Label();
            this.lblfator = new System.Windows.Forms.Label();
            this.lblDLL = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.button2 = new System.Windows.Forms.Button();
            this.button1 = new System.Windows.Forms.Button();
            this.colPassword = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colUser = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colTimeOut = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colService = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colHost = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colState = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colUp = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colDown = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colType = new System.Windows.Forms.DataGridViewComboBoxColumn();
            this.colActionName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colValue1 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colName1 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.dataGridViewTextBoxColumn2 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.dataGridViewTextBoxColumn1 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.dataGridViewTextBoxColumn4 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.dataGridViewTextBoxColumn3 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.tabControl1.SuspendLayout();
            this.Agents.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nurof)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nurfon)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvfiob)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvfgs)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvfgmr)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.actionGrid)).BeginInit();
            this.SuspendLayout();
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.Agents);
            this.tabControl1.Location = new System.Drawing.Point(12, 12);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(837, 489);
            this.tabControl1.TabIndex = 12;
            // 
            // Agents
            // 
            this.Agents.Controls.Add(this.label3);
            this.Agents.Controls.Add(this.cbServers);
            this.Agents.Controls.Add(this.nurof);
            this.Agents.Controls.Add(this.nurfon);
            this.Agents.Controls.Add(this.label2);
            this.Agents.Controls.Add(this.label1);
            this.Agents.Controls.Add(this.dgvfiob);
            this.Agents.Controls.Add(this.dgvfgs);
            this.Agents.Controls.Add(this.dgvfgmr);
            this.Agents.Controls.Add(this.cbfiob);
            this.Agents.Controls.Add(this.cbfgs);
            this.Agents.Controls.Add(this.cbfgmr);
            this.Agents.Controls.Add(this.lblx);
            this.Agents.Controls.Add(this.tbAgantFactor);
            this.Agents.Controls.Add(this.tbDLL);
            this.Agents.Controls.Add(this.actionGrid);
            this.Agents.Controls.Add(this.cbClass);
            this.Agents.Controls.Add(this.cbAgentList);
            this.Agents.Controls.Add(this.lblfiob);
            this.Agents.Controls.Add(this.lblfgs);
            this.Agents.Controls.Add(this.lblfgmr);
            this.Agents.Controls.Add(this.lblClass);
            this.Agents.Controls.Add(this.lblfator);
            this.Agents.Controls.Add(this.lblDLL);
            this.Agents.Controls.Add(this.label8);
            this.Agents.Controls.Add(this.button2);
            this.Agents.Controls.Add(this.button1);
            this.Agents.Location = new System.Drawing.Point(4, 22);
            this.Agents.Name = "Agents";
            this.Agents.Size = new System.Drawing.Size(829, 463);
            this.Agents.TabIndex = 1;
            this.Agents.Text = "Agents";
            this.Agents.UseVisualStyleBackColor = true;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(27, 22);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(112, 13);
            this.label3.TabIndex = 23;
            this.label3.Text = "Servers to operate on:";
            // 
            // cbServers
            // 
            this.cbServers.FormattingEnabled = true;
            this.cbServers.Location = new System.Drawing.Point(145, 19);
            this.cbServers.Name = "cbServers";
            this.cbServers.Size = new System.Drawing.Size(150, 21);
            this.cbServers.TabIndex = 22;
            this.cbServers.SelectedIndexChanged += new System.EventHandler(this.cbServers_TextChanged);
            // 
            // nurof
            // 
            this.nurof.Location = new System.Drawing.Point(688, 70);
            this.nurof.Maximum = new decimal(new int[] {
            30,
            0,
            0,
            0});
            this.nurof.Name = "nurof";
            this.nurof.Size = new System.Drawing.Size(40, 20);
            this.nurof.TabIndex = 21;
            // 
            // nurfon
            // 
            this.nurfon.Location = new System.Drawing.Point(483, 70);
            this.nurfon.Maximum = new decimal(new int[] {
            30,
            0,
            0,
            0});
            this.nurfon.Name = "nurfon";
            this.nurfon.Size = new System.Drawing.Size(40, 20);
            this.nurfon.TabIndex = 21;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(529, 73);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(153, 13);
            this.label2.TabIndex = 20;
            this.label2.Text = "Refresh intervall minutes offline";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(324, 73);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(153, 13);
            this.label1.TabIndex = 20;
            this.label1.Text = "Refresh intervall minutes online";
            // 
            // dgvfiob
            // 
            this.dgvfiob.AllowUserToAddRows = false;
            this.dgvfiob.AllowUserToDeleteRows = false;
            this.dgvfiob.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvfiob.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.dgvciobName,
            this.dgvciobValue});
            this.dgvfiob.Location = new System.Drawing.Point(563, 143);
            this.dgvfiob.Name = "dgvfiob";
            this.dgvfiob.Size = new System.Drawing.Size(250, 134);
            this.dgvfiob.TabIndex = 19;
            // 
            // dgvciobName
            // 
            this.dgvciobName.HeaderText = "Name";
            this.dgvciobName.Name = "dgvciobName";
            this.dgvciobName.ReadOnly = true;
            // 
            // dgvciobValue
            // 
            this.dgvciobValue.HeaderText = "Value";
            this.dgvciobValue.Name = "dgvciobValue";
            // 
            // dgvfgs
            // 
            this.dgvfgs.AllowUserToAddRows = false;
            this.dgvfgs.AllowUserToDeleteRows = false;
            this.dgvfgs.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvfgs.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.dgvcfgsName,
            this.dgvcfgsValue});
            this.dgvfgs.Location = new System.Drawing.Point(297, 143);
            this.dgvfgs.Name = "dgvfgs";
            this.dgvfgs.Size = new System.Drawing.Size(250, 134);
            this.dgvfgs.TabIndex = 19;
            // 
            // dgvcfgsName
            // 
            this.dgvcfgsName.HeaderText = "Name";
            this.dgvcfgsName.Name = "dgvcfgsName";
            this.dgvcfgsName.ReadOnly = true;
            // 
            // dgvcfgsValue
            // 
            this.dgvcfgsValue.HeaderText = "Value";
            this.dgvcfgsValue.Name = "dgvcfgsValue";
            // 
            // dgvfgmr
            // 
            this.dgvfgmr.AllowUserToAddRows = false;
            this.dgvfgmr.AllowUserToDeleteRows = false;
            this.dgvfgmr.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvfgmr.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.dgvcgmrName,
            this.dgvcgmrValue});
            this.dgvfgmr.Location = new System.Drawing.Point(30, 143);
            this.dgvfgmr.Name = "dgvfgmr";
            this.dgvfgmr.Size = new System.Drawing.Size(250, 134);
            this.dgvfgmr.TabIndex = 19;
            // 
            // dgvcgmrName
            // 
            this.dgvcgmrName.HeaderText = "Name";
            this.dgvcgmrName.Name = "dgvcgmrName";
            this.dgvcgmrName.ReadOnly = true;
            // 
            // dgvcgmrValue
            // 
            this.dgvcgmrValue.HeaderText = "Value";
            this.dgvcgmrValue.Name = "dgvcgmrValue";
            // 
            // cbfiob
            // 
            this.cbfiob.FormattingEnabled = true;
            this.cbfiob.Location = new System.Drawing.Point(563, 115);
            this.cbfiob.Name = "cbfiob";
            this.cbfiob.Size = new System.Drawing.Size(250, 21);
            this.cbfiob.TabIndex = 18;
            this.cbfiob.SelectedIndexChanged += new System.EventHandler(this.cbfiob_SelectedIndexChanged);
            // 
            // cbfgs
            // 
            this.cbfgs.FormattingEnabled = true;
            this.cbfgs.Location = new System.Drawing.Point(297, 114);
            this.cbfgs.Name = "cbfgs";
            this.cbfgs.Size = new System.Drawing.Size(250, 21);
            this.cbfgs.TabIndex = 18;
            this.cbfgs.SelectedIndexChanged += new System.EventHandler(this.cbfgs_SelectedIndexChanged);
            // 
            // cbfgmr
            // 
            this.cbfgmr.FormattingEnabled = true;
            this.cbfgmr.Location = new System.Drawing.Point(30, 115);
            this.cbfgmr.Name = "cbfgmr";
            this.cbfgmr.Size = new System.Drawing.Size(250, 21);
            this.cbfgmr.TabIndex = 18;
            this.cbfgmr.SelectedIndexChanged += new System.EventHandler(this.cbfgmr_SelectedIndexChanged);
            // 
            // lblx
            // 
            this.lblx.AutoSize = true;
            this.lblx.Location = new System.Drawing.Point(367, 78);
            this.lblx.Name = "lblx";
            this.lblx.Size = new System.Drawing.Size(0, 13);
            this.lblx.TabIndex = 17;
            // 
            // tbAgantFactor
            // 
            this.tbAgantFactor.Location = new System.Drawing.Point(588, 44);
            this.tbAgantFactor.Name = "tbAgantFactor";
            this.tbAgantFactor.Size = new System.Drawing.Size(82, 20);
            this.tbAgantFactor.TabIndex = 16;
            // 
            // tbDLL
            // 
            this.tbDLL.Location = new System.Drawing.Point(109, 44);
            this.tbDLL.Name = "tbDLL";
            this.tbDLL.Size = new System.Drawing.Size(362, 20);
            this.tbDLL.TabIndex = 16;
            this.tbDLL.TextChanged += new System.EventHandler(this.tbDLL_TextChanged);
            // 
            // actionGrid
            // 
            dataGridViewCellStyle1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(192)))), ((int)(((byte)(255)))), ((int)(((byte)(255)))));
            this.actionGrid.AlternatingRowsDefaultCellStyle = dataGridViewCellStyle1;
            this.actionGrid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.actionGrid.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.agcName,
            this.agcType,
            this.agcDown,
            this.agcUp,
            this.agcState,
            this.agcHostName,
            this.agcService,
            this.agcTimeOut,
            this.agcUID,
            this.agcPwd});
            this.actionGrid.Location = new System.Drawing.Point(30, 299);
            this.actionGrid.Name = "actionGrid";
            this.actionGrid.Size = new System.Drawing.Size(783, 150);
            this.actionGrid.TabIndex = 15;
            // 
            // agcName
            // 
            this.agcName.HeaderText = "Name";
            this.agcName.Name = "agcName";
            this.agcName.Width = 80;
            // 
            // agcType
            // 
            this.agcType.HeaderText = "Type";
            this.agcType.Items.AddRange(new object[] {
            "Service",
            "Deamon",
            "Windows",
            "Unix-Linux"});
            this.agcType.Name = "agcType";
            this.agcType.Width = 80;
            // 
            // agcDown
            // 
            this.agcDown.HeaderText = "Down";
            this.agcDown.Name = "agcDown";
            this.agcDown.Width = 50;
            // 
            // agcUp
            // 
            this.agcUp.HeaderText = "Up";
            this.agcUp.Name = "agcUp";
            this.agcUp.Width = 50;
            // 
            // agcState
            // 
            this.agcState.HeaderText = "State";
            this.agcState.Name = "agcState";
            this.agcState.ReadOnly = true;
            this.agcState.Width = 50;
            // 
            // agcHostName
            // 
            this.agcHostName.HeaderText = "HostName";
            this.agcHostName.Name = "agcHostName";
            this.agcHostName.Width = 80;
            // 
            // agcService
            // 
            this.agcService.HeaderText = "Service";
            this.agcService.Name = "agcService";
            this.agcService.Width = 80;
            // 
            // agcTimeOut
            // 
            this.agcTimeOut.HeaderText = "Time-Out";
            this.agcTimeOut.Name = "agcTimeOut";
            this.agcTimeOut.Width = 50;
            // 
            // agcUID
            // 
            this.agcUID.HeaderText = "User ID";
            this.agcUID.Name = "agcUID";
            this.agcUID.Width = 80;
            // 
            // agcPwd
            // 
            this.agcPwd.HeaderText = "Password";
            this.agcPwd.Name = "agcPwd";
            // 
            // cbClass
            // 
            this.cbClass.FormattingEnabled = true;
            this.cbClass.Location = new System.Drawing.Point(109, 70);
            this.cbClass.Name = "cbClass";
            this.cbClass.Size = new System.Drawing.Size(208, 21);
            this.cbClass.TabIndex = 13;
            this.cbClass.SelectedIndexChanged += new System.EventHandler(this.cbClass_SelectedIndexChanged);
            // 
            // cbAgentList
            // 
            this.cbAgentList.FormattingEnabled = true;
            this.cbAgentList.Location = new System.Drawing.Point(396, 19);
            this.cbAgentList.Name = "cbAgentList";
            this.cbAgentList.Size = new System.Drawing.Size(169, 21);
            this.cbAgentList.TabIndex = 13;
            this.cbAgentList.SelectedIndexChanged += new System.EventHandler(this.cbAgentList_SelectedIndexChanged);
            // 
            // lblfiob
            // 
            this.lblfiob.AutoSize = true;
            this.lblfiob.Location = new System.Drawing.Point(662, 98);
            this.lblfiob.Name = "lblfiob";
            this.lblfiob.Size = new System.Drawing.Size(103, 13);
            this.lblfiob.TabIndex = 12;
            this.lblfiob.Text = "IsOnBattery function";
            // 
            // lblfgs
            // 
            this.lblfgs.AutoSize = true;
            this.lblfgs.Location = new System.Drawing.Point(368, 98);
            this.lblfgs.Name = "lblfgs";
            this.lblfgs.Size = new System.Drawing.Size(93, 13);
            this.lblfgs.TabIndex = 12;
            this.lblfgs.Text = "Get State function";
            // 
            // lblfgmr
            // 
            this.lblfgmr.AutoSize = true;
            this.lblfgmr.Location = new System.Drawing.Point(27, 98);
            this.lblfgmr.Name = "lblfgmr";
            this.lblfgmr.Size = new System.Drawing.Size(118, 13);
            this.lblfgmr.TabIndex = 12;
            this.lblfgmr.Text = "Get Remaining function";
            // 
            // lblClass
            // 
            this.lblClass.AutoSize = true;
            this.lblClass.Location = new System.Drawing.Point(27, 73);
            this.lblClass.Name = "lblClass";
            this.lblClass.Size = new System.Drawing.Size(83, 13);
            this.lblClass.TabIndex = 12;
            this.lblClass.Text = "Select the Class";
            // 
            // lblfator
            // 
            this.lblfator.AutoSize = true;
            this.lblfator.Location = new System.Drawing.Point(495, 47);
            this.lblfator.Name = "lblfator";
            this.lblfator.Size = new System.Drawing.Size(60, 13);
            this.lblfator.TabIndex = 12;
            this.lblfator.Text = "Time factor";
            // 
            // lblDLL
            // 
            this.lblDLL.AutoSize = true;
            this.lblDLL.Location = new System.Drawing.Point(27, 47);
            this.lblDLL.Name = "lblDLL";
            this.lblDLL.Size = new System.Drawing.Size(58, 13);
            this.lblDLL.TabIndex = 12;
            this.lblDLL.Text = "Agent DLL";
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(324, 22);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(66, 13);
            this.label8.TabIndex = 12;
            this.label8.Text = "Agent Name";
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(713, 17);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(100, 23);
            this.button2.TabIndex = 2;
            this.button2.Text = "Create New";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(588, 17);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(105, 23);
            this.button1.TabIndex = 2;
            this.button1.Text = "getState && Save";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // colPassword
            // 
            this.colPassword.HeaderText = "Password";
            this.colPassword.Name = "colPassword";
            // 
            // colUser
            // 
            this.colUser.HeaderText = "UserID";
            this.colUser.Name = "colUser";
            // 
            // colTimeOut
            // 
            this.colTimeOut.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.ColumnHeader;
            this.colTimeOut.HeaderText = "TimeOut";
            this.colTimeOut.MaxInputLength = 5;
            this.colTimeOut.Name = "colTimeOut";
            this.colTimeOut.ToolTipText = "Action time-out in seconds";
            // 
            // colService
            // 
            this.colService.HeaderText = "Service";
            this.colService.Name = "colService";
            // 
            // colHost
            // 
            this.colHost.HeaderText = "Hostname";
            this.colHost.Name = "colHost";
            // 
            // colState
            // 
            this.colState.HeaderText = "State";
            this.colState.Name = "colState";
            this.colState.ReadOnly = true;
            this.colState.ToolTipText = "The current state of the element";
            this.colState.Width = 80;
            // 
            // colUp
            // 
            this.colUp.HeaderText = "Up";
            this.colUp.MaxInputLength = 3;
            this.colUp.Name = "colUp";
            this.colUp.ToolTipText = "Starting at this number of minutes remaining if stopped, and on-line.";
            this.colUp.Width = 60;
            // 
            // colDown
            // 
            this.colDown.HeaderText = "Down";
            this.colDown.MaxInputLength = 3;
            this.colDown.Name = "colDown";
            this.colDown.ToolTipText = "Stopping at this number of minutes when on battery";
            this.colDown.Width = 60;
            // 
            // colType
            // 
            this.colType.HeaderText = "Type";
            this.colType.Items.AddRange(new object[] {
            "Service",
            "Windows",
            "Unix",
            "Daemon"});
            this.colType.MaxDropDownItems = 3;
            this.colType.Name = "colType";
            this.colType.Width = 70;
            // 
            // colActionName
            // 
            this.colActionName.HeaderText = "Name";
            this.colActionName.Name = "colActionName";
            // 
            // colValue1
            // 
            this.colValue1.HeaderText = "Value";
            this.colValue1.Name = "colValue1";
            this.colValue1.Width = 140;
            // 
            // colName1
            // 
            this.colName1.HeaderText = "Name";
            this.colName1.Name = "colName1";
            this.colName1.Width = 60;
            // 
            // dataGridViewTextBoxColumn2
            // 
            this.dataGridViewTextBoxColumn2.HeaderText = "Value";
            this.dataGridViewTextBoxColumn2.Name = "dataGridViewTextBoxColumn2";
            this.dataGridViewTextBoxColumn2.Width = 140;
            // 
            // dataGridViewTextBoxColumn1
            // 
            this.dataGridViewTextBoxColumn1.HeaderText = "Name";
            this.dataGridViewTextBoxColumn1.Name = "dataGridViewTextBoxColumn1";
            this.dataGridViewTextBoxColumn1.Width = 60;
            // 
            // dataGridViewTextBoxColumn4
            // 
            this.dataGridViewTextBoxColumn4.HeaderText = "Value";
            this.dataGridViewTextBoxColumn4.Name = "dataGridViewTextBoxColumn4";
            this.dataGridViewTextBoxColumn4.Width = 140;
            // 
            // dataGridViewTextBoxColumn3
            // 
            this.dataGridViewTextBoxColumn3.HeaderText = "Name";
            this.dataGridViewTextBoxColumn3.Name = "dataGridViewTextBoxColumn3";
            this.dataGridViewTextBoxColumn3.Width = 60;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(861, 513);
            this.Controls.Add(this.tabControl1);
            this.Name = "Form1";
            this.Text = "Form1";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.tabControl1.ResumeLayout(false);
            this.Agents.ResumeLayout(false);
            this.Agents.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nurof)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nurfon)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvfiob)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvfgs)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvfgmr)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.actionGrid)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.DataGridViewTextBoxColumn colPassword;
        private System.Windows.Forms.DataGridViewTextBoxColumn colUser;
        private System.Windows.Forms.DataGridViewTextBoxColumn colTimeOut;
        private System.Windows.Forms.DataGridViewTextBoxColumn colService;
        private System.Windows.Forms.DataGridViewTextBoxColumn colHost;
        private System.Windows.Forms.DataGridViewTextBoxColumn colState;
        private System.Windows.Forms.DataGridViewTextBoxColumn colUp;
        private System.Windows.Forms.DataGridViewTextBoxColumn colDown;
        private System.Windows.Forms.DataGridViewComboBoxColumn colType;
        private System.Windows.Forms.DataGridViewTextBoxColumn colActionName;
        private System.Windows.Forms.DataGridViewTextBoxColumn colValue1;
        private System.Windows.Forms.DataGridViewTextBoxColumn colName1;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn2;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn1;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn4;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn3;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage Agents;
        private System.Windows.Forms.DataGridView dgvfiob;
        private System.Windows.Forms.DataGridView dgvfgs;
        private System.Windows.Forms.DataGridView dgvfgmr;
        private System.Windows.Forms.ComboBox cbfiob;
        private System.Windows.Forms.ComboBox cbfgs;
        private System.Windows.Forms.ComboBox cbfgmr;
        private System.Windows.Forms.Label lblx;
        private System.Windows.Forms.TextBox tbAgantFactor;
        private System.Windows.Forms.TextBox tbDLL;
        private System.Windows.Forms.DataGridView actionGrid;
        private System.Windows.Forms.ComboBox cbClass;
        private System.Windows.Forms.ComboBox cbAgentList;
        private System.Windows.Forms.Label lblfiob;
        private System.Windows.Forms.Label lblfgs;
        private System.Windows.Forms.Label lblfgmr;
        private System.Windows.Forms.Label lblClass;
        private System.Windows.Forms.Label lblfator;
        private System.Windows.Forms.Label lblDLL;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.DataGridViewTextBoxColumn dgvciobName;
        private System.Windows.Forms.DataGridViewTextBoxColumn dgvciobValue;
        private System.Windows.Forms.DataGridViewTextBoxColumn dgvcfgsName;
        private System.Windows.Forms.DataGridViewTextBoxColumn dgvcfgsValue;
        private System.Windows.Forms.DataGridViewTextBoxColumn dgvcgmrName;
        private System.Windows.Forms.DataGridViewTextBoxColumn dgvcgmrValue;
        private System.Windows.Forms.DataGridViewTextBoxColumn agcName;
        private System.Windows.Forms.DataGridViewComboBoxColumn agcType;
        private System.Windows.Forms.DataGridViewTextBoxColumn agcDown;
        private System.Windows.Forms.DataGridViewTextBoxColumn agcUp;
        private System.Windows.Forms.DataGridViewTextBoxColumn agcState;
        private System.Windows.Forms.DataGridViewTextBoxColumn agcHostName;
        private System.Windows.Forms.DataGridViewTextBoxColumn agcService;
        private System.Windows.Forms.DataGridViewTextBoxColumn agcTimeOut;
        private System.Windows.Forms.DataGridViewTextBoxColumn agcUID;
        private System.Windows.Forms.DataGridViewTextBoxColumn agcPwd;
        private System.Windows.Forms.NumericUpDown nurof;
        private System.Windows.Forms.NumericUpDown nurfon;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.ComboBox cbServers;
    }
}
