/*
 * Turns loosely typed values, such as database cells, into strings, numbers, flags and dates,
 * giving a fallback value instead of throwing. It also enciphers text to Base64 and back, and runs
 * SQL against a connection string. Conversion failures, and failures in DT_DataTable and
 * SQL_ExecuteNonQuery, come back as 0, MinValue, null or false, so callers must test those
 * results. GetNewIdInTable lets its exceptions through.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;

namespace VparLib
{
    /// <summary>
    /// Conversion, cipher and database helpers of the maker's library, as the program calls them.
    /// </summary>
    public class VparFunction
    {
        public string ObjectToString(object obj)
        {
            // Both null and DBNull from a database cell give an empty string, so callers can call
            // Trim on the result.
            if (obj == null || obj is DBNull) return "";
            return obj.ToString();
        }
        public int ObjectToInt(object obj)
        {
            // Null gives 0, and so does any text or value that cannot convert, such as "12a" or a
            // value out of range. A returned 0 therefore cannot be told apart from a real zero.
            try { return Convert.ToInt32(obj); }
            catch { return 0; }
        }
        public bool ObjectToBool(object obj)
        {
            string s = ObjectToString(obj).Trim();
            // After trimming, only "1" or "True" in any letter case give true. Text such as "yes"
            // or "0", and empty input, give false.
            return s == "1" || string.Compare(s, "True", true) == 0;
        }
        public DateTime ObjectToDateTime(object obj)
        {
            // Text that does not parse gives DateTime.MinValue instead of an exception.
            try { return Convert.ToDateTime(obj); }
            catch { return DateTime.MinValue; }
        }
        public bool CheckLength(string s)
        {
            // Null, empty and whitespace-only text all count as having no length.
            return s != null && s.Trim().Length > 0;
        }
        public string Encrypt(string text, string key)
        {
            return Convert.ToBase64String(Crypt(Encoding.UTF8.GetBytes(text), key, true));
        }
        public string Decrypt(string text, string key)
        {
            // Reverses Encrypt step by step. Text that is not Base64 throws FormatException, which
            // is not caught here.
            return Encoding.UTF8.GetString(Crypt(Convert.FromBase64String(text), key, false));
        }
        // Triple DES keyed with the MD5 hash of the key text.
        private byte[] Crypt(byte[] data, string key, bool encrypt)
        {
            using (MD5 md5 = MD5.Create())
            using (TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider())
            {
                // The 16-byte MD5 hash serves as a two-part Triple DES key. In ECB mode no IV is
                // used, so the same text and key always give the same Base64.
                des.Key = md5.ComputeHash(Encoding.UTF8.GetBytes(key));
                des.Mode = CipherMode.ECB;
                ICryptoTransform t = encrypt ? des.CreateEncryptor() : des.CreateDecryptor();
                return t.TransformFinalBlock(data, 0, data.Length);
            }
        }
        public DataTable DT_DataTable(string sql, string connectionString)
        {
            try
            {
                // Fill opens and closes the connection itself. Any error, such as bad SQL or an
                // unreachable server, returns null, not an empty table.
                DataTable dtb = new DataTable();
                using (SqlDataAdapter da = new SqlDataAdapter(sql, connectionString))
                    da.Fill(dtb);
                return dtb;
            }
            catch { return null; }
        }
        public bool SQL_ExecuteNonQuery(string sql, string connectionString)
        {
            try
            {
                using (SqlConnection cnn = new SqlConnection(connectionString))
                {
                    cnn.Open();
                    // The count of affected rows is dropped, so an UPDATE that matches no row
                    // still returns true.
                    new SqlCommand(sql, cnn).ExecuteNonQuery();
                }
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// prefix + (largest idColumn + 1, at least digits digits) + suffix, counted on while
        /// codeColumn already holds that code.
        /// </summary>
        public string GetNewIdInTable(string table, string idColumn, string codeColumn, string prefix, string suffix, string connectionString, int digits)
        {
            using (SqlConnection cnn = new SqlConnection(connectionString))
            {
                cnn.Open();
                // On an empty table, MAX gives DBNull, which ObjectToInt turns into 0, so
                // numbering starts at 1.
                int id = ObjectToInt(new SqlCommand("SELECT MAX(" + idColumn + ") FROM " + table, cnn).ExecuteScalar());
                SqlCommand cmd = new SqlCommand("SELECT COUNT(*) FROM " + table + " WHERE " + codeColumn + "=@code", cnn);
                // One parameter is created and reused; each pass of the loop changes only its
                // value.
                cmd.Parameters.Add("@code", SqlDbType.NVarChar);
                string code;
                do
                {
                    id++;
                    // Example: with a largest id of 41, prefix "KH", digits 5 and an empty suffix,
                    // the code is "KH00042"; if that code is taken, the loop tries "KH00043".
                    // PadLeft never cuts, so with digits 2, id 123 gives "123".
                    code = prefix + id.ToString().PadLeft(digits, '0') + suffix;
                    cmd.Parameters[0].Value = code;
                } while (ObjectToInt(cmd.ExecuteScalar()) > 0);
                return code;
            }
        }
    }
}
