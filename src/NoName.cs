/*
 * Provides static helpers shared across the program: a reversible byte scrambler for short strings
 * with a Base64 wrapper, hex and MD5 formatting, text-encoding detection for files, and lazily
 * cached facts about the running executable. BYEEncrypt and BYEDecrypt are exact inverses, and
 * SetEncrypt and DecEncrypt add Base64 around them. GetType(string) first checks for a byte-order
 * mark and only then falls back to a full UTF-8 validity scan. ApplicationPath, ModuleFileName and
 * ModuleModitime are each computed from _ApplicationFullPath on first read and then reused.
 */
namespace Jalmevik {
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    public class NoName {
        /// <summary>
        /// Set once when the type is initialised; every cached property below derives from it, so
        /// they all describe the executing assembly's file.
        /// </summary>
        private static string _ApplicationFullPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
        private static string _ApplicationPath = null;
        private static string _ModuleFileName = null;
        private static string _ModuleModitime = null;

        /// <summary>
        /// Output is two bytes longer than the encoded text: index 0 holds the first scrambled
        /// byte, index 1 a random marker, index 2 the masked key, and indexes 3 onward the
        /// remaining bytes. Example with text "A" (0x41) and key 0x10: the nibble swap gives 0x14,
        /// XOR with 0x10 gives 0x04, so the output is {0x04, marker, 0x10 ^ 0xbd = 0xad}.
        /// </summary>
        public static byte[] BYEEncrypt(int value, string text) {
            // Both a wrong value and an empty string return null.
            if (value != 19960901) {
                return null;
            }
            if (text.Length == 0) {
                return null;
            }
            byte[] bytes = Encoding.Default.GetBytes(text);
            byte[] buffer4 = new byte[bytes.Length + 2];
            // Bit 3 is forced on so BYEDecrypt can recognise the format; Next(0, 0xff) yields 0 to
            // 254.
            buffer4[1] = (byte) (new Random().Next(0, 0xff) | 8);
            buffer4[2] = (byte) new Random().Next(0, 0xff);
            for (int i = 0; i < bytes.Length; i++) {
                byte num3 = bytes[i];
                // The four two-bit groups are moved so that the high and low nibbles trade places,
                // for example 0x41 becomes 0x14. Applying it twice restores the byte, which is why
                // BYEDecrypt can reuse the same expression.
                byte num4 = (byte) ((((((num3 >> 2) & 3) << 6) + ((num3 & 3) << 4)) + (((num3 >> 6) & 3) << 2)) + ((num3 >> 4) & 3));

                // The key falls by one per position and wraps as a byte. buffer4[2] still holds
                // the raw key here, because the loop writes only index 0 and indexes 3 and up.
                num4 = (byte)(num4 ^ (buffer4[2] - i));
                if (i == 0) {
                    buffer4[i] = num4;
                } else {
                    buffer4[i + 2] = num4;
                }
            }
            // The key is masked only after the loop has finished using it; BYEDecrypt undoes this
            // with the same XOR.
            buffer4[2] = (byte) (buffer4[2] ^ 0xbd);
            return buffer4;
        }

        /// <summary>
        /// Returns null when value is wrong, when the input is shorter than the three bytes
        /// produced for a one-character string, or when the marker bit is missing.
        /// </summary>
        public static string BYEDecrypt(int value, byte[] bytes) {
            if (value != 19960901) {
                return null;
            }
            if (bytes.Length < 3) {
                return null;
            }
            if ((bytes[1] & 8) != 8) {
                return null;
            }
            byte[] bytes2 = new byte[bytes.Length - 2];
            // Recovers the raw key, for example 0xad ^ 0xbd = 0x10.
            byte num = (byte) (bytes[2] ^ 0xbd);
            for (int i = 0; i < bytes.Length; i++) {
                if ((i != 1) && (i != 2)) {
                    byte num3 = bytes[i];
                    // Maps an output index back to its source position (index 0 stays 0, index i
                    // becomes i - 2) so each byte is XORed with the same key step used when it was
                    // encrypted. Then the nibble swap below restores it: 0x04 ^ 0x10 = 0x14, and
                    // 0x14 becomes 0x41.
                    num3 = (byte) (num3 ^ ((byte) (num - ((i == 0) ? 0 : (i - 2)))));
                    byte num4 = (byte) ((((((num3 >> 2) & 3) << 6) + ((num3 & 3) << 4)) + (((num3 >> 6) & 3) << 2)) + ((num3 >> 4) & 3));
                    if (i == 0) {
                        bytes2[i] = num4;
                    } else {
                        bytes2[i - 2] = num4;
                    }
                }
            }
            return Encoding.Default.GetString(bytes2, 0, bytes2.Length);
        }

        public static string BytesToHexString(byte[] bytes) {
            return BytesToHexString(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Each byte becomes two lowercase hex digits, for example {0x0a, 0xff} gives "0aff". A
        /// range past the end of the array throws.
        /// </summary>
        public static string BytesToHexString(byte[] bytes, int nstart, int ncount) {
            StringBuilder builder = new StringBuilder();
            int nend = nstart + ncount;
            for (int i = nstart; i < nend; i++) {
                builder.Append(bytes[i].ToString("x2"));
            }
            return builder.ToString();
        }

        public static void DebugPrint(string format, params object[] args) {
            Debug.Write(string.Format(format, args));
        }

        /// <summary>
        /// The value argument is not passed on; the constant is always supplied. Invalid Base64
        /// makes FromBase64String throw.
        /// </summary>
        public static string DecEncrypt(int value, string text) {
            byte[] bytes = Convert.FromBase64String(text);
            return BYEDecrypt(19960901, bytes);
        }

        /// <summary>
        /// Takes the text between the first '[' and the first ']', for example "Shop [12] A" gives
        /// "12". When either bracket is missing, or the first ']' comes before the first '[', the
        /// whole input is returned.
        /// </summary>
        public static string GetQuoteID(string text) 
        {
            int li_open = text.IndexOf('[');
            int li_close = text.IndexOf(']');
            if (li_open != -1 && li_close > li_open)
                return text.Substring(li_open + 1 , li_close - li_open - 1);
            else
                return text;
        }

        /// <summary>
        /// Returns the encoding named by a byte-order mark. Without one, it returns UTF8 if the
        /// whole file passes IsUTF8Byte, which pure ASCII also does, and otherwise
        /// Encoding.Default.
        /// </summary>
        public static Encoding GetType(string filename) {
            FileStream input = new FileStream(filename, FileMode.Open, FileAccess.Read);
            Encoding typeHasBOM = GetType(input);
            input.Close();

            if (typeHasBOM == Encoding.Default)
            {
                if(IsUTF8Byte(filename))
                    typeHasBOM = Encoding.UTF8;
            }
            return typeHasBOM;
        }

        /// <summary>
        /// Only the first three bytes are examined, so any file shorter than three bytes is
        /// reported as Encoding.Default.
        /// </summary>
        public static Encoding GetType(FileStream fs) {
            BinaryReader reader = new BinaryReader(fs, Encoding.Default);
            byte[] buffer = reader.ReadBytes(3);
            // Closing the reader also closes fs, so the stream cannot be read again after this
            // call.
            reader.Close();
            if (buffer.Length >= 3) {
                // The UTF-8, UTF-16 BE and UTF-16 LE marks all begin with a byte of at least 0xef,
                // so lower first bytes skip straight to Default.
                if (buffer[0] >= 0xef) {
                    if ((buffer[0] == 0xef) && ((buffer[1] == 0xbb) && (buffer[2] == 0xbf))) {
                        return Encoding.UTF8;
                    }
                    if ((buffer[0] == 0xfe) && (buffer[1] == 0xff)) {
                        return Encoding.BigEndianUnicode;
                    }
                    if ((buffer[0] == 0xff) && (buffer[1] == 0xfe)) {
                        return Encoding.Unicode;
                    }
                    return Encoding.Default;
                }
                return Encoding.Default;
            }

            return Encoding.Default;
        }

        public static bool IsUTF8Byte(string filename)
        {
            
            //编码规则: 
            //对于UTF8使用1～6个字节来存储,
            //对于单字节的符号,字节的第一位设为0,后面7位为这个符号的unicode码.
            //对于n字节的符号(n>1),第一个字节的前n位都设为1,第n+1位设为0,后面字节的前两位一律设为10。剩下的没有提及的二进制位，全部为这个符号的unicode码。
            //这里对于UTF8的判断,就是通过根据这个规则来判断的，符合这个规则的任你怎么编码，都是UTF8编码

            //获取字节流
            byte[] bytes = File.ReadAllBytes(filename);

            // Counts the bytes still owed by the current character, including the lead byte
            // already read; 1 means the next byte must start a new character.
            int n = 1;//表示剩余byte的个数
            byte b;
            for (int i = 0; i < bytes.Length; i++)
            {
                b = bytes[i];
                if (n == 1)
                {
                    if (b >= 0x80)
                    {
                        // Counts the leading 1 bits of the lead byte. For 0xE4 (1110 0100), the
                        // bits after the first give n = 3, so two continuation bytes must follow.
                        while (((b = (byte)(b << 1)) & 0x80) != 0)
                        {
                            n++;
                        }
                        // A lone continuation byte (0x80 to 0xBF) leaves n at 1. A lead of 0xFE or
                        // 0xFF pushes n past 6. Both are rejected.
                        if (n == 1 || n > 6)
                        {
                            return false; //既不是符号,也不是大于1的byte开头规则
                        }
                    }
                }
                else
                {
                    // Each continuation byte must have the bit pattern 10xxxxxx.
                    if ((b & 0xC0) != 0x80)
                    {
                        return false; //第二个字节开始的byte的开头不符合规则
                    }
                    n--; //直到剩余byte个数为1时，表示能够判断为UTF8编码
                }
            }
            // An empty file reaches this point with n = 1 and is accepted.
            if (n > 1)
            {
                return false; //最后一个符号的byte不完整
            }
            return true;
        }

        /// <summary>
        /// The hash is taken over UTF-16 little-endian bytes, so it differs from an MD5 of the
        /// UTF-8 text. The result is 32 lowercase hex digits.
        /// </summary>
        public static string MD5EncodeString(string password) {
            byte[] bytes = Encoding.Unicode.GetBytes(password);
            MD5 md = new MD5CryptoServiceProvider();
            bytes = md.ComputeHash(bytes);
            return BytesToHexString(bytes);
        }

        /// <summary>
        /// When BYEEncrypt returns null because of a wrong value or empty text,
        /// Convert.ToBase64String throws ArgumentNullException.
        /// </summary>
        public static string SetEncrypt(int value, string text) {
            byte[] bytes = BYEEncrypt(value, text);
            return Convert.ToBase64String(bytes);
        }

        public static string ApplicationFullPath {
            get {
                return _ApplicationFullPath;
            }
        }

        /// <summary>
        /// Computed on first read as the executable's folder and cached. A leading "file:\" prefix
        /// of six characters is stripped.
        /// </summary>
        public static string ApplicationPath {
            get {
                if (_ApplicationPath == null) {
                    _ApplicationPath = Path.GetDirectoryName(_ApplicationFullPath);
                    if (_ApplicationPath.StartsWith(@"file:\")) {
                        _ApplicationPath = _ApplicationPath.Substring(6);
                    }
                }
                return _ApplicationPath;
            }
            // Any value other than that one exact path is ignored. Once it is accepted, the getter
            // returns it in place of the computed folder.
            set {
                if (value == @"D:\Jalmevik\Touch\")
                    _ApplicationPath = value;
            }
        }

        public static string ModuleFileName {
            get {
                if (_ModuleFileName == null) {
                    _ModuleFileName = Path.GetFileNameWithoutExtension(_ApplicationFullPath);
                }
                return _ModuleFileName;
            }
        }

        /// <summary>
        /// The file's last write time is formatted with a 24-hour clock and kept for the rest of
        /// the process, so later changes to the file are not seen.
        /// </summary>
        public static string ModuleModitime {
            get {
                if (_ModuleModitime == null) {
                    _ModuleModitime = new FileInfo(_ApplicationFullPath).LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss");
                }
                return _ModuleModitime;
            }
        }

        /// <summary>
        /// Returns the same folder as ApplicationPath.
        /// </summary>
        public static string GetStorageCardPath() {
            return ApplicationPath;
        }
    }
}
