/*
 * Builds a DNS message byte by byte in an ArrayList of boxed bytes. StartMake must run first: it
 * writes the ID, the flag word from the public flag fields, and four section counts, which are
 * zero after construction or Clear. Each Add method appends one question or resource record in
 * wire format and raises the matching count in the header. Because records are only ever appended,
 * callers must add them in section order: questions, then answers, then authority.
 * GetDNSPacketBytes copies out the message, and Clear resets the object for reuse.
 */
using System;
using System.Collections;
using System.Text;
using Alnedex.Runtime;
using System.Net;

namespace Alnedex.DNS.Server.Core
{
    public class PacketMaker
    {
        /// <summary>
        /// Holds the message built so far as boxed bytes; after StartMake, offsets 0–11 are the
        /// fixed header.
        /// </summary>
        ArrayList array = new ArrayList();

        public bool IsResponse = true;
        /// <summary>
        /// Each read builds a fresh byte[] from the list, so later Add calls do not change an array
        /// that was already fetched.
        /// </summary>
        public byte[] GetDNSPacketBytes
        {
            get
            {
                return (byte[])array.ToArray(typeof(byte));
            }
        }

        /// <summary>
        /// These flag fields are read only when StartMake runs; changing them afterwards leaves the
        /// packet as it is.
        /// </summary>
        public int OperatorCode = 0;
        public bool AuthoritativeAnswers = false;
        public bool Truncation = false;
        public bool RecursionDesired = true;
        public bool RecursionAvailable = true;
        public bool AuthenticatedData = false;
        public bool Checking = false;
        public int ResponseCode = 0;

        /// <summary>
        /// These are the counts StartMake writes into the header; the Add methods then update the
        /// header bytes themselves through the properties below.
        /// </summary>
        int q = 0;
        int a = 0;
        int auth = 0;
        int add = 0;


        /// <summary>
        /// Reads and writes the question count directly at header bytes 4–5 in big-endian order, so
        /// it throws until StartMake has put 12 bytes in the list. Answers, Authority and
        /// Additional do the same at bytes 6–7, 8–9 and 10–11. After two AddQuestion calls, bytes
        /// 4–5 read 00 02.
        /// </summary>
        private uint Questions
        {
            get
            {
                byte[] bytes = new byte[] { (byte)array[4], (byte)array[5]} ;
                Array.Reverse(bytes);
                return BitConverter.ToUInt16(bytes, 0);
            }
            set
            {
                byte[] bytes = makeInt16Data((UInt16)value);
                this.array[4] = bytes[0];
                this.array[5] = bytes[1];
            }
        }
        private uint Answers
        {
            get
            {
                byte[] bytes = new byte[] { (byte)array[6], (byte)array[7] };
                Array.Reverse(bytes);
                return BitConverter.ToUInt16(bytes, 0);
            }
            set
            {
                byte[] bytes = makeInt16Data((UInt16)value);
                this.array[6] = bytes[0];
                this.array[7] = bytes[1];
            }
        }
        private uint Authority
        {
            get
            {
                byte[] bytes = new byte[] { (byte)array[8], (byte)array[9] };
                Array.Reverse(bytes);
                return BitConverter.ToUInt16(bytes, 0);
            }
            set
            {
                byte[] bytes = makeInt16Data((UInt16)value);
                this.array[8] = bytes[0];
                this.array[9] = bytes[1];
            }
        }
        private uint Additional
        {
            get
            {
                byte[] bytes = new byte[] { (byte)array[10], (byte)array[11] };
                Array.Reverse(bytes);
                return BitConverter.ToUInt16(bytes, 0);
            }
            set
            {
                byte[] bytes = makeInt16Data((UInt16)value);
                this.array[10] = bytes[0];
                this.array[11] = bytes[1];
            }
        }

        /// <summary>
        /// The cast keeps only 16 bits of the ID, so 0x12345 is written as 23 45. Bytes are
        /// appended, so a reused maker must be cleared first.
        /// </summary>
        public void StartMake(uint ID)
        {
            CopyAppend(ref array, makeInt16Data((UInt16)ID));
            PushOperatorAndCodeToArray(ref array);
            CopyAppend(ref array, makeInt16Data((UInt16)q));
            CopyAppend(ref array, makeInt16Data((UInt16)a));
            CopyAppend(ref array, makeInt16Data((UInt16)auth));
            CopyAppend(ref array, makeInt16Data((UInt16)add));
        }
        /// <summary>
        /// Packs the flag word bit by bit as a 16-character binary string: QR, 4-bit opcode, AA,
        /// TC, RD, RA, a fixed zero bit, AD, CD, then 4-bit RCODE. An opcode or response code above
        /// 15 makes the string longer than 16, and the second byte then takes the wrong bits.
        /// </summary>
        private void PushOperatorAndCodeToArray(ref System.Collections.ArrayList array)
        {
            // With the defaults (response, opcode 0, RD and RA set, other flags clear, RCODE 0)
            // the string is 1 0000 0 0 1 1 0 0 0 0000, which becomes the bytes 0x81 0x80. Setting
            // ResponseCode to 3 makes the second byte 0x83.
            string str = "";
            if (IsResponse) str += "1";
            else            str += "0";
            string optString = Convert.ToString(OperatorCode, 2);
            // Left-pads the binary digits to four places: opcode 2 gives "10", which becomes
            // "0010".
            for (int pcount = 4 - optString.Length, ii = 0; ii < pcount; ii++)
                str += "0";
            str += optString;
            if (AuthoritativeAnswers)           str += "1";  else str += "0";
            if (Truncation)                     str += "1";  else str += "0";
            if (RecursionDesired)               str += "1";  else str += "0";
            if (RecursionAvailable)             str += "1";  else str += "0";
            str += "0";
            if (AuthenticatedData)              str += "1";  else str += "0";
            if (Checking)                       str += "1";  else str += "0";
            string retCodeString = Convert.ToString(ResponseCode, 2);
            for (int pcount = 4 - retCodeString.Length, ii = 0; ii < pcount; ii++)
                str += "0";
            str += retCodeString;
            byte[] temp = new byte[2];
            temp[0] = (byte)Convert.ToInt32(str.Substring(0, 8), 2);
            temp[1] = (byte)Convert.ToInt32(str.Substring(8, 8), 2);
            CopyAppend(ref array, temp);
        }
        public void AddQuestion(string domain, global::DNS_TYPE ptype, DNS_CLASS pclass)
        {
            // The name ends with a zero byte only when the string ends in a dot, as GBC.FQDNFormat
            // produces.
            CopyAppend(ref array, makeStringData(domain));
            CopyAppend(ref array, makeInt16Data((UInt16)ptype));
            CopyAppend(ref array, makeInt16Data((UInt16)pclass));
            q += 1;
            // The header count is updated by reading the current value at bytes 4–5 and writing it
            // back plus one.
            this.Questions += 1;
        }
        public void AddAnswer_IPData(string domain, global::DNS_TYPE ptype, DNS_CLASS pclass, int ttl, string data)
        {
            CopyAppend(ref array, makeStringData(domain));
            CopyAppend(ref array, makeInt16Data((UInt16)ptype));
            CopyAppend(ref array, makeInt16Data((UInt16)pclass));
            CopyAppend(ref array, makeInt32Data((UInt32)ttl));
            byte[] Raw_Bytes = makeIPData(data);
            CopyAppend(ref array, makeInt16Data((UInt16)Raw_Bytes.Length));
            CopyAppend(ref array, Raw_Bytes);
            this.Answers += 1;
        }
        public void AddAnswer_IPv6Data(string domain, global::DNS_TYPE ptype, DNS_CLASS pclass, int ttl, string data)
        {
            CopyAppend(ref array, makeStringData(domain));
            CopyAppend(ref array, makeInt16Data((UInt16)ptype));
            CopyAppend(ref array, makeInt16Data((UInt16)pclass));
            CopyAppend(ref array, makeInt32Data((UInt32)ttl));
            // RDLENGTH is written as 16, the byte size of an IPv6 address.
            CopyAppend(ref array, makeInt16Data(16));
            CopyAppend(ref array, makeIPData(data));
            this.Answers += 1;
        }
        public void AddAnswer_MXData(string domain, global::DNS_TYPE ptype, DNS_CLASS pclass, int ttl, int mxlevel, string data)
        {
            CopyAppend(ref array, makeStringData(domain));
            CopyAppend(ref array, makeInt16Data((UInt16)ptype));
            CopyAppend(ref array, makeInt16Data((UInt16)pclass));
            CopyAppend(ref array, makeInt32Data((UInt32)ttl));
            byte[] FqdnBytes = makeStringData(data);
            // RDLENGTH counts the 2-byte preference written next plus the encoded exchange name:
            // "mail.example.com." encodes to 18 bytes, which gives 20.
            CopyAppend(ref array, makeInt16Data((UInt16)(FqdnBytes.Length + 2)));
            CopyAppend(ref array, makeInt16Data((UInt16)mxlevel));
            CopyAppend(ref array, FqdnBytes);
            this.Answers += 1;
        }
        public void AddAnswer_FQDNData(string domain, global::DNS_TYPE ptype, DNS_CLASS pclass, int ttl, string data)
        {
            CopyAppend(ref array, makeStringData(domain));
            CopyAppend(ref array, makeInt16Data((UInt16)ptype));
            CopyAppend(ref array, makeInt16Data((UInt16)pclass));
            CopyAppend(ref array, makeInt32Data((UInt32)ttl));
            byte[] FqdnBytes = makeStringData(data);
            // RDLENGTH is the encoded target name alone, for example 13 bytes for "example.com.".
            CopyAppend(ref array, makeInt16Data((UInt16)(FqdnBytes.Length)));
            CopyAppend(ref array, FqdnBytes);
            this.Answers += 1;
        }
        public void AddAnswer_SOAData(string domain,
            global::DNS_TYPE ptype, DNS_CLASS pclass, int ttl,
            string primary, string authority, int sn, int refresh, int retry, int expire, int defaultTtl)
        {
            CopyAppend(ref array, makeStringData(domain));
            CopyAppend(ref array, makeInt16Data((UInt16)ptype));
            CopyAppend(ref array, makeInt16Data((UInt16)pclass));
            CopyAppend(ref array, makeInt32Data((UInt32)ttl));
            // RDLENGTH adds the five 32-bit fields (20 bytes) to the two encoded names, and each
            // name is one byte longer than its dotted text when that text ends in a dot. For
            // "ns.a." and "h.a." this gives 20 + 5 + 4 + 2 = 31, which equals 6 + 5 name bytes
            // plus 20.
            int DataLength = 20 + primary.Length + authority.Length + 2;
            CopyAppend(ref array, makeInt16Data((UInt16)(DataLength)));
            CopyAppend(ref array, makeStringData(primary));
            CopyAppend(ref array, makeStringData(authority));
            CopyAppend(ref array, makeInt32Data((UInt32)sn));
            CopyAppend(ref array, makeInt32Data((UInt32)refresh));
            CopyAppend(ref array, makeInt32Data((UInt32)retry));
            CopyAppend(ref array, makeInt32Data((UInt32)expire));
            CopyAppend(ref array, makeInt32Data((UInt32)defaultTtl));
            this.Answers += 1;
        }
        public void AddAuthority_SOAData(string domain,
            global::DNS_TYPE ptype, DNS_CLASS pclass, int ttl,
            string primary, string authority, int sn, int refresh, int retry, int expire, int minTTL)
        {
            CopyAppend(ref array, makeStringData(domain));
            CopyAppend(ref array, makeInt16Data((UInt16)ptype));
            CopyAppend(ref array, makeInt16Data((UInt16)pclass));
            CopyAppend(ref array, makeInt32Data((UInt32)ttl));
            // The layout matches AddAnswer_SOAData, but this record is counted in the authority
            // section, so it has to be added after every answer.
            int DataLength = 20 + primary.Length + authority.Length + 2;
            CopyAppend(ref array, makeInt16Data((UInt16)(DataLength)));
            CopyAppend(ref array, makeStringData(primary));
            CopyAppend(ref array, makeStringData(authority));
            CopyAppend(ref array, makeInt32Data((UInt32)sn));
            CopyAppend(ref array, makeInt32Data((UInt32)refresh));
            CopyAppend(ref array, makeInt32Data((UInt32)retry));
            CopyAppend(ref array, makeInt32Data((UInt32)expire));
            CopyAppend(ref array, makeInt32Data((UInt32)minTTL));
            this.Authority += 1;
        }
        public void AddAnswer_TXTData(string domain, global::DNS_TYPE ptype, DNS_CLASS pclass, int ttl, string data)
        {
            CopyAppend(ref array, makeStringData(domain));
            CopyAppend(ref array, makeInt16Data((UInt16)ptype));
            CopyAppend(ref array, makeInt16Data((UInt16)pclass));
            CopyAppend(ref array, makeInt32Data((UInt32)ttl));

            // The data is one character string, a length byte followed by the ASCII text: "hi"
            // becomes 02 68 69, with RDLENGTH 3.
            byte[] Raw_Bytes = makeStringTxt(data);
            CopyAppend(ref array, makeInt16Data((UInt16)Raw_Bytes.Length));
            CopyAppend(ref array, Raw_Bytes);
            this.Answers += 1;
        }


        public void Clear()
        {
            // Restores every flag and counter to its initializer value and empties the buffer, so
            // StartMake can begin a new packet on the same object.
            q = a = auth = add = 0;
            ResponseCode = 0; OperatorCode = 0;
            AuthenticatedData = AuthoritativeAnswers = Truncation = Checking = false;
            RecursionDesired = RecursionAvailable = IsResponse = true;
            array.Clear();
        }



        private void CopyAppend(ref System.Collections.ArrayList array, byte[] data)
        {
            // A null array appends nothing.
            if (data != null)
                foreach (byte ii in data)
                    array.Add(ii);
        }
        public static byte[] makeInt16Data(UInt16 i)
        {
            // Reverses BitConverter's host-order bytes; on a little-endian host this gives network
            // order, so 0x1234 becomes 12 34.
            byte[] bytes = BitConverter.GetBytes(i);
            Array.Reverse(bytes); return bytes;
        }
        public static byte[] makeInt32Data(UInt32 i)
        {
            byte[] bytes = BitConverter.GetBytes(i);
            Array.Reverse(bytes);
            return bytes;
        }
        public static byte[] makeInt64Data(UInt64 i)
        {
            byte[] bytes = BitConverter.GetBytes(i);
            Array.Reverse(bytes);
            return bytes;
        }
        byte[] makeStringData(string data)
        {
            // Each dot-separated label becomes a length byte followed by its ASCII text, which
            // fills exactly data.Length + 1 bytes. A trailing dot yields an empty last label whose
            // length byte 0 ends the name: "a.b." gives 01 61 01 62 00, while "a.b" gives 01 61 01
            // 62. A label longer than 255 characters makes Convert.ToByte throw OverflowException.
            string[] datas = data.Split(new string[] { "." }, StringSplitOptions.None);
            byte[] AddArray = new byte[data.Length + 1];
            int index = 0;
            foreach (string ii in datas)
            {
                AddArray[index] = Convert.ToByte(ii.Length);
                index++;
                byte[] bytes = Encoding.ASCII.GetBytes(ii);
                for (int ai = 0; ai < bytes.Length; ai++)
                {
                    AddArray[index] = bytes[ai];
                    index++;
                }
            }
            return AddArray;
        }
        byte[] makeStringData(string data, bool addZeroAtEnd)
        {
            string[] datas = data.Split(new string[] { "." }, StringSplitOptions.None);
            // The buffer is one byte longer than the label bytes and its last byte is set to zero,
            // so "a.b" comes out terminated as 01 61 01 62 00.
            byte[] AddArray = new byte[data.Length + 2];
            int index = 0;
            foreach (string ii in datas)
            {
                AddArray[index] = Convert.ToByte(ii.Length);
                index++;
                byte[] bytes = Encoding.ASCII.GetBytes(ii);
                for (int ai = 0; ai < bytes.Length; ai++)
                {
                    AddArray[index] = bytes[ai];
                    index++;
                }
            }
            AddArray[AddArray.Length - 1] = 0;
            return AddArray;
        }
        byte[] makeStringTxt(string data)
        {
            byte[] AddArray = new byte[data.Length + 1];
            AddArray[0] = (byte)data.Length;
            byte[] bdata = Encoding.ASCII.GetBytes(data);
            int index = 1;
            for (int ii = 0; ii < data.Length; ii++)
            {
                AddArray[index] = bdata[ii];
                index++;
            }
            return AddArray;
        }
        byte[] makeIPData(string IPstring)
        {
            return IPAddress.Parse(IPstring).GetAddressBytes();
        }
    }
}
