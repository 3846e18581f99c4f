// Stand-in for SQL Server: speaks enough TDS (PRELOGIN without encryption, LOGIN7, SQL batches)
// for the managed SqlClient, and hands the SQL on to SQLite, one file per database in the data
// folder. It carries out CREATE DATABASE and USE itself, and translates what SQLite lacks:
// master.dbo.sysdatabases, SERVERPROPERTY('productversion') and SELECT TOP n. Every column is
// sent as nvarchar.
using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Stubs
{
    class TdsServer
    {
        const byte TokenColMetadata = 0x81, TokenError = 0xAA, TokenLoginAck = 0xAD, TokenRow = 0xD1, TokenEnvChange = 0xE3, TokenDone = 0xFD;
        const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        // SQL_Latin1_General_CP1_CI_AS
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        string strLogin, strPassword, strDataFolder, strVersion;

        public TdsServer(string strLogin, string strPassword, string strDataFolder, string strVersion)
        {
            this.strLogin = strLogin;
            this.strPassword = strPassword;
            this.strDataFolder = strDataFolder;
            this.strVersion = strVersion;
            Directory.CreateDirectory(strDataFolder);
            OpenDatabase("master").Dispose();
        }

        public void Serve(TcpClient tcpClient)
        {
            SqliteConnection sqlConn = null;
            try
            {
                NetworkStream stream = tcpClient.GetStream();
                byte type;
                byte[] message;
                while ((message = ReadMessage(stream, out type)) != null)
                {
                    MemoryStream msAnswer = new MemoryStream();
                    BinaryWriter writer = new BinaryWriter(msAnswer, Encoding.Unicode);
                    if (type == 0x12)
                        WritePrelogin(writer);
                    else if (type == 0x10)
                        sqlConn = Login(writer, message);
                    else if (type == 0x01)
                        sqlConn = RunBatch(writer, sqlConn, Encoding.Unicode.GetString(message, BitConverter.ToInt32(message, 0), message.Length - BitConverter.ToInt32(message, 0)));
                    else if (type == 0x06)
                        WriteDone(writer, DoneAttention, 0);
                    WriteMessage(stream, msAnswer.ToArray());
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                if (sqlConn != null)
                    sqlConn.Dispose();
                tcpClient.Close();
            }
        }

        string DatabaseFile(string strDatabase)
        {
            return Path.Combine(strDataFolder, strDatabase + ".db");
        }

        SqliteConnection OpenDatabase(string strDatabase)
        {
            SqliteConnection sqlConn = new SqliteConnection("Data Source=" + DatabaseFile(strDatabase));
            sqlConn.Open();
            sqlConn.CreateFunction("SERVERPROPERTY", (string strProperty) => strProperty.ToLowerInvariant() == "productversion" ? strVersion : null);
            return sqlConn;
        }

        static byte[] ReadMessage(NetworkStream stream, out byte type)
        {
            MemoryStream msMessage = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                if (stream.ReadAtLeast(header, 8, false) < 8)
                {
                    type = 0;
                    return null;
                }
                byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(payload);
                msMessage.Write(payload);
            } while ((header[1] & 0x01) == 0);
            type = header[0];
            return msMessage.ToArray();
        }

        static void WriteMessage(NetworkStream stream, byte[] message)
        {
            const int PayloadSize = 4096 - 8;
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(PayloadSize, message.Length - offset);
                bool last = offset + length == message.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 });
                stream.Write(message, offset, length);
                offset += length;
            } while (offset < message.Length);
        }

        void WritePrelogin(BinaryWriter writer)
        {
            // Options VERSION, ENCRYPTION (2: not supported, so LOGIN7 comes in clear) and MARS, then their data.
            writer.Write(new byte[] { 0x00, 0, 16, 0, 6, 0x01, 0, 22, 0, 1, 0x04, 0, 23, 0, 1, 0xFF });
            writer.Write(VersionBytes());
            writer.Write(new byte[] { 0, 0, 0x02, 0x00 });
        }

        byte[] VersionBytes()
        {
            string[] aParts = (strVersion + ".0.0.0").Split('.');
            int build = Convert.ToInt32(aParts[2]);
            return new byte[] { Convert.ToByte(aParts[0]), Convert.ToByte(aParts[1]), (byte)(build >> 8), (byte)build };
        }

        SqliteConnection Login(BinaryWriter writer, byte[] message)
        {
            string strUser = LoginField(message, 40);
            // LOGIN7 sends each password byte with its nibbles swapped, then XORed with 0xA5.
            int passwordOffset = BitConverter.ToUInt16(message, 44);
            int passwordLength = BitConverter.ToUInt16(message, 46) * 2;
            for (int i = 0; i < passwordLength; i++)
            {
                int b = message[passwordOffset + i] ^ 0xA5;
                message[passwordOffset + i] = (byte)((b << 4 | b >> 4) & 0xFF);
            }
            string strPasswordGiven = LoginField(message, 44);
            string strDatabase = LoginField(message, 68);
            if (strDatabase == "")
                strDatabase = "master";

            if (strUser != strLogin || strPasswordGiven != strPassword)
            {
                WriteError(writer, 18456, "Login failed for user '" + strUser + "'.", 14);
                return null;
            }
            if (!File.Exists(DatabaseFile(strDatabase)))
            {
                WriteError(writer, 4060, "Cannot open database \"" + strDatabase + "\" requested by the login. The login failed.", 11);
                return null;
            }
            WriteEnvChange(writer, 1, strDatabase);
            writer.Write(TokenEnvChange);
            writer.Write((ushort)(1 + 1 + Collation.Length + 1));
            writer.Write((byte)7);
            writer.Write((byte)Collation.Length);
            writer.Write(Collation);
            writer.Write((byte)0);

            string strProgram = "SQL Server stand-in";
            writer.Write(TokenLoginAck);
            writer.Write((ushort)(1 + 4 + 1 + strProgram.Length * 2 + 4));
            writer.Write((byte)1);
            // The acknowledged TDS version is always 7.4, whatever version the client's LOGIN7
            // asked for, whereas SQL Server answers with the version it agrees on.
            writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            WriteBVarchar(writer, strProgram);
            writer.Write(VersionBytes());
            WriteDone(writer, 0, 0);
            return OpenDatabase(strDatabase);
        }

        static string LoginField(byte[] message, int position)
        {
            return Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, position), BitConverter.ToUInt16(message, position + 2) * 2);
        }

        SqliteConnection RunBatch(BinaryWriter writer, SqliteConnection sqlConn, string strSql)
        {
            strSql = strSql.Trim();
            // CREATE DATABASE and USE are carried out only when they are the whole batch and take
            // no options. SQL Server also runs them among other statements, which here go to
            // SQLite instead.
            Match match = Regex.Match(strSql, @"^CREATE\s+DATABASE\s+\[?(\w+)\]?\s*;?$", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                if (File.Exists(DatabaseFile(match.Groups[1].Value)))
                    WriteError(writer, 1801, "Database '" + match.Groups[1].Value + "' already exists. Choose a different database name.", 16);
                else
                {
                    OpenDatabase(match.Groups[1].Value).Dispose();
                    WriteDone(writer, 0, 0);
                }
                return sqlConn;
            }
            match = Regex.Match(strSql, @"^USE\s+\[?(\w+)\]?\s*;?$", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                if (!File.Exists(DatabaseFile(match.Groups[1].Value)))
                {
                    WriteError(writer, 911, "Database '" + match.Groups[1].Value + "' does not exist. Make sure that the name is entered correctly.", 16);
                    return sqlConn;
                }
                sqlConn.Dispose();
                WriteEnvChange(writer, 1, match.Groups[1].Value);
                WriteDone(writer, 0, 0);
                return OpenDatabase(match.Groups[1].Value);
            }

            try
            {
                string strTranslated = Regex.Replace(strSql, @"\bmaster\.dbo\.sysdatabases\b", "temp.sysdatabases", RegexOptions.IgnoreCase);
                if (strTranslated != strSql)
                    FillSysDatabases(sqlConn);
                strSql = strTranslated;
                match = Regex.Match(strSql, @"\bSELECT\s+TOP\s+(\d+)", RegexOptions.IgnoreCase);
                if (match.Success)
                    strSql = strSql.Remove(match.Index, match.Length).Insert(match.Index, "SELECT ").TrimEnd(';', ' ') + " LIMIT " + match.Groups[1].Value;

                using (SqliteCommand sqlComm = new SqliteCommand(strSql, sqlConn))
                using (SqliteDataReader reader = sqlComm.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount > 0)
                            WriteResultSet(writer, reader);
                    } while (reader.NextResult());
                    WriteDone(writer, DoneCount, Math.Max(reader.RecordsAffected, 0));
                }
            }
            catch (SqliteException ex)
            {
                // Every SQLite failure is sent as error 50000, class 16, with SQLite's text, where
                // SQL Server gives each kind of error its own number.
                WriteError(writer, 50000, ex.Message, 16);
            }
            return sqlConn;
        }

        void FillSysDatabases(SqliteConnection sqlConn)
        {
            using (SqliteCommand sqlComm = new SqliteCommand("CREATE TEMP TABLE IF NOT EXISTS sysdatabases (name, filename); DELETE FROM temp.sysdatabases;", sqlConn))
                sqlComm.ExecuteNonQuery();
            foreach (string strFile in Directory.GetFiles(strDataFolder, "*.db"))
            {
                using (SqliteCommand sqlComm = new SqliteCommand("INSERT INTO temp.sysdatabases (name, filename) VALUES ($name, $filename)", sqlConn))
                {
                    sqlComm.Parameters.AddWithValue("$name", Path.GetFileNameWithoutExtension(strFile));
                    // As SQL Server on Windows gives it: the data folder, a backslash, the file name.
                    sqlComm.Parameters.AddWithValue("$filename", strDataFolder + "\\" + Path.GetFileName(strFile));
                    sqlComm.ExecuteNonQuery();
                }
            }
        }

        static void WriteResultSet(BinaryWriter writer, SqliteDataReader reader)
        {
            writer.Write(TokenColMetadata);
            writer.Write((ushort)reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                writer.Write(0);                  // user type
                writer.Write((ushort)0x0001);     // nullable
                writer.Write((byte)0xE7);         // nvarchar(4000)
                writer.Write((ushort)8000);
                writer.Write(Collation);
                // SQL Server names a column (plainly or in parentheses) after itself, and leaves any
                // other unaliased expression without a name.
                string strName = reader.GetName(i).Trim('(', ')');
                WriteBVarchar(writer, Regex.IsMatch(strName, @"^\w+$") ? strName : "");
            }
            long rowCount = 0;
            while (reader.Read())
            {
                writer.Write(TokenRow);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    if (reader.IsDBNull(i))
                    {
                        writer.Write((ushort)0xFFFF);
                        continue;
                    }
                    byte[] value = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
                    writer.Write((ushort)value.Length);
                    writer.Write(value);
                }
                rowCount++;
            }
            WriteDone(writer, DoneCount | DoneMore, rowCount);
        }

        static void WriteBVarchar(BinaryWriter writer, string str)
        {
            writer.Write((byte)str.Length);
            writer.Write(Encoding.Unicode.GetBytes(str));
        }

        static void WriteEnvChange(BinaryWriter writer, byte type, string strValue)
        {
            writer.Write(TokenEnvChange);
            writer.Write((ushort)(1 + 1 + strValue.Length * 2 + 1));
            writer.Write(type);
            WriteBVarchar(writer, strValue);
            writer.Write((byte)0);
        }

        static void WriteDone(BinaryWriter writer, ushort status, long rowCount)
        {
            writer.Write(TokenDone);
            writer.Write(status);
            writer.Write((ushort)0);
            writer.Write(rowCount);
        }

        static void WriteError(BinaryWriter writer, int number, string strMessage, byte errorClass)
        {
            string strServer = "stand-in";
            writer.Write(TokenError);
            writer.Write((ushort)(4 + 1 + 1 + 2 + strMessage.Length * 2 + 1 + strServer.Length * 2 + 1 + 4));
            writer.Write(number);
            writer.Write((byte)1);
            writer.Write(errorClass);
            writer.Write((ushort)strMessage.Length);
            writer.Write(Encoding.Unicode.GetBytes(strMessage));
            WriteBVarchar(writer, strServer);
            WriteBVarchar(writer, "");
            // The line number is always 1, where SQL Server reports the line of the batch that the
            // error came from.
            writer.Write(1);
            WriteDone(writer, DoneError, 0);
        }
    }
}
