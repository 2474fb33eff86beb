/*
 * Runs as a tray-only window that passes SMS text between a SQL Server table and a GSM phone on a
 * serial port. On load it builds strKetnoi from a settings file beside the executable and
 * test-opens it. It then reads port settings from a second file, opens the phone through the
 * static CommSetting.comm and starts timeRead. timeSMS polls TH_SMS for unsent rows, marks each
 * one sent, then sends it to each comma-separated number, either at once or at its scheduled hour.
 * timeRead reads every message stored on the phone, records received ones from known +84 senders
 * in TH_SMS and its link tables, and deletes each one from the phone.
 */
using Microsoft.Win32;
using System;
using System.Data;
using System.Drawing;
using System.Threading;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.IO;
using VparFromD;

using GsmComm.PduConverter;
using GsmComm.GsmCommunication;
using VparCore;



namespace SENDSMS
{
	public class frmMain : System.Windows.Forms.Form
	{
        private System.Windows.Forms.NotifyIcon vparSMS;
        private System.Windows.Forms.ContextMenuStrip mnuMain;
        private System.Windows.Forms.ToolStripMenuItem mnuServer;
        private System.Windows.Forms.ToolStripMenuItem mnuPhone;
        private System.Windows.Forms.ToolStripMenuItem thoatToolStripMenuItem;
        private System.Windows.Forms.Timer timeSMS;
        private System.Windows.Forms.Label lbl_phone_status;
        private System.Windows.Forms.Timer timeRead;
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Every database call in this form goes through ftn, always with strKetnoi as the
        /// connection string.
        /// </summary>
        VparLib.VparFunction ftn = new VparLib.VparFunction();
        VparCore.VparStr k = new VparCore.VparStr();
        #region Khai báo biến
        /// <summary>
        /// sServerName through bSqlExpress are filled line by line by CreateSQLConnect and are read
        /// only by ReCreateSQLConnect when it builds strKetnoi.
        /// </summary>
        string sServerName = "";
        string sDataBaseName = "";
        string sTaikhoan = "";
        string sMatkhau = "";
        string sKieuKN = "";
        /// <summary>
        /// Any nonzero value makes ReCreateSQLConnect ignore the server, database and account
        /// fields and return a fixed local attached-file connection string.
        /// </summary>
        int iMau = 0;
        string sTaikhoangui = "";
        bool bSqlExpress = false;
        /// <summary>
        /// Stays empty until frmMain_Load sets the default LOGINSQL.BSC path; mnuServer_Click
        /// passes it to frmLogin.
        /// </summary>
        string strSQLFile = "";
        /// <summary>
        /// Built once in frmMain_Load; timeSMS_Tick, ShowMessage and vparSMS_MouseMove all query
        /// with it.
        /// </summary>
        string strKetnoi = "";
        /// <summary>
        /// frmMain_Load gives these defaults of 1, 9600 and 300, and CONNECTPHONE.BSC overrides
        /// them when present.
        /// </summary>
        int port = 0;
        int baudRate = 0;
        int timeout = 0;
       
        #endregion

        CommSetting comm_settings = new CommSetting();
		public frmMain()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

     

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmMain));
            this.vparSMS = new System.Windows.Forms.NotifyIcon(this.components);
            this.mnuMain = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.mnuServer = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuPhone = new System.Windows.Forms.ToolStripMenuItem();
            this.thoatToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.timeSMS = new System.Windows.Forms.Timer(this.components);
            this.lbl_phone_status = new System.Windows.Forms.Label();
            this.timeRead = new System.Windows.Forms.Timer(this.components);
            this.mnuMain.SuspendLayout();
            this.SuspendLayout();
            // 
            // vparSMS
            // 
            this.vparSMS.ContextMenuStrip = this.mnuMain;
            this.vparSMS.Icon = ((System.Drawing.Icon)(resources.GetObject("vparSMS.Icon")));
            this.vparSMS.Text = "Send SMS";
            this.vparSMS.Visible = true;
            this.vparSMS.MouseMove += new System.Windows.Forms.MouseEventHandler(this.vparSMS_MouseMove);
            this.vparSMS.DoubleClick += new System.EventHandler(this.vparSMS_DoubleClick);
            // 
            // mnuMain
            // 
            this.mnuMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuServer,
            this.mnuPhone,
            this.thoatToolStripMenuItem});
            this.mnuMain.Name = "mnuMain";
            this.mnuMain.Size = new System.Drawing.Size(150, 70);
            // 
            // mnuServer
            // 
            this.mnuServer.Name = "mnuServer";
            this.mnuServer.Size = new System.Drawing.Size(149, 22);
            this.mnuServer.Text = "Connect Server";
            this.mnuServer.Click += new System.EventHandler(this.mnuServer_Click);
            // 
            // mnuPhone
            // 
            this.mnuPhone.Name = "mnuPhone";
            this.mnuPhone.Size = new System.Drawing.Size(149, 22);
            this.mnuPhone.Text = "Connect Phone";
            this.mnuPhone.Click += new System.EventHandler(this.mnuPhone_Click);
            // 
            // thoatToolStripMenuItem
            // 
            this.thoatToolStripMenuItem.Name = "thoatToolStripMenuItem";
            this.thoatToolStripMenuItem.Size = new System.Drawing.Size(149, 22);
            this.thoatToolStripMenuItem.Text = "Thoát";
            this.thoatToolStripMenuItem.Click += new System.EventHandler(this.thoatToolStripMenuItem_Click);
            // 
            // timeSMS
            // 
            this.timeSMS.Enabled = true;
            this.timeSMS.Tick += new System.EventHandler(this.timeSMS_Tick);
            // 
            // lbl_phone_status
            // 
            this.lbl_phone_status.BackColor = System.Drawing.Color.White;
            this.lbl_phone_status.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lbl_phone_status.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lbl_phone_status.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbl_phone_status.ForeColor = System.Drawing.Color.Red;
            this.lbl_phone_status.Location = new System.Drawing.Point(0, 413);
            this.lbl_phone_status.Name = "lbl_phone_status";
            this.lbl_phone_status.Size = new System.Drawing.Size(853, 23);
            this.lbl_phone_status.TabIndex = 55;
            this.lbl_phone_status.Text = "NO PHONE CONNECTED";
            this.lbl_phone_status.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lbl_phone_status.UseMnemonic = false;
            // 
            // timeRead
            // 
            this.timeRead.Interval = 5000;
            this.timeRead.Tick += new System.EventHandler(this.timeRead_Tick);
            // 
            // frmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(853, 436);
            this.Controls.Add(this.lbl_phone_status);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "frmMain";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Send SMS";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.Resize += new System.EventHandler(this.frmMain_Resize);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmMain_FormClosing);
            this.Load += new System.EventHandler(this.frmMain_Load);
            this.mnuMain.ResumeLayout(false);
            this.ResumeLayout(false);

		}
		#endregion
        #region Cac ham xu ly su kien
        /// <summary>
        /// The form starts minimized and has ShowInTaskbar false, so hiding it on minimize leaves
        /// only the tray icon; vparSMS_DoubleClick brings it back.
        /// </summary>
        private void frmMain_Resize(object sender, System.EventArgs e)
        {
            if (this.WindowState == FormWindowState.Minimized)
            {
                this.Hide();
            }
        }
        private void vparSMS_DoubleClick(object sender, System.EventArgs e)
        {
            this.Show();
            this.WindowState = FormWindowState.Normal;
        }
        /// <summary>
        /// Reads the settings file in a fixed line order: 1 server, 2 database, 3 account, 4
        /// encrypted password, 5 connection kind, 6 unused, 7 iMau, 8 and 9 unused, 10 SQLEXPRESS
        /// flag. An empty or null name returns "" and leaves the fields unchanged.
        /// </summary>
        private string CreateSQLConnect(string _sysSQLFileName)
        {
            string result = "";
            try
            {
                if ((_sysSQLFileName == null) || (_sysSQLFileName.Length == 0))
                {
                    return "";
                }
                else
                {
                    string strMK = "";
                    // When the file is missing, no fields are read, but the string is still built
                    // from whatever the fields already hold; on the first load those are empty
                    // strings with iMau 0.
                    if (System.IO.File.Exists(_sysSQLFileName))
                    {
                        StreamReader str = System.IO.File.OpenText(_sysSQLFileName);
                        try
                        {
                            sServerName = str.ReadLine();
                            sDataBaseName = str.ReadLine();
                            sTaikhoan = str.ReadLine();
                            sMatkhau = "";
                            strMK = ftn.ObjectToString(str.ReadLine());
                            if (ftn.CheckLength(strMK)) sMatkhau = ftn.Decrypt(strMK, "Vpar");
                            sKieuKN = str.ReadLine();
                            strMK = str.ReadLine();
                            iMau = ftn.ObjectToInt(str.ReadLine());
                            strMK = str.ReadLine();
                            strMK = str.ReadLine();
                            bSqlExpress = ftn.ObjectToBool(str.ReadLine());
                            str.Close();
                        }
                        catch (Exception es)
                        {
                            MessageBox.Show(es.Message);
                            // The reader is closed on both paths, and fields read before the
                            // failing line keep their new values.
                            str.Close();
                        }                       
                    }
                    // Runs even after a read error, so the string reflects a partly updated set of
                    // fields.
                    result = ReCreateSQLConnect();
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
            return result;
        }
        /// <summary>
        /// Chooses one of three string shapes. iMau nonzero gives the fixed attached file. Kind "1"
        /// gives a SQL login string, e.g. server SRV with the flag set gives "data
        /// source=SRV\SQLEXPRESS;initial catalog=…". Any other kind gives a Server=/Database=
        /// string with Integrated Security=SSPI, under which SqlClient signs in with the Windows
        /// account and ignores User ID and Password.
        /// </summary>
        private string ReCreateSQLConnect()
        {
            string Chuoi = "";
            try
            {
                if (iMau == 0)
                {
                    if (sKieuKN == "1")
                    {//Khi chạy ở mạng LAN
                        // bSqlExpress appends the named instance SQLEXPRESS to the server name.
                        if (bSqlExpress)
                            Chuoi = "Persist Security Info = True;data source=" + sServerName + "\\SQLEXPRESS";
                        else
                            Chuoi = "Persist Security Info = True;data source=" + sServerName;
                        Chuoi = Chuoi + ";initial catalog=" + sDataBaseName;
                        Chuoi = Chuoi + ";user id=" + sTaikhoan;
                        Chuoi = Chuoi + ";password=" + sMatkhau;
                        Chuoi = Chuoi + ";";
                    }
                    else
                    {
                        if (bSqlExpress)
                            Chuoi = "Server=" + sServerName + "\\SQLEXPRESS;Database=" + sDataBaseName + ";User ID=" + sTaikhoan + ";Password=" + sMatkhau + ";Integrated Security=SSPI";
                        else
                            Chuoi = "Server=" + sServerName + ";Database=" + sDataBaseName + ";User ID=" + sTaikhoan + ";Password=" + sMatkhau + ";Integrated Security=SSPI";
                    }
                }
                else
                {
                    Chuoi = @"Data Source=.\SQLEXPRESS;AttachDbFilename=|DataDirectory|VPAR_CRM_MAU.mdf;Integrated Security=True;Connect Timeout=30;User Instance=True";
                }
            }
            catch
            { }
            return Chuoi;
        }
        
        private void frmMain_Load(object sender, System.EventArgs e)
        {
            SqlConnection sqlKetnoi = null;
            try
            {
                //Mac dinh
                port = 1;
                baudRate = 9600;
                timeout = 300;
                //Mac dinh
                if (!ftn.CheckLength(strSQLFile)) strSQLFile = Application.StartupPath.TrimEnd('\\') + @"\LOGINSQL.BSC";
                strKetnoi = CreateSQLConnect(strSQLFile);
                // Opening and closing at once only tests the string; if it fails, the outer catch
                // shows the error and skips all phone setup, so timeRead is never enabled.
                sqlKetnoi = new SqlConnection(strKetnoi);
                sqlKetnoi.Open();
                sqlKetnoi.Close();
                sqlKetnoi.Dispose();

                // Optional file of three lines: port number, baud rate, timeout.
                string strPhoneFile = Application.StartupPath.TrimEnd('\\') + @"\CONNECTPHONE.BSC";

                if (System.IO.File.Exists(strPhoneFile))
                {
                    StreamReader str = System.IO.File.OpenText(strPhoneFile);
                    try
                    {
                        port = ftn.ObjectToInt(str.ReadLine());
                        baudRate = ftn.ObjectToInt(str.ReadLine());
                        timeout = ftn.ObjectToInt(str.ReadLine());
                        str.Close();
                    }
                    catch (Exception es)
                    {
                        MessageBox.Show(es.Message);
                        str.Close();
                    }
                }
                // Copies the final values into the static CommSetting fields, where they sit
                // alongside the shared GsmCommMain instance.
                CommSetting.Comm_Port = port;
                CommSetting.Comm_BaudRate = baudRate;
                CommSetting.Comm_TimeOut = timeout;
                Cursor.Current = Cursors.WaitCursor;
                CommSetting.comm = new GsmCommMain(port, baudRate, timeout);
                Cursor.Current = Cursors.Default;
                // Both handlers are attached before Open so a connection event raised while
                // opening is not missed.
                CommSetting.comm.PhoneConnected += new EventHandler(comm_PhoneConnected);
                CommSetting.comm.MessageReceived += new MessageReceivedEventHandler(comm_MessageReceived);
                bool bRetry;
                // Repeats Open until it succeeds or the user chooses Cancel; Cancel closes the
                // form and returns before timeRead is enabled.
                do
                {
                    bRetry = false;
                    try
                    {
                        Cursor.Current = Cursors.WaitCursor;
                        CommSetting.comm.Open();
                        Cursor.Current = Cursors.Default;
                    }
                    catch (Exception)
                    {
                        Cursor.Current = Cursors.Default;
                        if (MessageBox.Show(this, "Unable to open the port.", "Error",
                            MessageBoxButtons.RetryCancel, MessageBoxIcon.Exclamation) == DialogResult.Retry)
                            bRetry = true;
                        else
                        {
                            // Close raises frmMain_FormClosing, which closes and clears
                            // CommSetting.comm.
                            Close();
                            return;
                        }
                    }
                } while (bRetry);
                // Reading from the phone starts only after the port has opened.
                timeRead.Enabled = true;
            }
            catch (Exception e1)
            {
                MessageBox.Show(e1.Message);
            }            
        }

       

        #region comm event handlers

        /// <summary>
        /// Event handler called when the mobile phone response is received.
        /// </summary>
        private void OnPhoneConnectionChange(bool connected)
        {
                // Only comm_PhoneConnected calls this, always passing true.
                lbl_phone_status.Text = "CONNECTED";
        }		

        /// <summary>
        /// Event handler for received messages.
        /// </summary>
        private void comm_MessageReceived(object sender, MessageReceivedEventArgs e)
        {
        }

        /// <summary>
        /// Event handler called when phone connected to GSM Com.
        /// </summary>
        private delegate void ConnectedHandler(bool connected);
        /// <summary>
        /// Control.Invoke runs OnPhoneConnectionChange on the UI thread, the only thread allowed to
        /// change the label, and blocks the raising thread until it returns.
        /// </summary>
        private void comm_PhoneConnected(object sender, EventArgs e)
        {
            ConnectedHandler ch = new ConnectedHandler(OnPhoneConnectionChange);
            this.Invoke(ch, new object[] { true });
        }
        #endregion

        /// <summary>
        /// The confirmation dialog appears only when frmLogin returns OK; strKetnoi is not rebuilt
        /// here.
        /// </summary>
        private void mnuServer_Click(object sender, System.EventArgs e)
        {
            frmLogin frmD = new frmLogin(strSQLFile);
            DialogResult dResult = frmD.ShowDialog();
            if (dResult == DialogResult.OK)
            {
                VparFromD.frmMessage frmM = new VparFromD.frmMessage();
                frmM.sMessage = "Kết nối thành công!";
                frmM.sTieude = "Thông báo V par CRM";
                frmM.sNamePath = Application.StartupPath + "\\Images\\Images1.gif";
                frmM.ShowDialog();
            }            
        }

        private void thoatToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            this.Close();
        }

        private void mnuPhone_Click(object sender, System.EventArgs e)
        {
            frmConnection frm = new frmConnection();
            if (frm.ShowDialog() == DialogResult.OK)
            {
            }
            
        }

        private void ReadSMS()
        {
            Cursor.Current = Cursors.WaitCursor;
            string storage = GetMessageStorage();
            try
            {
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Fires every 100 ms, the WinForms Timer default, since the designer sets no Interval. The
        /// timer is off for the whole pass, so slow queries, sends and message boxes cannot start
        /// an overlapping pass.
        /// </summary>
        private void timeSMS_Tick(object sender, System.EventArgs e)
        {
            timeSMS.Enabled = false;
            // TINHTRANG = 0 marks rows not yet taken for sending.
            string sSql = "SELECT     A_TH_SMS, NGUOIGUI, NGUOINHAN, DONGGUICC, TIEUDE_SMS, NOIDUNG_SMS, TINHTRANG,SMSHENGIO,NGAYTHUCHIEN,GIOGUI FROM         dbo.TH_SMS WHERE     (TINHTRANG = 0) ";
            System.Data.DataTable dtbSMS = ftn.DT_DataTable(sSql, strKetnoi);
            if (dtbSMS != null)
            {
                if (dtbSMS.Rows.Count > 0)
                {
                    foreach (DataRow row in dtbSMS.Rows)
                    {
                        // SMSHENGIO 0 means send now; any other value defers the row to its
                        // scheduled date and hour below.
                        if (ftn.ObjectToInt(row["SMSHENGIO"]) == 0)
                        {
                            string sSo = ftn.ObjectToString(row["NGUOINHAN"]);
                            if (ftn.CheckLength(sSo))
                            {
                                // The row is marked TINHTRANG 1 before any send, so later ticks do
                                // not select it again, whether or not the sends below succeed.
                                sSql = "UPDATE TH_SMS SET TINHTRANG=1,ID_LOAISMS=1 WHERE A_TH_SMS=" + ftn.ObjectToInt(row["A_TH_SMS"]);
                                ftn.SQL_ExecuteNonQuery(sSql, strKetnoi);
                                // One row may hold several numbers: "0901,0902" gives two sends.
                                // Parts are not trimmed, so "0901, 0902" yields " 0902".
                                string[] arrDiachi = sSo.Split(',');
                                string sContent = ftn.ObjectToString(row["NOIDUNG_SMS"]);
                                for (int i = 0; i < arrDiachi.Length; i++)
                                {
                                    SmsSubmitPdu pdu;
                                    try
                                    {
                                        // Data coding scheme 0 is the GSM 7-bit default alphabet;
                                        // any exception from building or sending this PDU leads to
                                        // the scheme 8 (UCS2) retry in the catch.
                                        pdu = new SmsSubmitPdu(sContent, arrDiachi[i], "", 0);
                                        CommSetting.comm.SendMessage(pdu);
                                    }
                                    catch (Exception ex)
                                    {
                                        try
                                        {
                                            // The UCS2 retry sends the text in pieces of 70
                                            // characters (140 octets), each as a separate, unlinked
                                            // message. A 300-character text goes out as
                                            // 70 + 70 + 70 + 70 + 20.
                                            if (sContent.Length > 70)
                                            {
                                                string sPart = sContent;
                                                while (sPart.Length > 70)
                                                {
                                                    pdu = new SmsSubmitPdu(sPart.Substring(0, 70), arrDiachi[i], "", 8);
                                                    CommSetting.comm.SendMessage(pdu);
                                                    sPart = sPart.Substring(70);
                                                }
                                                // This sends the remainder left after the loop, which
                                                // is between 1 and 70 characters.
                                                pdu = new SmsSubmitPdu(sPart, arrDiachi[i], "", 8);
                                                CommSetting.comm.SendMessage(pdu);
                                            }
                                            else
                                            {
                                                pdu = new SmsSubmitPdu(sContent, arrDiachi[i], "", 8);
                                                CommSetting.comm.SendMessage(pdu);
                                            }
                                        }
                                        catch (Exception ex2)
                                        {
                                            // A failed retry, such as when the phone no longer
                                            // answers, is only shown to the user, as in the
                                            // scheduled branch, so the timer is turned back on.
                                            MessageBox.Show(ex2.Message);
                                        }
                                    }  
                                }
                            }
                        }
                        else
                        {
                            // A scheduled row matches only on the exact calendar day of
                            // NGAYTHUCHIEN and when GIOGUI equals the current hour. GIOGUI 14
                            // matches any tick from 14:00 to 14:59 that day. Once that hour passes
                            // unmatched, this branch cannot match the row again.
                            if (ftn.ObjectToDateTime(row["NGAYTHUCHIEN"]).Day == DateTime.Now.Day
                                && ftn.ObjectToDateTime(row["NGAYTHUCHIEN"]).Month == DateTime.Now.Month
                                && ftn.ObjectToDateTime(row["NGAYTHUCHIEN"]).Year == DateTime.Now.Year
                                && ftn.ObjectToInt(row["GIOGUI"]) == DateTime.Now.Hour
                                )
                            {
                                string sSo = ftn.ObjectToString(row["NGUOINHAN"]);
                                if (ftn.CheckLength(sSo))
                                {
                                    sSql = "UPDATE TH_SMS SET TINHTRANG=1,ID_LOAISMS=1 WHERE A_TH_SMS=" + ftn.ObjectToInt(row["A_TH_SMS"]);
                                    ftn.SQL_ExecuteNonQuery(sSql, strKetnoi);
                                    string[] arrDiachi = sSo.Split(',');
                                    string sContent = ftn.ObjectToString(row["NOIDUNG_SMS"]);
                                    for (int i = 0; i < arrDiachi.Length; i++)
                                    {
                                        SmsSubmitPdu pdu;
                                        try
                                        {
                                            // Unlike the immediate branch, a failure here gets no
                                            // UCS2 retry; it is only shown.
                                            pdu = new SmsSubmitPdu(sContent, arrDiachi[i], "", 0);
                                            CommSetting.comm.SendMessage(pdu);
                                        }
                                        catch (Exception ex)
                                        {
                                            MessageBox.Show(ex.Message);
                                        }     
                                    }
                                }
                            }
                        }
                        
                    }
                }
            }
            // Turned back on only after every row is handled and any message box is closed.
            timeSMS.Enabled = true;
        }
        /// <summary>
        /// Returns "SM", the GSM name for SIM message storage; timeRead_Tick uses the same value to
        /// read and to delete.
        /// </summary>
        private string GetMessageStorage()
        {
            string storage = "SM";
            if (storage.Length == 0)
                storage = "ME";
            if (storage.Length == 0)
                throw new ApplicationException("Unknown message storage.");

            return storage;
        }
        /// <summary>
        /// Only deliver PDUs, which are received messages, cause any work; submit and status-report
        /// PDUs are cast and left alone.
        /// </summary>
        private void ShowMessage(SmsPdu pdu)
        {
            if (pdu is SmsSubmitPdu)
            {
               SmsSubmitPdu submitPdu = (SmsSubmitPdu)pdu;
                
            }
            else if (pdu is SmsDeliverPdu)
            {
                SmsDeliverPdu deliverPdu = (SmsDeliverPdu)pdu;
                // Only senders in +84 international form are handled: "+84901234567" becomes
                // "0901234567" to match the local form stored in DIDONG.
                if (deliverPdu.OriginatingAddress.IndexOf("+84") == 0)
                {
                    string strDTDD = deliverPdu.OriginatingAddress.Replace("+84", "0");
                    // Unites both profile tables. Rows from TH_HOSOKHACHHANG get PL 1 and KH 0;
                    // rows from TH_HOSODTDTC get PL 2 and KH from J_HOSOKHACHHANG. Only the first
                    // matching row is used below.
                    string sSql = @"SELECT ID,DIDONG,PL,NGUOIDUNG1,KH FROM 
                                        (
                                        SELECT     A_HOSOKHACHHANG AS ID, DIDONG, CONVERT(INT, 1) AS PL, CONVERT(INT, 0) AS KH, NGUOIDUNG1 FROM         dbo.TH_HOSOKHACHHANG
                                        UNION
                                        SELECT      A_HOSODTDTC AS ID, DIDONG,CONVERT(INT, 2) AS PL, J_HOSOKHACHHANG AS KH, NGUOIDUNG1 FROM         dbo.TH_HOSODTDTC) 
                                        AS  A
                                        WHERE     DIDONG = N'" + strDTDD.Replace("'", "''") + "'";
                    DataTable dtbKH = ftn.DT_DataTable(sSql, strKetnoi);
                    // The new MAKS code is made before the sender is matched. After the insert it
                    // is the only key used to find the inserted row again.
                    string strMaks = ftn.GetNewIdInTable("TH_SMS", "A_TH_SMS", "MAKS", 0 + ".", "", strKetnoi, 1);
                    // Messages from numbers that match no profile are not stored, yet
                    // timeRead_Tick still deletes them from the phone.
                    if (dtbKH != null && dtbKH.Rows.Count > 0)
                    {
                        //Tạo kết nối SQL
                        SqlConnection sqlKetnoi = new SqlConnection(strKetnoi);
                        sqlKetnoi.Open();
                        // Closing in finally also releases the connection, and rolls the
                        // transaction back, when the insert or the commit throws.
                        try
                        {
                            SqlCommand cmd = new SqlCommand();
                            cmd.Connection = sqlKetnoi;
                            SqlTransaction myTrans;
                            myTrans = sqlKetnoi.BeginTransaction();
                            cmd.Transaction = myTrans;
                            // Incoming rows get ID_LOAISMS 3 and TINHTRANG 1, so the TINHTRANG = 0
                            // query in timeSMS_Tick never picks them up for sending.
                            sSql = "INSERT INTO TH_SMS(ID_DTTC,ID_LOAISMS,NGAYGUI_SMS,NOIDUNG_SMS,TINHTRANG,MAKS) VALUES(@ID_DTTC,@ID_LOAISMS,@NGAYGUI_SMS,@NOIDUNG_SMS,@TINHTRANG,@MAKS)";
                            cmd = new SqlCommand(sSql, sqlKetnoi, myTrans);
                            cmd.Parameters.Add("@ID_DTTC", SqlDbType.Int).Value = ftn.ObjectToInt(dtbKH.Rows[0]["NGUOIDUNG1"]);
                            cmd.Parameters.Add("@ID_LOAISMS", SqlDbType.Int).Value = 3;
                            // The stored date is the service-centre timestamp from the PDU, not
                            // the time the message was read.
                            cmd.Parameters.Add("@NGAYGUI_SMS", SqlDbType.DateTime).Value = deliverPdu.SCTimestamp.ToDateTime();
                            cmd.Parameters.Add("@NOIDUNG_SMS", SqlDbType.NVarChar).Value = deliverPdu.UserDataText;
                            cmd.Parameters.Add("@TINHTRANG", SqlDbType.Bit).Value = 1;
                            cmd.Parameters.Add("@MAKS", SqlDbType.NVarChar).Value = strMaks;
                            cmd.ExecuteNonQuery();
                            myTrans.Commit();
                        }
                        finally
                        {
                            sqlKetnoi.Close();
                        }
                        // Re-reads the inserted row by its MAKS code and treats column 0 of SELECT
                        // * as the new row's id.
                        sSql = "SELECT * FROM TH_SMS WHERE MAKS=N'" + (strMaks ?? "").Replace("'", "''") + "'";
                        DataTable dtbMaxID = ftn.DT_DataTable(sSql, strKetnoi);
                        if (dtbMaxID != null && dtbMaxID.Rows.Count > 0)
                        {
                            // PL 1 links the message to the customer id. PL 2 links it to the
                            // parent customer in KH and also to the TH_HOSODTDTC row, with
                            // TINHTRANG 1.
                            if (ftn.ObjectToInt(dtbKH.Rows[0]["PL"]) == 1)
                            {
                                sSql = "INSERT INTO TH_SMS_KH(J_TH_SMS,J_HOSOKHACHANG) VALUES(" + ftn.ObjectToInt(dtbMaxID.Rows[0][0]) +  "," + ftn.ObjectToInt(dtbKH.Rows[0]["ID"]) + ")";
                                ftn.SQL_ExecuteNonQuery(sSql, strKetnoi);
                            }
                            else if (ftn.ObjectToInt(dtbKH.Rows[0]["PL"]) == 2)
                            {
                                sSql = "INSERT INTO TH_SMS_KH(J_TH_SMS,J_HOSOKHACHANG) VALUES(" + ftn.ObjectToInt(dtbMaxID.Rows[0][0]) + "," + ftn.ObjectToInt(dtbKH.Rows[0]["KH"]) + ")";
                                ftn.SQL_ExecuteNonQuery(sSql, strKetnoi);
                                sSql = "INSERT INTO TH_SMS_DTDTC(J_TH_SMS,J_HOSODTDTC,TINHTRANG) VALUES(" + ftn.ObjectToInt(dtbMaxID.Rows[0][0]) + "," + ftn.ObjectToInt(dtbKH.Rows[0]["ID"]) + ",1)";
                                ftn.SQL_ExecuteNonQuery(sSql, strKetnoi);
                            }
                        }
                    }
                }
            }
            else if (pdu is SmsStatusReportPdu)
            {
                SmsStatusReportPdu statusReport = (SmsStatusReportPdu)pdu;
            }
        }
        /// <summary>
        /// Closes the port if it is open and clears the shared instance, so no later code finds a
        /// closed GsmCommMain in CommSetting.comm.
        /// </summary>
        private void frmMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (CommSetting.comm != null)
            {
                if (CommSetting.comm != null && CommSetting.comm.IsOpen())
                    CommSetting.comm.Close();
                CommSetting.comm = null;
            }
        }

        /// <summary>
        /// Runs every 5000 ms with the timer off until the pass ends. Each message is handled and
        /// then deleted by its index, so the next pass does not see it again. If ShowMessage
        /// throws, the loop stops there: earlier messages are already deleted, and that one stays
        /// for the next pass.
        /// </summary>
        private void timeRead_Tick(object sender, System.EventArgs e)
        {
            timeRead.Enabled = false;
            Cursor.Current = Cursors.WaitCursor;
            string storage = GetMessageStorage();
            try
            {
                DecodedShortMessage[] messages = CommSetting.comm.ReadMessages(PhoneMessageStatus.All, storage);
                foreach (DecodedShortMessage message in messages)
                {
                    ShowMessage(message.Data);
                    CommSetting.comm.DeleteMessage(message.Index, storage);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            Cursor.Current = Cursors.Default;
            timeRead.Enabled = true;
        }

        /// <summary>
        /// Runs a database query on every mouse move over the tray icon and sets the tooltip
        /// according to whether any TINHTRANG = 0 rows remain.
        /// </summary>
        private void vparSMS_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            string sSql = "SELECT * FROM TH_SMS WHERE TINHTRANG=0";
            System.Data.DataTable dtbSMS = ftn.DT_DataTable(sSql, strKetnoi);
            if (dtbSMS != null && dtbSMS.Rows.Count > 0)
            {
                vparSMS.Text = "Đang gửi SMS";
            }
            else
            {
                vparSMS.Text = "Không có yêu cầu mới gửi SMS";
            }            
        }

        
        #endregion

       
	}
    /// <summary>
    /// Holds, in static fields, the single open GsmCommMain and the port, baud rate and timeout
    /// written by frmMain_Load; no instance state is kept.
    /// </summary>
    public class CommSetting
    {
        /// <summary>
        /// Set in frmMain_Load and set back to null in frmMain_FormClosing; both timer handlers use
        /// it directly.
        /// </summary>
        public static GsmCommMain comm = null;
        public CommSetting()
        {
        }
        public static int Comm_Port = 1;
        public static long Comm_BaudRate = 9600;
        public static long Comm_TimeOut = 300;
        public static string Cnn = "";
    }
    
  
}
