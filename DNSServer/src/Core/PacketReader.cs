/*
 * Parses a raw DNS message into a DNSPacket. Reader decodes the 12-byte header, then the question
 * section, then the answer section. A single offset is passed by reference through readQuestion,
 * readAnswer and the per-type readers, so each reader must leave it on the first byte after what
 * it consumed. Integers are decoded big-endian, flags are sliced out of a 16-character binary
 * string, and names go through readFQDN, which follows compression pointers. Authority and
 * additional sections are only counted, and any exception during parsing makes Reader return null.
 */
using System;
using Alnedex;
using Alnedex.DNS.Server.Common;
namespace Alnedex.DNS.Server.Core{
    public class PacketReader
    {

       public GBC g;

        /// <summary>
        /// Returns null for input under 13 bytes, a 12-byte header plus at least one byte. It also
        /// returns null for any exception, such as an index past the end of a truncated record.
        /// </summary>
        public DNSPacket Reader(byte[] data)
        {
            try
            {
                if (data.Length < 13) return null;
                DNSPacket packet = new DNSPacket();
                int index = 0;
                // index stays 0 for the ID. The += 4 then skips the ID and both flag bytes to the
                // question count, so the counts are read at bytes 4, 6, 8 and 10 and index ends at
                // 12, the first question byte.
                packet.ID = readerInt16(ref data, index);
                // getFlagMark reads bytes 2 and 3 directly rather than through index.
                fillpacketFlagInfo(ref packet, getFlagMark(ref data));
                packet.QuestionsTotal = readerInt16(ref data, index += 4);
                packet.AnswersTotal = readerInt16(ref data, index += 2);
                packet.AuthorityTotal = readerInt16(ref data, index += 2);
                packet.AdditionalTotal = readerInt16(ref data, index += 2);
                index += 2;

                packet.Questions = new Question[packet.QuestionsTotal];
                for (int i = 0; i < packet.Questions.Length; i++)
                {
                    // Passing the array element by ref lets readQuestion create the Question and
                    // store it in place; with a count of 0 this loop does not run.
                    readQuestion(ref packet.Questions[i], ref data, ref index);
                }

                // Elements are answer objects of different classes, or null for record types
                // readAnswer skips.
                packet.Answers = new object[packet.AnswersTotal];
                for (int i = 0; i < packet.Answers.Length; i++)
                {
                    readAnswer(ref packet.Answers[i], ref data, ref index);
                }
                // The offset after the answers is discarded, so authority and additional records
                // are never read.
                return packet;
            }
            catch { return null; }
        }
        /// <summary>
        /// The record type is peeked without advancing offset, because read_answer_general reads it
        /// again as part of the fixed type/class/TTL block. Unlisted types and MD/MF leave answer
        /// null; offset skips their type/class/TTL block, data length and data.
        /// </summary>
        public void readAnswer(ref object answer, ref byte[] data, ref int offset)
        {
            // The owner name comes first; afterwards offset sits on the type field that the switch
            // peeks.
            string name = readFQDN(ref data, ref offset);
            switch ((DNS_TYPE)readerInt16(ref data, offset))
            {
                case DNS_TYPE.TYPE_SOA:
                    answer = new SoAAnswer();
                    ((Answer)answer).DomainName = name;
                    read_answer_general(ref answer, ref data, ref offset);
                    read_SoA(ref answer, ref data, ref offset);
                    break;
                case DNS_TYPE.TYPE_A:
                    answer = new AAnswer();
                    ((Answer)answer).DomainName = name;
                    read_answer_general(ref answer, ref data, ref offset);
                    read_A(ref answer, ref data, ref offset);
                    break;
                case DNS_TYPE.TYPE_CNAME:
                    answer = new CNAMEAnswer();
                    ((Answer)answer).DomainName = name;
                    read_answer_general(ref answer, ref data, ref offset);
                    read_CNAME(ref answer, ref data, ref offset);
                    break;
                case DNS_TYPE.TYPE_MX:
                    answer = new MXAnswer();
                    ((Answer)answer).DomainName = name;
                    read_answer_general(ref answer, ref data, ref offset);
                    read_MX(ref answer, ref data, ref offset);
                    break;
                case DNS_TYPE.TYPE_TXT:
                    answer = new TXTAnswer();
                    ((TXTAnswer)answer).DomainName = name;
                    read_answer_general(ref answer, ref data, ref offset);
                    read_TXT(ref answer, ref data, ref offset);
                    break;
                case DNS_TYPE.TYPE_NS:
                    answer = new NSAnswer();
                    ((NSAnswer)answer).DomainName = name;
                    read_answer_general(ref answer, ref data, ref offset);
                    read_NS(ref answer, ref data, ref offset);
                    break;
                case DNS_TYPE.TYPE_MD:
                case DNS_TYPE.TYPE_MF:
                default:
                    // With an RDLENGTH of 16 stored at offset + 8, offset moves by 10 + 16 = 26.
                    offset += 10 + readerInt16(ref data, offset + 8);
                    break;
            }
        }
        /// <summary>
        /// Consumes 8 bytes (type 2, class 2, TTL 4) and leaves offset on RDLENGTH, which every
        /// type reader reads next as DataLength.
        /// </summary>
        public void read_answer_general(ref object answer,ref byte[] data, ref int offset)
        {
            ((Answer)answer).Type = (DNS_TYPE)readerInt16(ref data, offset);
            ((Answer)answer).Class = (DNS_CLASS)readerInt16(ref data, offset += 2);
            ((Answer)answer).TTL = readerInt32(ref data, offset += 2);
            offset += 4;
        }
        public void read_A(ref object answer, ref byte[] data, ref int offset)
        {
            AAnswer _answer = (AAnswer)answer;
            // Only 4 address bytes are consumed after RDLENGTH, whatever DataLength says.
            _answer.DataLength = readerInt16(ref data, offset);
            offset += 2;

            byte[] addressbyte = new byte[4];
            Array.Copy(data, offset, addressbyte, 0, 4);
            Array.Reverse(addressbyte);
            _answer.Address = readerInt32(ref addressbyte, 0);
            offset += 4;
        }
        /// <summary>
        /// After RDLENGTH comes the 16-bit preference stored in MXLevel, then the exchange name.
        /// The offset depends on readFQDN consuming the remaining DataLength - 2 bytes.
        /// </summary>
        public void read_MX(ref object answer, ref byte[] data, ref int offset)
        {
            MXAnswer _answer = (MXAnswer)answer;
            _answer.DataLength = readerInt16(ref data, offset);
            _answer.MXLevel = readerInt16(ref data, offset += 2);
            offset += 2;
            _answer.FQDN= readFQDN(ref data, ref offset);
        }
        /// <summary>
        /// After RDLENGTH come two names, then five 32-bit values, so 20 bytes follow the second
        /// name; offset ends just past DefaultTtl.
        /// </summary>
        public void read_SoA(ref object answer, ref byte[] data, ref int offset)
        {
            SoAAnswer _answer = (SoAAnswer)answer;
            _answer.DataLength = readerInt16(ref data, offset);
            offset += 2;
            _answer.Primary = readFQDN(ref data, ref offset);
            _answer.Authority = readFQDN(ref data, ref offset);
            _answer.SN = readerInt32(ref data, offset);
            _answer.Refresh = readerInt32(ref data, offset += 4);
            _answer.Retry = readerInt32(ref data, offset += 4);
            _answer.Expire = readerInt32(ref data, offset += 4);
            _answer.DefaultTtl = readerInt32(ref data, offset += 4);
            offset += 4;
        }
        public void read_CNAME(ref object answer, ref byte[] data, ref int offset)
        {
            CNAMEAnswer _answer = (CNAMEAnswer)answer;
            _answer.DataLength = readerInt16(ref data, offset);
            offset += 2;
            _answer.FQDN = readFQDN(ref data, ref offset);
        }
        public void read_TXT(ref object answer, ref byte[] data, ref int offset)
        {
            TXTAnswer _answer = (TXTAnswer)answer;
            _answer.DataLength = readerInt16(ref data, offset);
            // Only the first character-string is read, using its own 1-byte length; additional
            // strings in the same record are skipped by DataLength.
            int txtlength = data[(offset += 2)];
            offset += 1;
            _answer.Text = System.Text.Encoding.ASCII.GetString(data, offset, txtlength);
            // offset is one past the length byte, which DataLength already counts. With DataLength
            // 6 and a 5-byte string starting at p, offset ends at p + 1 + 5 = p + 6, the end of
            // the record.
            offset += _answer.DataLength - 1;
        }
        public void read_NS(ref object answer, ref byte[] data, ref int offset)
        {
            NSAnswer _answer = (NSAnswer)answer;
            _answer.DataLength = readerInt16(ref data, offset);
            offset += 2;
            _answer.NS=readFQDN(ref data,ref offset);
        }

        /// <summary>
        /// Reads the name, then the 16-bit type and class, leaving offset 4 bytes past the end of
        /// the name.
        /// </summary>
        public void readQuestion(ref Question question,ref byte[] data,ref int offset)
        {
            question = new Question();
            question.DomainName = readFQDN(ref data,ref offset);
            question.Type = (DNS_TYPE)readerInt16(ref data, offset);
            question.Class = (DNS_CLASS)readerInt16(ref data, offset += 2);
            offset += 2;
        }
        
        /// <summary>
        /// Pads each flag byte's binary form with leading zeros to 8 characters, so bytes 0x81 0x80
        /// give "1000000110000000".
        /// </summary>
        public string getFlagMark(ref byte[] data)
        {
            string h_string = Convert.ToString(data[2], 2), l_string = Convert.ToString(data[3], 2);
            int h_addcount = 8 - h_string.Length;
            for (int i = 0; i < h_addcount; i++) h_string = "0" + h_string;
            int l_addcount = 8 - l_string.Length;
            for (int i = 0; i < l_addcount; i++) l_string = "0" + l_string;
            return h_string + l_string;
        }
        /// <summary>
        /// Positions index the 16-bit flag string from the most significant bit: 0 QR, 1-4 opcode,
        /// 5 AA, 6 TC, 7 RD, 8 RA, 10 AD, 11 CD, 12-15 RCODE.
        /// </summary>
        public void fillpacketFlagInfo(ref DNSPacket packet,string flagbinString)
        {
            packet.IsResponse=SmString.StringToBool(flagbinString[0].ToString());
            // Opcode and RCODE are parsed from their 4-character slices as base-2 numbers, so
            // "0011" gives 3.
            packet.OperatorCode = Convert.ToInt32(flagbinString.Substring(1, 4), 2);
            packet.AuthoritativeAnswers = SmString.StringToBool(flagbinString[5].ToString());
            packet.Truncation= SmString.StringToBool(flagbinString[6].ToString());
            packet.RecursionDesired = SmString.StringToBool(flagbinString[7].ToString());
            packet.RecursionAvailable = SmString.StringToBool(flagbinString[8].ToString());
            packet.AuthenticatedData = SmString.StringToBool(flagbinString[10].ToString());
            packet.Checking = !SmString.StringToBool(flagbinString[11].ToString());
            packet.ResponseCode =Convert.ToInt32(flagbinString.Substring(12, 4),2);
        }

        /// <summary>
        /// Copies 4 bytes and reverses them before BitConverter, which decodes big-endian on a
        /// little-endian machine: 00 00 0E 10 gives 3600. Array.Copy throws if fewer than 4 bytes
        /// remain from index, and Reader catches this.
        /// </summary>
        public UInt32 readerInt32(ref byte[] data,int index)
        {
            byte[] tempBytes = new byte[4];
            Array.Copy(data, index, tempBytes, 0, 4);
            Array.Reverse(tempBytes);
            return BitConverter.ToUInt32(tempBytes, 0);
        }
        /// <summary>
        /// Same big-endian decoding over 2 bytes: 01 BB gives 443.
        /// </summary>
        public UInt16 readerInt16(ref byte[] data, int index)
        {
            byte[] tempBytes = new byte[2];
            Array.Copy(data, index, tempBytes, 0, 2);
            Array.Reverse(tempBytes);
            return BitConverter.ToUInt16(tempBytes, 0);
        }
        /// <summary>
        /// Same big-endian decoding over 8 bytes.
        /// </summary>
        public UInt64 readerInt64(ref byte[] data, int index)
        {
            byte[] tempBytes = new byte[8];
            Array.Copy(data, index, tempBytes, 0, 8);
            Array.Reverse(tempBytes);
            return BitConverter.ToUInt64(tempBytes, 0);
        }

        public string readFQDN(ref byte[] data, ref int offset)
        {
            int bytelength = 0;
            string FQDN = "";
            // The length byte is read before any bounds check, so a name running off the end
            // raises an exception that Reader turns into null.
            while ((bytelength = data[offset]) != 0)
            {
                offset += 1;
                if ((bytelength & 0xc0) == 0xc0)
                {
                    // Both top bits set marks a pointer. The low 6 bits and the next byte form a
                    // 14-bit position, so C0 0C points to byte 12, the first byte after the
                    // header.
                    int coffset = (bytelength & 0x3f) << 8 | data[offset];
                    int jumps = 0;
                    while ((bytelength = data[coffset]) != 0)
                    {
                        if ((bytelength & 0xc0) == 0xc0)
                        {
                            // Each hop is counted, and a chain that jumps more times than there
                            // are bytes in the message is treated as a loop and throws.
                            if (++jumps > data.Length) throw new FormatException("compression pointer loop in domain name");
                            coffset = (bytelength & 0x3f) << 8 | data[coffset + 1];
                        }
                        else
                        {
                            coffset += 1;
                            FQDN += System.Text.Encoding.ASCII.GetString(data, coffset, bytelength) + ".";
                            coffset += bytelength;
                        }
                    }
                    // A pointer always ends the name. offset was moved only past the pointer's
                    // first byte, so the final += 1 below steps past its second byte.
                    break;
                }
                FQDN += System.Text.Encoding.ASCII.GetString(data, offset, bytelength) + ".";
                offset += bytelength;
            }
            offset += 1;

            return FQDN;
        }
    }
}
