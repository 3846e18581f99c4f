/*
 * Rewrites a settings file whose location comes from a registry value, then records the outcome in
 * a status file named on the command line. Main reads each non-blank comma-separated line; where
 * field 12 is "0", it replaces field 11 with its hex form. Lines are collected in an
 * OrderedDictionary, the file is deleted and rewritten in UTF-8, and "Status=0" or "Status=1" is
 * written to the status file.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace WlanFile
{
    class Program
    {
        /// <summary>
        /// With any argument count other than one, nothing is read, rewritten or reported.
        /// </summary>
        static void Main(string[] args)
        {
            OrderedDictionary odLines = null;
            FileStream fsRead = null;
            StreamReader srReader = null;
            FileStream fs = null;
            StreamWriter sw = null;
            string strFilePath = "";
            try
            {
                if (args.Length == 1)
                {
                    // Set before anything can throw, so the catch block can still write "Status=1"
                    // to this path.
                    strFilePath = args[0];


                    char[] _SplitChar = new char[] { ',' };
                    string sFilePath = ReadRegistrySettings();
                    if (File.Exists(sFilePath))
                    {
                        fsRead = new FileStream(sFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        srReader = new StreamReader(fsRead);
                        odLines = new OrderedDictionary();
                        while (srReader.Peek() > -1)
                        {
                            string sLine = srReader.ReadLine();
                            if (!sLine.Trim().Equals(""))
                            {
                                string[] sFields = sLine.Split(_SplitChar);
                                // A line with fewer than 13 fields throws IndexOutOfRangeException
                                // here, which ends in "Status=1".
                                if (sFields[12].Trim().Equals("0"))
                                {
                                    string sText = FormatTextToHex(sFields[11]);
                                    sFields[11] = sText;
                                    StringBuilder sbData = new StringBuilder();
                                    // Rejoins the fields with commas, so only field 11 differs
                                    // from the original line.
                                    for (int i = 0; i < sFields.Length; i++)
                                    {
                                        sbData.Append(sFields[i]);
                                        if (i != sFields.Length - 1)
                                            sbData.Append(",");
                                    }
                                    // The original line is the key, so a repeated line makes Add
                                    // throw. This happens before the delete, so the settings file
                                    // is left unchanged and the status is "Status=1".
                                    odLines.Add(sLine, sbData.ToString());
                                }
                                else
                                {
                                    odLines.Add(sLine, sLine);
                                }
                            }
                        }
                        // The reader must be closed before File.Delete, because its own handle
                        // would otherwise keep the file open.
                        srReader.Close();
                        fsRead.Close();

                        File.Delete(sFilePath);

                        // The file was just deleted, so Append creates a new, empty file.
                        fs = new FileStream(sFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                        sw = new StreamWriter(fs, Encoding.UTF8);

                        // Lines are written in their original order, and blank lines are dropped.
                        foreach (DictionaryEntry entry in odLines)
                        {
                            sw.WriteLine(entry.Value.ToString());
                        }

                        sw.Close();
                        fs.Close();

                        writeTOFile("Status=0", strFilePath);
                    }
                    else
                    {
                        // A missing settings file is still reported as success.
                        writeTOFile("Status=0", strFilePath);
                    }
                }
            }
            catch (Exception)
            {
                writeTOFile("Status=1", strFilePath);
            }
            finally
            {
                if (srReader != null) srReader.Close();
                if (fsRead != null) fsRead.Close();
                if (fs != null) fs.Close();
                if (sw != null) sw.Close();
            }
        }

        /// <summary>
        /// Each char becomes its code in uppercase hex, padded to two digits, with a space after
        /// it. For example, "AB" gives "41 42 " with a trailing space. Codes above 0xFF take more
        /// than two digits.
        /// </summary>
        private static string FormatTextToHex(string sPhraseinText)
        {
            try
            {
                string sVal = "";
                foreach (char item in sPhraseinText)
                {
                    sVal = sVal + Convert.ToInt64(item).ToString("X").PadLeft(2, '0') + " ";
                }
                return sVal;
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        ///Reads the file entry from the registry
        ///Returns the value in string
        private static string ReadRegistrySettings()
        {
            RegistryKey regRootKey = null;
            string sKeyValue = "";
            try
            {
                // If the key or value is missing, a NullReferenceException reaches Main's catch,
                // and the status becomes "Status=1".
                regRootKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\RTM");
                sKeyValue = regRootKey.GetValue("InstallationPath").ToString();
                sKeyValue += "\\Common\\WLANSettings.txt";
                return sKeyValue;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (regRootKey != null)
                    regRootKey.Close();
            }
        }
        /// <summary>
        /// FileMode.Create truncates any earlier content, so the status file holds only the latest
        /// text. Errors are swallowed, so a failed status write is never reported.
        /// </summary>
        private static void writeTOFile(string strText, string strFilePath)
        {
            FileStream file = null;
            StreamWriter writer = null;
            try
            {
                FileInfo fileObj = new FileInfo(strFilePath);
                file = fileObj.Open(FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
                writer = new StreamWriter(file);
                writer.Write(strText);
                writer.Flush();

            }
            catch (Exception)
            {
            }
            finally
            {
                if (file != null) file.Close();
            }
        }
    }
}
