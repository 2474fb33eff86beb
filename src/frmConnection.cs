/*
 * A dialog that shows the port settings held in CommSetting and, on OK, replaces the shared
 * CommSetting.comm with a phone connection opened on the typed values. Only after a successful
 * open are the values written back to CommSetting and saved to CONNECTPHONE.BSC beside the
 * program. If the open fails, a message is shown and the dialog stays open.
 */
using System;
using System.IO;
using System.Windows.Forms;
using GsmComm.GsmCommunication;

namespace SENDSMS
{
    /// <summary>
    /// Connect Phone: edits the port settings, opens the phone on them and saves CONNECTPHONE.BSC.
    /// </summary>
    public class frmConnection : System.Windows.Forms.Form
    {
        private System.Windows.Forms.TextBox txtPort;
        private System.Windows.Forms.TextBox txtBaudRate;
        private System.Windows.Forms.TextBox txtTimeout;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;
        VparLib.VparFunction ftn = new VparLib.VparFunction();

        public frmConnection()
        {
            InitializeComponent();
            txtPort.Text = CommSetting.Comm_Port.ToString();
            txtBaudRate.Text = CommSetting.Comm_BaudRate.ToString();
            txtTimeout.Text = CommSetting.Comm_TimeOut.ToString();
        }

        private void InitializeComponent()
        {
            this.txtPort = new System.Windows.Forms.TextBox();
            this.txtBaudRate = new System.Windows.Forms.TextBox();
            this.txtTimeout = new System.Windows.Forms.TextBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            string[] labels = { "Port (COM)", "Baud rate", "Timeout" };
            TextBox[] boxes = { this.txtPort, this.txtBaudRate, this.txtTimeout };
            for (int i = 0; i < boxes.Length; i++)
            {
                Label lbl = new Label();
                lbl.Location = new System.Drawing.Point(12, 15 + 28 * i);
                lbl.Size = new System.Drawing.Size(80, 20);
                lbl.Text = labels[i];
                boxes[i].Location = new System.Drawing.Point(95, 12 + 28 * i);
                boxes[i].Size = new System.Drawing.Size(120, 20);
                this.Controls.Add(lbl);
                this.Controls.Add(boxes[i]);
            }
            this.btnOK.Location = new System.Drawing.Point(59, 96);
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.Text = "OK";
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(140, 96);
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.Text = "Cancel";
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(230, 131);
            this.Controls.AddRange(new System.Windows.Forms.Control[] { this.btnOK, this.btnCancel });
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmConnection";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Connect Phone";
            this.ResumeLayout(false);
        }

        private void btnOK_Click(object sender, System.EventArgs e)
        {
            // Text that is not a number becomes 0 here, so a typing error gives port 0 instead of
            // a validation message.
            int port = ftn.ObjectToInt(txtPort.Text);
            int baudRate = ftn.ObjectToInt(txtBaudRate.Text);
            int timeout = ftn.ObjectToInt(txtTimeout.Text);
            // An earlier open connection is closed before it is replaced. After a failed Open
            // below, CommSetting.comm still holds the new object, and its IsOpen returns false.
            if (CommSetting.comm != null && CommSetting.comm.IsOpen())
                CommSetting.comm.Close();
            CommSetting.comm = new GsmCommMain(port, baudRate, timeout);
            try
            {
                CommSetting.comm.Open();
            }
            catch (Exception)
            {
                MessageBox.Show(this, "Unable to open the port.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            CommSetting.Comm_Port = port;
            CommSetting.Comm_BaudRate = baudRate;
            CommSetting.Comm_TimeOut = timeout;
            // The file holds one value per line: port, then baud rate, then timeout. Any reader of
            // the file depends on this order.
            File.WriteAllLines(Path.Combine(Application.StartupPath, "CONNECTPHONE.BSC"),
                new string[] { port.ToString(), baudRate.ToString(), timeout.ToString() });
            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
