/*
 * Checks frmMain's SMS timers against rows in TH_SMS and files under COM1. Queued rows must come
 * out as lines of COM1\sent.txt, and scheduled rows only in their hour. Reply files in COM1\SM
 * must become TH_SMS rows linked to the matching customer or contact. Each test empties TH_SMS
 * first and calls the timer handlers directly instead of waiting, so results depend only on rows
 * inserted here.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SENDSMS.Tests
{
    public class SmsTests
    {
        static readonly VparLib.VparFunction ftn = new VparLib.VparFunction();

        static DataTable Rows(string sql)
        {
            return ftn.DT_DataTable(sql, Fixture.ConnectionString);
        }

        /// <summary>
        /// Returns the lines sent since the last call and deletes the file, so each call sees only
        /// new messages; with no file, nothing was sent.
        /// </summary>
        static string[] Sent()
        {
            string file = Path.Combine(Fixture.Com(1), "sent.txt");
            string[] lines = File.Exists(file) ? File.ReadAllLines(file) : new string[0];
            File.Delete(file);
            return lines;
        }

        static void Tick(frmMain form)
        {
            // Discards anything already in sent.txt, such as output from loading or an earlier
            // test, so only this tick's messages are counted.
            Sent();
            Fixture.Call(form, "timeSMS_Tick", null, EventArgs.Empty);
        }

        [Fact]
        public void QueuedSmsGoesToEveryNumberInGsmOrUcs2Pieces()
        {
            Fixture.Sql("DELETE FROM TH_SMS");
            // Four copies of an accented Vietnamese sentence, cut to 150 characters; the accents
            // force UCS2 coding, written as 8 in sent.txt.
            string text = string.Concat(Enumerable.Repeat("Kính gửi quý khách: đơn hàng đã giao. ", 4)).Substring(0, 150);
            // NGUOINHAN lists several numbers separated by commas, and each number gets the whole
            // message.
            Fixture.Sql("INSERT INTO TH_SMS(NGUOINHAN,NOIDUNG_SMS,TINHTRANG,SMSHENGIO) VALUES(@p0,@p1,0,0)", "0901,0902", text);
            Fixture.Sql("INSERT INTO TH_SMS(NGUOINHAN,NOIDUNG_SMS,TINHTRANG,SMSHENGIO) VALUES(@p0,@p1,0,0)", "0903", "Hello {ok}");
            using (frmMain form = Fixture.Start())
            {
                Tick(form);
                // A UCS2 piece holds at most 70 characters, so 150 splits into 70, 70 and 10.
                string[] pieces = { text.Substring(0, 70), text.Substring(70, 70), text.Substring(140) };
                // All pieces go to 0901 before any go to 0902, and the plain row then follows as
                // one piece with coding 0.
                Assert.Equal(pieces.Select(p => "0901\t8\t" + p).Concat(pieces.Select(p => "0902\t8\t" + p)).Concat(new[] { "0903\t0\tHello {ok}" }), Sent());
                // Sent rows must no longer have TINHTRANG 0, and the timer must still run.
                Assert.Equal(0, Rows("SELECT * FROM TH_SMS WHERE TINHTRANG=0").Rows.Count);
                Assert.True(((Timer)Fixture.Field(form, "timeSMS")).Enabled);

                // A phone that no longer answers: the failure is shown and sending goes on.
                CommSetting.comm.Close();
                Fixture.Sql("INSERT INTO TH_SMS(NGUOINHAN,NOIDUNG_SMS,TINHTRANG,SMSHENGIO) VALUES('0907','Unplugged',0,0)");
                bool shown = false;
                // Any modal form counts, since the error box's type is not checked.
                Fixture.WhenShown<Form>(box => { shown = true; box.Close(); });
                Tick(form);
                Assert.True(shown);
                Assert.True(((Timer)Fixture.Field(form, "timeSMS")).Enabled);
            }
        }

        [Fact]
        public void ScheduledSmsIsSentOnlyInItsHour()
        {
            Fixture.Sql("DELETE FROM TH_SMS");
            // The first row is due in the current hour and the second in the next, wrapped with %
            // 24, so at hour 23 the second waits for hour 0.
            DateTime now = DateTime.Now;
            Fixture.Sql("INSERT INTO TH_SMS(NGUOINHAN,NOIDUNG_SMS,TINHTRANG,SMSHENGIO,NGAYTHUCHIEN,GIOGUI) VALUES('0904','Due now',0,1,@p0,@p1)", now, now.Hour);
            Fixture.Sql("INSERT INTO TH_SMS(NGUOINHAN,NOIDUNG_SMS,TINHTRANG,SMSHENGIO,NGAYTHUCHIEN,GIOGUI) VALUES('0905','Later',0,1,@p0,@p1)", now, (now.Hour + 1) % 24);
            using (frmMain form = Fixture.Start())
            {
                Tick(form);
                Assert.Equal(new[] { "0904\t0\tDue now" }, Sent());
                // The row for a later hour stays pending with TINHTRANG 0.
                DataTable pending = Rows("SELECT NGUOINHAN FROM TH_SMS WHERE TINHTRANG=0");
                Assert.Equal("0905", Assert.Single(pending.Rows.Cast<DataRow>())[0]);
            }
        }

        [Fact]
        public void RepliesOfCustomersAndContactsAreStoredLinkedAndDeleted()
        {
            Fixture.Sql("DELETE FROM TH_SMS");
            Fixture.Sql("INSERT INTO TH_HOSOKHACHHANG(DIDONG,NGUOIDUNG1) VALUES('0912345678',7)");
            // MAX of the key right after the insert yields the new customer's id, which the
            // contact row then points to through J_HOSOKHACHHANG.
            int customer = ftn.ObjectToInt(Rows("SELECT MAX(A_HOSOKHACHHANG) FROM TH_HOSOKHACHHANG").Rows[0][0]);
            Fixture.Sql("INSERT INTO TH_HOSODTDTC(J_HOSOKHACHHANG,DIDONG,NGUOIDUNG1) VALUES(@p0,'0987654321',8)", customer);
            int contact = ftn.ObjectToInt(Rows("SELECT MAX(A_HOSODTDTC) FROM TH_HOSODTDTC").Rows[0][0]);
            string sim = Path.Combine(Fixture.Com(1), "SM");
            Directory.CreateDirectory(sim);
            // Each reply file holds the sender in international form, a timestamp and the text,
            // one per line; the first two senders match the stored mobiles with a leading 0, and
            // the third matches nobody.
            File.WriteAllText(Path.Combine(sim, "1.txt"), "+84912345678\n2026-12-01 08:30:00\nĐồng ý");
            File.WriteAllText(Path.Combine(sim, "2.txt"), "+84987654321\n2026-12-01 09:00:00\nOK");
            File.WriteAllText(Path.Combine(sim, "3.txt"), "+84900000000\n2026-12-01 09:30:00\nWho?");
            using (frmMain form = Fixture.Start())
            {
                // timeRead must already be running after load; its handler is then called once
                // directly.
                Assert.True(((Timer)Fixture.Field(form, "timeRead")).Enabled);
                Fixture.Call(form, "timeRead_Tick", null, EventArgs.Empty);
            }
            // All three files are removed, including the unknown sender's, yet only two rows are
            // stored.
            Assert.Empty(Directory.GetFiles(sim));
            DataRow[] replies = Rows("SELECT * FROM TH_SMS ORDER BY A_TH_SMS").Rows.Cast<DataRow>().ToArray();
            Assert.Equal(2, replies.Length);
            // The first reply takes ID_DTTC 7 from the customer's NGUOIDUNG1 and its time and text
            // from the file; long values are narrowed to int so they equal the expected ints.
            Assert.Equal(new object[] { 7, 3, new DateTime(2026, 12, 1, 8, 30, 0), "Đồng ý", true },
                new[] { "ID_DTTC", "ID_LOAISMS", "NGAYGUI_SMS", "NOIDUNG_SMS", "TINHTRANG" }.Select(c => replies[0][c]).Select(v => v is long ? (int)(long)v : v));
            // The contact's reply takes 8 from the contact's own NGUOIDUNG1.
            Assert.Equal(8, ftn.ObjectToInt(replies[1]["ID_DTTC"]));
            Assert.NotEqual(replies[0]["MAKS"], replies[1]["MAKS"]);
            int sms1 = ftn.ObjectToInt(replies[0][0]), sms2 = ftn.ObjectToInt(replies[1][0]);
            // Both replies link to the customer in TH_SMS_KH, the contact's reply through the
            // customer its contact row belongs to.
            Assert.Equal(new[] { sms1 + "," + customer, sms2 + "," + customer },
                Rows("SELECT J_TH_SMS,J_HOSOKHACHANG FROM TH_SMS_KH WHERE J_TH_SMS IN (" + sms1 + "," + sms2 + ")").Rows.Cast<DataRow>().Select(r => r[0] + "," + r[1]));
            // Only the contact's reply also gets a TH_SMS_DTDTC row, with True in its third
            // column.
            Assert.Equal(new[] { sms2 + "," + contact + ",True" },
                Rows("SELECT * FROM TH_SMS_DTDTC WHERE J_TH_SMS IN (" + sms1 + "," + sms2 + ")").Rows.Cast<DataRow>().Select(r => r[0] + "," + r[1] + "," + r[2]));
        }

        [Fact]
        public void TrayTooltipSaysWhetherSmsWait()
        {
            Fixture.Sql("DELETE FROM TH_SMS");
            using (frmMain form = Fixture.Start())
            {
                NotifyIcon tray = (NotifyIcon)Fixture.Field(form, "vparSMS");
                // The handler takes null arguments and re-reads pending rows to set the tray text:
                // first the no-request message, then the sending message once a TINHTRANG 0 row
                // exists.
                Fixture.Call(form, "vparSMS_MouseMove", null, null);
                Assert.Equal("Không có yêu cầu mới gửi SMS", tray.Text);
                Fixture.Sql("INSERT INTO TH_SMS(NGUOINHAN,NOIDUNG_SMS,TINHTRANG,SMSHENGIO) VALUES('0906','Wait',0,0)");
                Fixture.Call(form, "vparSMS_MouseMove", null, null);
                Assert.Equal("Đang gửi SMS", tray.Text);
            }
        }
    }
}
