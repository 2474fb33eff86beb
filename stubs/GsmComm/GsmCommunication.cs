// Replacement of the GsmComm library's GsmCommMain (GsmComm.GsmCommunication) with a stand-in for
// the phone, which is a device: port N is the folder COMN beside the program, sent messages are
// lines of COMN/sent.txt, and the messages in a storage ("SM", the SIM) are the files
// COMN/<storage>/<index>.txt, each three lines: sender, time (yyyy-MM-dd HH:mm:ss), text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using GsmComm.PduConverter;

namespace GsmComm.GsmCommunication
{
    public enum PhoneMessageStatus { ReceivedUnread, ReceivedRead, StoredUnsent, StoredSent, All }

    public class DecodedShortMessage
    {
        public int Index;
        public SmsPdu Data;
    }

    public class MessageReceivedEventArgs : EventArgs
    {
    }

    public delegate void MessageReceivedEventHandler(object sender, MessageReceivedEventArgs e);

    public class GsmCommMain
    {
        readonly string folder;
        bool open;
        public event EventHandler PhoneConnected;
#pragma warning disable 67 // The stand-in announces no message: the program reads the SIM on its timer.
        public event MessageReceivedEventHandler MessageReceived;
#pragma warning restore 67

        public GsmCommMain(int port, int baudRate, int timeout)
        {
            folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "COM" + port);
        }

        public void Open()
        {
            if (!Directory.Exists(folder)) throw new IOException("No phone on " + folder + ".");
            open = true;
            if (PhoneConnected != null) PhoneConnected(this, EventArgs.Empty);
        }

        public void Close()
        {
            open = false;
        }

        public bool IsOpen()
        {
            return open;
        }

        string Folder()
        {
            if (!open) throw new InvalidOperationException("The port is not open.");
            return folder;
        }

        public void SendMessage(SmsSubmitPdu pdu)
        {
            File.AppendAllText(Path.Combine(Folder(), "sent.txt"),
                pdu.DestinationAddress + "\t" + pdu.DataCodingScheme + "\t" + pdu.UserDataText + "\n");
        }

        /// <summary>
        /// The status argument is ignored here: every file in the storage is returned. GsmComm, by
        /// contrast, asks the phone only for messages with that status.
        /// </summary>
        public DecodedShortMessage[] ReadMessages(PhoneMessageStatus status, string storage)
        {
            List<DecodedShortMessage> messages = new List<DecodedShortMessage>();
            string dir = Path.Combine(Folder(), storage);
            if (Directory.Exists(dir))
            {
                foreach (string file in Directory.GetFiles(dir, "*.txt"))
                {
                    string[] lines = File.ReadAllLines(file);
                    DateTime time = DateTime.ParseExact(lines[1], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    DecodedShortMessage message = new DecodedShortMessage();
                    message.Index = int.Parse(Path.GetFileNameWithoutExtension(file));
                    // In this stub Data is always a deliver PDU. GsmComm can also return submit or
                    // status-report PDUs.
                    message.Data = new SmsDeliverPdu(lines[0], new SmsTimestamp(time), string.Join("\n", lines, 2, lines.Length - 2));
                    messages.Add(message);
                }
            }
            messages.Sort((a, b) => a.Index.CompareTo(b.Index));
            return messages.ToArray();
        }

        public void DeleteMessage(int index, string storage)
        {
            File.Delete(Path.Combine(Path.Combine(Folder(), storage), index + ".txt"));
        }
    }
}
