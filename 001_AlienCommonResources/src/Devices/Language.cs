/*
 * Loads one translation file per language from BinDir into memory and looks up message texts by
 * group and code. SetLanguage must run first; until then every lookup returns a placeholder code
 * string. If the chosen language has no file, the first language in map order that has one is
 * used. The text is kept as bytes in a MemoryStream and read again line by line on each lookup;
 * records are semicolon-separated lines tagged [GROUP] or [SUB].
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AlienCommonResources.Devices
{
    public class Language
    {
        /// <summary>
        /// Maps a culture name to the abbreviation in the file name N_&lt;abbr&gt;.bin; a culture
        /// missing from the map makes the indexer in MakeLangFileName throw KeyNotFoundException.
        /// </summary>
        private Dictionary<string, string> CsvName = new Dictionary<string, string> {
            { "it-IT", "ita" },
            { "en-US", "eng" },
            { "pt-BR", "por" },
            { "de-DE", "deu" },
            { "fr-FR", "fra" },
            { "es-ES", "esp" },
            { "pl-PL", "pol" },
            { "ru-RU", "rus" },
            { "zh-CN", "zho" },
        };

        private MemoryStream LangCsvFile;

        private void MakeLangFileName(String LangIdx, ref String Name)
        {
            Name = Path.Combine(AlienGlobals.BinDir, String.Format("N_{0}.bin", CsvName[LangIdx]));
        }

        /// <summary>
        /// Always returns 0. If no language file exists, ReadAllBytes is called on the last path
        /// tried and throws FileNotFoundException.
        /// </summary>
        public Int32 SetLanguage(String LangIdx)
        {
            Int32 RetVal = 0;
            UInt32 Xor = 0XFADEAFBE;
            String LanFile = String.Empty;

            MakeLangFileName(LangIdx, ref LanFile);
            if (!File.Exists(LanFile))
            {
                foreach (var lan in CsvName)
                {
                    MakeLangFileName(lan.Key, ref LanFile);
                    if (File.Exists(LanFile))
                    {
                        LangIdx = lan.Key;
                        break;
                    }
                }
            }

            Byte[] fileContent = File.ReadAllBytes(LanFile);
            // Bytes 1 to 4 holding "DESC" mark a plain file; otherwise byte i is XORed with the
            // low 8 bits of the constant shifted right by i % 4 bits, so the mask repeats every 4
            // bytes. A file shorter than 5 bytes makes GetString throw.
            if (!System.Text.Encoding.ASCII.GetString(fileContent, 1, 4).Equals("DESC"))
            {
                for (Int32 i = 0; i < fileContent.Length; i++)
                    fileContent[i] ^= (Byte)(Xor >> (i % 4));
            }

            this.LangCsvFile = new MemoryStream(fileContent);
            
            return RetVal;
        }

        public String Language_GetMessageLng(UInt16 Code, UInt16 Type)
        {
            Char separator = ';';

            // For example, Type 3 gives the group key "0x03", and Code 26 gives the fallback
            // "UM03:001A".
            String sType = String.Format("0x{0:X2}", Type);
            String errorResult = String.Format("UM{0:X2}:{1:X4}", Type, Code);

            if (this.LangCsvFile == null)
                return errorResult;

            // A fresh reader over a copy is used for each lookup, so lookups never share a read
            // position; a byte order mark, if present, sets the encoding.
            StreamReader sr = new StreamReader(new MemoryStream(this.LangCsvFile.ToArray()), System.Text.Encoding.UTF8, true);
            while (!sr.EndOfStream)
            {
                String NextRecord = sr.ReadLine();
                if (!String.IsNullOrEmpty(NextRecord))
                {
                    // A non-empty line with no semicolon makes the [1] index throw
                    // IndexOutOfRangeException.
                    String Tag = NextRecord.Split(separator)[0];
                    String Value = NextRecord.Split(separator)[1];
                    if (Tag.Equals("[GROUP]") && Value.Equals(sType))
                    {
                        // sType is reused as the message key, written with four hex digits; Code
                        // 26 becomes "0x001A" and is matched against the second field of [SUB]
                        // lines.
                        sType = String.Format("0x{0:X4}", Code);

                        // After the matching group, the scan stops at the next [GROUP] line.
                        while (!sr.EndOfStream)
                        {
                            String Msg = String.Empty;
                            String Line = sr.ReadLine();
                            if (Line.StartsWith("[GROUP]"))
                                break;
                            this.Language_ExtractMessage(Line, sType, ref Msg);
                            if (!String.IsNullOrEmpty(Msg))
                            {
                                sr.Close();
                                return Msg;
                            }
                        }
                    }
                }
            }
            sr.Close();
            return errorResult;
        }

        /// <summary>
        /// Sets Message only for a [SUB] line whose code field equals sType. Any non-empty line
        /// with fewer than three fields throws on the [2] index.
        /// </summary>
        private Boolean Language_ExtractMessage(String NextRecord, String sType, ref String Message)
        {
            Char separator = ';';

            if (!String.IsNullOrEmpty(NextRecord))
            {
                String Tag = NextRecord.Split(separator)[0];
                String Code = NextRecord.Split(separator)[1];
                String Text = NextRecord.Split(separator)[2];

                if (!Tag.Equals("[SUB]"))
                    return false;

                if (Code.Equals(sType))
                {
                    // The escapes are literal backslash-letter pairs in the text; "A\wB" becomes
                    // A, a newline, then B, while "A\nB" becomes "A B".
                    Message = Text.Replace("\\w", Environment.NewLine).Replace("\\n", " ").Replace("\\W", Environment.NewLine).Replace("\\N", " ");
                    return true;
                }
            }
            return false;
        }
    }
}
