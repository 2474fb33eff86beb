/*
 * Loads the server, database, account, password and two flags from a login file, and builds a
 * connection string from them when OK is pressed. The file is saved only after a test connection
 * opens. A failed test shows the exception message and leaves the dialog open. The file has ten
 * lines, and the password is stored enciphered.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Windows.Forms;

namespace SENDSMS
{
    /// <summary>
    /// Connect Server: edits, tests and saves the login file LOGINSQL.BSC.
    /// </summary>
    public class frmLogin : System.Windows.Forms.Form
    {
        private System.Windows.Forms.TextBox txtServer;
        private System.Windows.Forms.TextBox txtDatabase;
        private System.Windows.Forms.TextBox txtTaikhoan;
        private System.Windows.Forms.TextBox txtMatkhau;
        private System.Windows.Forms.CheckBox chkSqlLogin;
        private System.Windows.Forms.CheckBox chkSqlExpress;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;
        VparLib.VparFunction ftn = new VparLib.VparFunction();
        string strSQLFile = "";

        public frmLogin(string sFile)
        {
            InitializeComponent();
            // The same path is read here and overwritten by btnOK_Click.
            strSQLFile = sFile;
            if (File.Exists(strSQLFile))
            {
                // The layout that frmMain's CreateSQLConnect reads.
                string[] lines = File.ReadAllLines(strSQLFile);
                // Padding to ten entries lets a short file load without an index error. Missing
                // lines become null: a null text leaves a box empty, and a missing flag reads as
                // false. Lines past the tenth are dropped.
                Array.Resize(ref lines, 10);
                txtServer.Text = lines[0];
                txtDatabase.Text = lines[1];
                txtTaikhoan.Text = lines[2];
                // Decrypt throws on a line that is not Base64, and the constructor does not catch
                // it.
                if (ftn.CheckLength(lines[3])) txtMatkhau.Text = ftn.Decrypt(lines[3], "Vpar");
                chkSqlLogin.Checked = lines[4] == "1";
                chkSqlExpress.Checked = ftn.ObjectToBool(lines[9]);
            }
        }

        private void InitializeComponent()
        {
            this.txtServer = new System.Windows.Forms.TextBox();
            this.txtDatabase = new System.Windows.Forms.TextBox();
            this.txtTaikhoan = new System.Windows.Forms.TextBox();
            this.txtMatkhau = new System.Windows.Forms.TextBox();
            this.chkSqlLogin = new System.Windows.Forms.CheckBox();
            this.chkSqlExpress = new System.Windows.Forms.CheckBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            string[] labels = { "Server", "Database", "Account", "Password" };
            TextBox[] boxes = { this.txtServer, this.txtDatabase, this.txtTaikhoan, this.txtMatkhau };
            for (int i = 0; i < boxes.Length; i++)
            {
                Label lbl = new Label();
                lbl.Location = new System.Drawing.Point(12, 15 + 28 * i);
                lbl.Size = new System.Drawing.Size(80, 20);
                lbl.Text = labels[i];
                boxes[i].Location = new System.Drawing.Point(95, 12 + 28 * i);
                boxes[i].Size = new System.Drawing.Size(200, 20);
                this.Controls.Add(lbl);
                this.Controls.Add(boxes[i]);
            }
            this.txtMatkhau.PasswordChar = '*';
            this.chkSqlLogin.Checked = true;
            this.chkSqlLogin.Location = new System.Drawing.Point(95, 124);
            this.chkSqlLogin.Size = new System.Drawing.Size(200, 20);
            this.chkSqlLogin.Text = "SQL Server login";
            this.chkSqlExpress.Location = new System.Drawing.Point(95, 148);
            this.chkSqlExpress.Size = new System.Drawing.Size(200, 20);
            this.chkSqlExpress.Text = "SQLEXPRESS";
            this.btnOK.Location = new System.Drawing.Point(139, 178);
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.Text = "OK";
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(220, 178);
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.Text = "Cancel";
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(310, 213);
            this.Controls.AddRange(new System.Windows.Forms.Control[] { this.chkSqlLogin, this.chkSqlExpress, this.btnOK, this.btnCancel });
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmLogin";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Connect Server";
            this.ResumeLayout(false);
        }

        private void btnOK_Click(object sender, System.EventArgs e)
        {
            // The same connection string as frmMain's ReCreateSQLConnect.
            string sServer = txtServer.Text + (chkSqlExpress.Checked ? "\\SQLEXPRESS" : "");
            string sKetnoi;
            // With a SQL Server login, the account and password do the authentication. Otherwise
            // SSPI (Windows authentication) is asked for, and the account and password are still
            // included. Example: server PC1 with SQLEXPRESS ticked gives the data source
            // PC1\SQLEXPRESS.
            if (chkSqlLogin.Checked)
                sKetnoi = "Persist Security Info = True;data source=" + sServer + ";initial catalog=" + txtDatabase.Text + ";user id=" + txtTaikhoan.Text + ";password=" + txtMatkhau.Text + ";";
            else
                sKetnoi = "Server=" + sServer + ";Database=" + txtDatabase.Text + ";User ID=" + txtTaikhoan.Text + ";Password=" + txtMatkhau.Text + ";Integrated Security=SSPI";
            try
            {
                // The connection is only opened and then disposed, to prove that the settings
                // work.
                using (SqlConnection sqlKetnoi = new SqlConnection(sKetnoi))
                    sqlKetnoi.Open();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return;
            }
            // Lines in order: server, database, account, enciphered password (or empty), login
            // flag "1" or "0", four lines this dialog does not edit, and on line ten the express
            // flag as "True" or "False". The constructor reads the flag back with ObjectToBool.
            File.WriteAllLines(strSQLFile, new string[] { txtServer.Text, txtDatabase.Text, txtTaikhoan.Text,
                ftn.CheckLength(txtMatkhau.Text) ? ftn.Encrypt(txtMatkhau.Text, "Vpar") : "",
                chkSqlLogin.Checked ? "1" : "0", "", "0", "", "", chkSqlExpress.Checked.ToString() });
            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
