/*
 * Prepares one shared setup for the whole test assembly: a database server on a new database file,
 * a login file holding its address and encrypted password, and an empty COM1 folder. It then gives
 * the tests reflection helpers, direct SQL and a hook that reaches modal dialogs. Tests run one at
 * a time because all of them share these static paths, files and the connection string.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using SENDSMS;
using Xunit;

[assembly: AssemblyFixture(typeof(SENDSMS.Tests.Fixture))]
[assembly: Xunit.v3.Parallelization(Mode = Xunit.Sdk.ParallelMode.None)]

namespace SENDSMS.Tests
{
    /// <summary>
    /// The SQL Server stand-in on a free port with a fresh database, LOGINSQL.BSC pointing at it
    /// and the phone stand-in's folder COM1, all beside the test exe.
    /// </summary>
    public class Fixture
    {
        public const string Password = "Mật#khẩu1";
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        public static string ConnectionString;

        /// <summary>
        /// xUnit builds this once before any test through the assembly fixture attribute, so a
        /// database, phone file or COM1 content left from an earlier run is removed first;
        /// File.Delete does nothing when the file is absent.
        /// </summary>
        public Fixture()
        {
            string db = Path.Combine(Dir, "VPAR_CRM.db");
            File.Delete(db);
            // Port 0 is passed in, and the returned port is what both the connection string and
            // the login file use.
            int port = SqlServer.Server.Start(0, "sa", Password, db);
            // Tests compare the string the program builds from LOGINSQL.BSC with this one exactly,
            // so its spacing and key order must match the program's.
            ConnectionString = "Persist Security Info = True;data source=127.0.0.1," + port + ";initial catalog=VPAR_CRM;user id=sa;password=" + Password + ";";
            // The password goes into the file only in encrypted form; a menu test checks that the
            // saved line differs from the plain password.
            File.WriteAllLines(Path.Combine(Dir, "LOGINSQL.BSC"), new string[] { "127.0.0.1," + port, "VPAR_CRM", "sa",
                new VparLib.VparFunction().Encrypt(Password, "Vpar"), "1", "", "0", "", "", "False" });
            File.Delete(Path.Combine(Dir, "CONNECTPHONE.BSC"));
            if (Directory.Exists(Com(1))) Directory.Delete(Com(1), true);
            Directory.CreateDirectory(Com(1));
        }

        /// <summary>
        /// Folder named after a port number beside the test exe, e.g. Com(2) gives Dir\COM2;
        /// messages sent on that port appear in its sent.txt.
        /// </summary>
        public static string Com(int port)
        {
            return Path.Combine(Dir, "COM" + port);
        }

        /// <summary>The program's start: frmMain shown, so that frmMain_Load runs.</summary>
        public static frmMain Start()
        {
            frmMain form = new frmMain();
            form.Show();
            return form;
        }

        /// <summary>
        /// Reads a non-public instance field by name; a misspelt name makes GetField return null,
        /// and the call then throws NullReferenceException.
        /// </summary>
        public static object Field(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        public static object Call(object target, string name, params object[] args)
        {
            // Event handlers are invoked with a null sender and EventArgs.Empty; any result comes
            // back boxed.
            return target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }

        public static int Sql(string sql, params object[] values)
        {
            using (SqlConnection cnn = new SqlConnection(ConnectionString))
            {
                cnn.Open();
                SqlCommand cmd = new SqlCommand(sql, cnn);
                // Values bind in order to @p0, @p1 and so on; the affected row count is returned.
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Acts on the next dialog of type T once it shows (a modal blocks the test).</summary>
        public static void WhenShown<T>(Action<T> act) where T : Form
        {
            // A Windows Forms timer ticks on the UI thread, also inside a modal dialog's nested
            // message loop, so this must be called before the step that opens the dialog.
            Timer timer = new Timer();
            timer.Interval = 50;
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms)
                    if (form is T && form.Visible && form.Modal)
                    {
                        // Disposing first makes the timer fire once, and returning right after act
                        // stops the loop over OpenForms, which closing the dialog changes.
                        timer.Dispose();
                        act((T)form);
                        return;
                    }
            };
            timer.Start();
        }
    }
}
