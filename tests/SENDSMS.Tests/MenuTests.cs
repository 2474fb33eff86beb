/*
 * Drives frmMain's menu and tray handlers through reflection. The server and phone menus open
 * modal dialogs, which the tests fill and confirm from a timer callback; the files those dialogs
 * save are checked afterwards. Each test that changes LOGINSQL.BSC, CONNECTPHONE.BSC or a COM
 * folder restores it in a finally block, because later tests rely on the fixture's state.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace SENDSMS.Tests
{
    public class MenuTests
    {
        /// <summary>
        /// Fills one of a dialog's private text boxes, found by field name.
        /// </summary>
        static void Set(Form form, string field, string text)
        {
            ((TextBox)Fixture.Field(form, field)).Text = text;
        }

        [Fact]
        public void ConnectServerSavesTheTestedLogin()
        {
            string login = Path.Combine(Fixture.Dir, "LOGINSQL.BSC"), phone = Path.Combine(Fixture.Dir, "CONNECTPHONE.BSC");
            // The fixture's login lines are kept for the finally block, and a phone file is
            // written so the test can check that saving the login leaves it unchanged.
            string[] saved = File.ReadAllLines(login);
            File.WriteAllLines(phone, new[] { "1", "9600", "300" });
            try
            {
                using (frmMain form = Fixture.Start())
                {
                    // Deleted after startup so the file read at the end can only be the one the
                    // login dialog writes.
                    File.Delete(login);
                    bool shown = false;
                    // Registered before the menu click, which blocks until the dialog closes; the
                    // nested WhenShown catches the message dialog that btnOK_Click opens.
                    Fixture.WhenShown<frmLogin>(dialog =>
                    {
                        Set(dialog, "txtServer", saved[0]);
                        Set(dialog, "txtDatabase", "VPAR_CRM");
                        Set(dialog, "txtTaikhoan", "sa");
                        Set(dialog, "txtMatkhau", Fixture.Password);
                        ((CheckBox)Fixture.Field(dialog, "chkSqlLogin")).Checked = true;
                        Fixture.WhenShown<VparFromD.frmMessage>(message => { shown = true; message.Close(); });
                        Fixture.Call(dialog, "btnOK_Click", null, EventArgs.Empty);
                    });
                    Fixture.Call(form, "mnuServer_Click", null, EventArgs.Empty);
                    Assert.True(shown);
                    // CreateSQLConnect rebuilds the connection string from the saved file, so
                    // equality shows that server, database, user and password were all written
                    // back.
                    Assert.Equal(Fixture.ConnectionString, Fixture.Call(form, "CreateSQLConnect", login));
                    // Index 3 is the password line, which must not hold the plain text.
                    Assert.NotEqual(Fixture.Password, File.ReadAllLines(login)[3]);
                    Assert.Equal(new[] { "1", "9600", "300" }, File.ReadAllLines(phone));
                }
            }
            finally
            {
                File.WriteAllLines(login, saved);
                File.Delete(phone);
            }
        }

        [Fact]
        public void ConnectPhoneOpensAndSavesThePort()
        {
            string phone = Path.Combine(Fixture.Dir, "CONNECTPHONE.BSC");
            // COM2 must exist before the dialog opens port 2; the finally block removes it.
            Directory.CreateDirectory(Fixture.Com(2));
            try
            {
                using (frmMain form = Fixture.Start())
                {
                    Fixture.WhenShown<frmConnection>(dialog =>
                    {
                        Set(dialog, "txtPort", "2");
                        Fixture.Call(dialog, "btnOK_Click", null, EventArgs.Empty);
                    });
                    Fixture.Call(form, "mnuPhone_Click", null, EventArgs.Empty);
                    // A tab-separated line holding the number, coding 0 and the text that shows up
                    // in COM2's sent.txt proves the menu reopened the shared connection on port 2.
                    CommSetting.comm.SendMessage(new GsmComm.PduConverter.SmsSubmitPdu("Hi", "0907", "", 0));
                    Assert.Equal(new[] { "0907\t0\tHi" }, File.ReadAllLines(Path.Combine(Fixture.Com(2), "sent.txt")));
                }
                // A second frmMain reads the saved phone file at load, so port 2 here shows that
                // the dialog saved it.
                using (frmMain form = Fixture.Start())
                    Assert.Equal(2, Fixture.Field(form, "port"));
            }
            finally
            {
                File.Delete(phone);
                Directory.Delete(Fixture.Com(2), true);
            }
        }

        [Fact]
        public void MinimizeHidesAndDoubleClickShows()
        {
            using (frmMain form = Fixture.Start())
            {
                // The program starts minimized, and so hidden.
                Assert.False(form.Visible);
                // The tray icon's double-click handler is what shows the window again in normal
                // state.
                Fixture.Call(form, "vparSMS_DoubleClick", null, EventArgs.Empty);
                Assert.True(form.Visible);
                Assert.Equal(FormWindowState.Normal, form.WindowState);
            }
        }

        [Fact]
        public void ExitClosesTheFormAndThePort()
        {
            // There is no using block because the exit handler disposes the form itself;
            // CommSetting.comm is copied first because it is null afterwards.
            frmMain form = Fixture.Start();
            GsmComm.GsmCommunication.GsmCommMain comm = CommSetting.comm;
            Fixture.Call(form, "thoatToolStripMenuItem_Click", null, EventArgs.Empty);
            Assert.True(form.IsDisposed);
            Assert.False(comm.IsOpen());
            Assert.Null(CommSetting.comm);
        }
    }
}
