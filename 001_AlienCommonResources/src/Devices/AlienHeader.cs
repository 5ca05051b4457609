/*
 * Parses a file image made of the ASCII marker, a 22-byte info block with version, header length
 * and CRC, a header of 27 fixed-size fields and an optional data block. LoadAlienHeaderInfo reads
 * the marker and info block into alienHeaderInfo. LoadAlienHeaderWithFile then uses the stored
 * length, CRC and version to check the header CRC, fill Fields through ReadField, check the data
 * CRC and keep header plus data in fileWithHeader. GetField, GetHeader, GetHeader_AD, GetDataSize
 * and GetData read that state afterwards, so one instance holds one file at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace AlienCommonResources.Devices {
  public class AlienHeader {
    // variables and constants ***************************************************
    public const string MARKER = "ALIEN_FILE";
    /// <summary>
    /// 32 is the 10-character marker plus the 22-byte AlienHeaderInfo, so the field header starts
    /// at this offset in the file.
    /// </summary>
    public const int HEADER_INFO_SIZE = 32;
    // dati di testa
    private const int HEADER_FIELDS_NUMBER = 27;            // fields number in the header

    // data type
    private const int DATA_TYPE_ASCII = 1;       
    /// <summary>
    /// ReadField decodes only these two type bytes; a slot with any other type byte leaves its
    /// Fields entry null, which GetField turns into "".
    /// </summary>
    private const int DATA_TYPE_BINARY = 2;      

    private const string IDS_HW_NUMBER = "IDS_HW_NUMBER";
    private const string IDS_SW_NUMBER = "IDS_SW_NUMBER";
    private const string IDS_VIN_NUMBER = "IDS_VIN_NUMBER";
    private const string IDS_VER_SW = "IDS_VER_SW";
    private const string IDS_RICAMBIO = "IDS_RICAMBIO";
    private const string IDS_MOTORE = "IDS_MOTORE"; 
    private const string IDS_VER_HW = "IDS_VER_HW";
    private const string IDS_UPDATESW = "IDS_UPDATESW";
    private const string IDS_IMPIANTO = "IDS_IMPIANTO";
    private const string IDS_NOTES = "IDS_IMPIANTO";

    // fields of the header array
    public const int FILEINFO_PRTNAME = 0;
    /// <summary>
    /// Indexes into Fields, and also the slot position of each field in the header;
    /// HEADER_FIELDS_NUMBER (27) is one past the last index, 26.
    /// </summary>
    public const int FILEINFO_PRTVERSION = 1;
    public const int FILEINFO_HEADER_DATE = 2;
    public const int FILEINFO_HEADER_HOUR = 3;
    public const int FILEINFO_HARDWARE = 4;
    public const int FILEINFO_SOFTWARE = 5;
    public const int FILEINFO_DATAHW = 6;
    public const int FILEINFO_DATASW = 7;
    public const int FILEINFO_TELAIO = 8;
    public const int FILEINFO_VERSOFTWARE = 9;
    public const int FILEINFO_VERHARDWARE = 10;
    public const int FILEINFO_RICAMBIO = 11;
    public const int FILEINFO_MOTORE = 12;
    public const int FILEINFO_UPDATESW = 13;
    public const int FILEINFO_IMPIANTO = 14;
    public const int FILEINFO_INTERNAL = 15;
    public const int FILEINFO_CODCLIENTE = 16;
    public const int FILEINFO_CODGRUPPO = 17;
    public const int FILEINFO_SERIALE = 18;
    public const int FILEINFO_STARTADDRESS = 19;
    public const int FILEINFO_PARSIZE = 20;
    public const int FILEINFO_EPROMSIZE = 21;
    public const int FILEINFO_ISREAD = 22;
    public const int FILEINFO_TYPE = 23;
    public const int FILEINFO_NOTES = 24;
    public const int FILEINFO_HW_DEVICE = 25;
    public const int FILEINFO_TYPE_CRC32 = 26;

    /// <summary>
    /// A struct, so it holds zeros until LoadAlienHeaderInfo finds the marker; a failed marker
    /// check leaves the previous values in place.
    /// </summary>
    private AlienHeaderInfo alienHeaderInfo;


    /// <summary>
    /// Only set and read through SetHeaderSize and GetHeaderSize; the loading methods don't use it.
    /// </summary>
    private int HeaderSize { get; set; }
    /// <summary>
    /// After a successful load it holds the header bytes followed by the DataSize data bytes, and
    /// GetData reads the data from offset length.
    /// </summary>
    private byte[] fileWithHeader { get; set; }
    private string[] Fields { get; set; }
    private int DataSize { get; set; }

    // public methods ************************************************************
    public void SetVersionAlienHeaderInfo(ushort VersionHeader) {
      alienHeaderInfo.version = VersionHeader;
    }

    public void SetLenAlienHeaderInfo(UInt32 LenHeader) {
      alienHeaderInfo.length = LenHeader;
    }

    public void SetCrcAlienHeaderInfo(UInt32 CrcHeader) {
      alienHeaderInfo.crc = CrcHeader;
    }


    public UInt16 GetVersionAlienHeaderInfo() {
      return alienHeaderInfo.version;
    }

    public UInt32 GetLenAlienHeaderInfo() {
      return alienHeaderInfo.length;
    }

    public UInt32 GetCrcAlienHeaderInfo() {
      return alienHeaderInfo.crc;
    }

    /// <summary>
    /// Must run before LoadAlienHeaderWithFile, which reads the version, length and CRC stored here.
    /// Any exception, such as a buffer shorter than the marker plus the 22-byte info block, returns
    /// false.
    /// </summary>
    public bool LoadAlienHeaderInfo(byte[] HeaderInfo) {
      bool Result = false;
      try {
        byte[] CurrMarker = new byte[MARKER.Length];
        Array.Copy(HeaderInfo, 0, CurrMarker, 0, CurrMarker.Length);
        byte[] MarkAlien = ASCIIEncoding.ASCII.GetBytes(MARKER);
        if (CurrMarker.SequenceEqual(MarkAlien)) {
          alienHeaderInfo = new AlienHeaderInfo();
          // With Pack = 1 this is 2 + 4 + 4 + 12 = 22 bytes.
          int headerInfoSize = Marshal.SizeOf(typeof(AlienHeaderInfo));
          byte[] tmp = new byte[headerInfoSize];
          Array.Copy(HeaderInfo, MARKER.Length, tmp, 0, headerInfoSize);
          // Offsets 0, 2 and 6 follow the struct field order; the 12 trailing bytes are not read.
          SetVersionAlienHeaderInfo(AlienGlobals.GetWordLH(tmp, 0));
          SetLenAlienHeaderInfo(AlienGlobals.GetDWordLH(tmp, 2));
          SetCrcAlienHeaderInfo(AlienGlobals.GetDWordLH(tmp, 6));
          Result = true;
        }
      } catch (Exception ex) {
        Console.WriteLine(ex.Message);
        Result = false;
      }
      return Result;
    }

    public bool LoadAlienHeaderWithFile(byte[] i_fileWithHeader) {
      bool Result = false;
      try {
        // If the stored length is larger than the bytes after offset 32, the copy throws and the
        // method returns false.
        byte[] bHeader = new byte[GetLenAlienHeaderInfo()];
        // copio il file letto nell'array senza la maschera iniziale
        int headerInfoSize = Marshal.SizeOf(typeof(AlienHeaderInfo));
        // Sized to everything after the 32-byte prefix, so it can take the header and the data
        // block that follows it.
        fileWithHeader = new byte[i_fileWithHeader.Length - (headerInfoSize + MARKER.Length)];
        // Primo parametro-> Array sorgente
        // Secondo parametro-> Indice di partenza nell'array sorgente
        // Terzo parametro -> Array destinazione
        // Quarto parametro -> Indice di partenza nell'array destinazione
        // Quinto parametro-> Numero di elemnti da copiare dal vettore sorgente
        Array.Copy(i_fileWithHeader, HEADER_INFO_SIZE, bHeader, 0, GetLenAlienHeaderInfo());

        // The header CRC covers only the length bytes after the prefix, not the marker or the info
        // block.
        CRC32 Crc32Functions = new CRC32();
        Crc32Functions.AddZone(bHeader, 0, (uint)bHeader.Length);
        UInt32 CalculatedCrc = Crc32Functions.GetChecksum();

        if (CalculatedCrc == GetCrcAlienHeaderInfo()) {
          // Fields are filled before the data CRC is checked, so they stay readable even when the
          // method later returns false.
          Fields = new string[HEADER_FIELDS_NUMBER];
          for (int f = 0; f < Fields.Length; f++) {
            ReadField(bHeader, f);
          }

          Array.Copy(bHeader, 0, fileWithHeader, 0, GetLenAlienHeaderInfo());

          // The EPROM size field is parsed as hex, for example "8000" gives 32768; text that is
          // not hex throws and the method returns false.
          DataSize = Convert.ToInt32(Fields[FILEINFO_EPROMSIZE], 16);

          if (DataSize > 0) {
            // rilevo il dato
            byte[] bIdentificationData = new byte[DataSize];
            // The data starts right after the header, at 10 + 22 + length, for example 32 + 864 =
            // 896 for a 27 × 32-byte header.
            UInt32 startIdentificationData = (uint)(MARKER.Length + headerInfoSize) + GetLenAlienHeaderInfo();
            Array.Copy(i_fileWithHeader, startIdentificationData, bIdentificationData, 0, DataSize);
            // copio l'array del dato nella struct
            Array.Copy(i_fileWithHeader, startIdentificationData, fileWithHeader, GetLenAlienHeaderInfo(), DataSize);
            Crc32Functions = new CRC32();
            Crc32Functions.AddZone(bIdentificationData, 0, (uint)DataSize);
            CalculatedCrc = Crc32Functions.GetChecksum();

            // The stored field must equal the computed CRC as eight uppercase hex digits, for
            // example 0x1A2B3C4D gives "1A2B3C4D"; lowercase text fails this exact comparison.
            if (Fields[FILEINFO_TYPE_CRC32] == CalculatedCrc.ToString("X8")) {
              Result = true;
            } else {
              Result = false;
            }
          } else {
            // With no data block, the header CRC alone decides the result.
            Result = true;
          }

        } else {
          Result = false;
        }
      } catch (Exception ex) {
        Console.WriteLine(ex.Message);
        Result = false;
      }

      return Result;
    }

    public string GetHeader_AD() {
      string Table = string.Empty;

      // Uses the fixed labels in HeaderFields_AD without translation, and also lists fields such
      // as PRT, serial number and codes that GetHeader leaves out.
      foreach (int key in HeaderFields_AD.Keys) {
        string name = HeaderFields_AD[key];
        string field = GetField(key);
        if (key == FILEINFO_NOTES) {
          // The recognition state is taken from the fourth character of the notes field. Values
          // other than '0', '1' and '2', and notes shorter than four characters, add no line.
          char[] Notes = field.ToCharArray();
          if (Notes.Length != 0 && Notes != null) {
            if (Notes.ElementAtOrDefault(3) == '0') {
              Table += "Riconosciuto: Non gestito" + "\r\n";
            }
            if (Notes.ElementAtOrDefault(3) == '1') {
              Table += "Riconosciuto: Riconosciuto" + "\r\n";
            }
            if (Notes.ElementAtOrDefault(3) == '2') {
              Table += "Riconosciuto: Non Riconosciuto" + "\r\n";
            }
          } else {
            Table += "Riconosciuto: Non gestito" + "\r\n";
          }
        } else {
          Table += name + ": " + field + "\r\n";
        }
      }
      return Table;
    }

    public int GetHeaderSize() {
      return HeaderSize;
    }

    public void SetHeaderSize(int iSizeHeader) {
      HeaderSize = iSizeHeader;
    }

    public string GetHeader() {
      string Table = string.Empty;

      foreach (int key in HeaderFields.Keys) {
        // The HeaderFields values are translation keys, resolved through AlienGlobals for each
        // line.
        string name = AlienGlobals.GetTranslation(HeaderFields[key]);
        string field = GetField(key);
        if (key == FILEINFO_NOTES) {
          char[] Notes = field.ToCharArray();
          if (Notes.Length != 0 && Notes != null) {
            if (Notes.ElementAtOrDefault(3) == '0') {
              Table += "Recognized: " + "N/A\r\n";
            }
            if (Notes.ElementAtOrDefault(3) == '1') {
              Table += "Recognized: " + "Y\r\n";
            }
            if (Notes.ElementAtOrDefault(3) == '2') {
              Table += "Recognized: " + "N\r\n";
            }
          } else {
            Table += "Recognized: " + "N/A\r\n";
          }
        } else {
          Table += name + ": " + field + "\r\n";
        }
      }
      return Table;
    }

    public int GetDataSize() {
      return DataSize;
    }

    /// <summary>
    /// Valid only after a successful LoadAlienHeaderWithFile. Before that, fileWithHeader is null
    /// and the copy throws.
    /// </summary>
    public byte[] GetData() {
      byte[] ret = new byte[DataSize];
      Array.Copy(fileWithHeader, (int)GetLenAlienHeaderInfo(), ret, 0, ret.Length);
      return ret;
    }

    // private methods ***********************************************************
    private void ReadField(byte[] header, int fieldPos) {
      int itemSize = HEADER_INFO_SIZE;
      // Header version 0x0101 uses 80-byte slots and any other version uses 32-byte slots, so 27
      // fields need 2160 or 864 header bytes; a shorter header throws inside the caller's try and
      // the load returns false.
      if (GetVersionAlienHeaderInfo() == 0x0101) itemSize = 80;

      // Each slot is a type byte, a size byte and the payload; for example, field 21 with 32-byte
      // slots has its type at 672, its size at 673 and its data from 674.
      int offset = itemSize * fieldPos;
      int dataType = 0;
      int size = 0;
      dataType = Convert.ToInt16(header[offset++]); // dato alla posizione offset e si incrementa
      size = Convert.ToInt16(header[offset++]); // dato alla posizione offset e si incrementa

      if (dataType == DATA_TYPE_ASCII) {
        Fields[fieldPos] = ASCIIEncoding.ASCII.GetString(header, offset, size);
      } else if (dataType == DATA_TYPE_BINARY) {
        byte[] bData = new byte[size];
        Array.Copy(header, offset, bData, 0, size);
        // Binary payloads become uppercase hex with the dashes removed, for example bytes 0x12,
        // 0xAB give "12AB".
        Fields[fieldPos] = BitConverter.ToString(bData).Replace("-", string.Empty);
      }
    }

    public string GetField(int key) {
      // Fields is null until LoadAlienHeaderWithFile passes the header CRC, so calling this
      // earlier throws.
      if (Fields[key] == null) {
        return "";
      }
      return Fields[key];
    }

    // embedded structs  *********************************************************
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct AlienHeaderInfo {
      /// <summary>
      /// Sequential layout with Pack = 1 keeps the fields at offsets 0, 2 and 6 with no padding,
      /// which matches the offsets LoadAlienHeaderInfo reads.
      /// </summary>
      [MarshalAs(UnmanagedType.U2)]
      public UInt16 version;

      [MarshalAs(UnmanagedType.U4)]
      public UInt32 length;

      [MarshalAs(UnmanagedType.U4)]
      public UInt32 crc;

      [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
      public byte[] empty;
    }

    /// <summary>
    /// Selects the fields GetHeader prints; for FILEINFO_NOTES the translated name is not used,
    /// because that branch writes its own "Recognized" line.
    /// </summary>
    private static Dictionary<int, string> HeaderFields = new Dictionary<int, string>() {
        { FILEINFO_HARDWARE, IDS_HW_NUMBER }, 
        { FILEINFO_SOFTWARE, IDS_SW_NUMBER },
        { FILEINFO_TELAIO, IDS_VIN_NUMBER },
        { FILEINFO_VERSOFTWARE, IDS_VER_SW }, 
        { FILEINFO_RICAMBIO, IDS_RICAMBIO },
        { FILEINFO_MOTORE, IDS_MOTORE },
        { FILEINFO_VERHARDWARE, IDS_VER_HW }, 
        { FILEINFO_UPDATESW, IDS_UPDATESW}, 
        { FILEINFO_IMPIANTO, IDS_IMPIANTO}, 
        { FILEINFO_NOTES, IDS_IMPIANTO},
    };


    /// <summary>
    /// Labels for GetHeader_AD, printed as they stand with no translation.
    /// </summary>
    private static Dictionary<int, string> HeaderFields_AD = new Dictionary<int, string>() {
        { FILEINFO_PRTNAME, "PRT" },
        { FILEINFO_HARDWARE, "HW" },
        { FILEINFO_SOFTWARE, "SW" },
        { FILEINFO_TELAIO, "VIN" },
        { FILEINFO_VERSOFTWARE, "SW Ver." },
        { FILEINFO_RICAMBIO, "Spare" },
        { FILEINFO_MOTORE, "Engine" },
        { FILEINFO_VERHARDWARE, "HW Ver." },
        { FILEINFO_UPDATESW, "SW upg." },
        { FILEINFO_IMPIANTO, "System" },
        { FILEINFO_SERIALE, "SN" },
        { FILEINFO_CODCLIENTE, "Customer Code" },
        { FILEINFO_CODGRUPPO, "Group Code" },
        { FILEINFO_PRTVERSION, "PRT Version" },
        { FILEINFO_NOTES, "Note" },
    };
  }
}
