// Replacement of the GsmComm library's PDU classes (GsmComm.PduConverter): only the members that
// SENDSMS calls. The phone stand-in carries the text itself, so no octets are encoded.
using System;

namespace GsmComm.PduConverter
{
    public abstract class SmsPdu
    {
        public string UserDataText;
    }

    public class SmsSubmitPdu : SmsPdu
    {
        // The GSM 03.38 default alphabet (the escape code left out) and its extension table.
        const string Alphabet = "@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà";
        const string Extension = "\f^{}\\[~]|€";
        public string DestinationAddress;
        public byte DataCodingScheme;

        public SmsSubmitPdu(string userDataText, string destinationAddress, string smscAddress, byte dataCodingScheme)
        {
            if (dataCodingScheme == 0)
            {
                int septets = 0;
                foreach (char c in userDataText)
                {
                    if (Alphabet.IndexOf(c) >= 0) septets++;
                    else if (Extension.IndexOf(c) >= 0) septets += 2;
                    else throw new ArgumentException("Character '" + c + "' is not in the GSM default alphabet.");
                }
                if (septets > 160) throw new ArgumentException("Text too long: " + septets + " septets, 160 at most.");
            }
            else if (dataCodingScheme == 8)
            {
                if (userDataText.Length > 70) throw new ArgumentException("Text too long: " + userDataText.Length * 2 + " octets, 140 at most.");
            }
            else throw new ArgumentException("Data coding scheme " + dataCodingScheme + " not supported.");
            UserDataText = userDataText;
            DestinationAddress = destinationAddress;
            DataCodingScheme = dataCodingScheme;
        }
    }

    public class SmsDeliverPdu : SmsPdu
    {
        public string OriginatingAddress;
        public SmsTimestamp SCTimestamp;

        public SmsDeliverPdu(string originatingAddress, SmsTimestamp scTimestamp, string userDataText)
        {
            OriginatingAddress = originatingAddress;
            SCTimestamp = scTimestamp;
            UserDataText = userDataText;
        }
    }

    /// <summary>
    /// This class is empty in the stub. The library's status report carries fields such as the
    /// recipient address and the delivery status.
    /// </summary>
    public class SmsStatusReportPdu : SmsPdu
    {
    }

    public class SmsTimestamp
    {
        readonly DateTime time;

        public SmsTimestamp(DateTime time)
        {
            this.time = time;
        }

        public DateTime ToDateTime()
        {
            return time;
        }
    }
}
