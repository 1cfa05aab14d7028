/*
 * Turns one raw DNS request into response bytes, either by forwarding it to the upstream resolver
 * or by answering from stored zone data. DoQuery parses the packet and derives the zone apex of
 * the first question from the configured suffixes. It then chooses between forwarding, a zone
 * transfer in axfrQuery and an ordinary lookup in generalQuery. The ordinary path tries exact,
 * CNAME, wildcard and $hijack records in standQuery, then writes header, question, SOA authority
 * and answers through a PacketMaker created for that call. Three events let outside code change
 * the request, supply records when nothing is found, or replace the finished bytes; over TCP every
 * message carries a two-byte length prefix.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Alnedex.DNS.Server.Core;
using static Alnedex.DNS.Server.Data.ZoneData;
using Alnedex.DNS.Server.Common;
using System.Collections;
using System.Net;

namespace Alnedex.DNS.Server {
    /// <summary>
    /// Per-request state lives in locals, since each DoQuery call builds its own reader and maker.
    /// The only state kept between calls is the context, the forwarding flag and the event
    /// handlers.
    /// </summary>
    public class DNSQuery {
        #region vars
        /// <summary>
        /// Shared context through which configuration, zone and memory data, netmark lookup,
        /// recursion and logging are all reached.
        /// </summary>
        private GBC g;
        /// <summary>
        /// Read once per DoQuery call; when true, names outside every stored zone are forwarded
        /// instead of being answered here.
        /// </summary>
        public bool EnableForward = false;
        #endregion
        #region initial
        /// <summary>
        /// g and g.configure must be non-null, because the forwarding setting is read here once;
        /// later changes come only through the text commands or by setting the field.
        /// </summary>
        public DNSQuery(GBC _g) {
            g = _g;
            // Subscribing lets the two text commands handled below switch forwarding on and off at
            // run time.
            g.OnInputTextMessage += new MyAlnedex.OutputTextMessageHandler(g_OnInputTextMessage);
            // The configured forwarding setting seeds this flag, which DoQuery reads; the
            // RecursionAvailable bit reads the configuration value.
            EnableForward = SmString.StringToBool(SmString.FixNullString(g.configure.server_setting_forwarding));
            // The flag already holds the seeded value, so this call only logs the starting state.
            switchForward(EnableForward);
        }

        /// <summary>
        /// The whole message must match exactly and in the same case; any other text, and the flag
        /// argument, are ignored.
        /// </summary>
        void g_OnInputTextMessage(string message, int flag) {
            switch (message) {
                case "start forward":
                    switchForward(true);
                    break;
                case "stop forward":
                    switchForward(false);
                    break;
            }
        }
        /// <summary>
        /// Logs the change and sets the flag; because EnableForward is a public field, assigning it
        /// directly has the same effect except for the log line.
        /// </summary>
        private void switchForward(bool enable) {
            if (enable) {
                g.onOutputText("forward enable...", 1);
                EnableForward = true;
            }
            else {
                g.onOutputText("forward disable...", 1);
                EnableForward = false;
            }
        }
        #endregion
        #region DoQuery(byte[] rawData, bool truncation, bool queryAuthority, bool isUDP, IPAddress clientIP)
        /// <summary>
        /// Only the first question is used and any further questions are ignored. Returns null,
        /// building nothing, when the packet cannot be parsed, has no question, or its first
        /// question has no name.
        /// </summary>
        public byte[] DoQuery(byte[] rawData, bool truncation, bool queryAuthority, bool isUDP, IPAddress clientIP) {
            PacketReader packetReader = new PacketReader();
            PacketMaker packetMaker = new PacketMaker();

            DNSPacket questions = packetReader.Reader(rawData);
            if (questions == null) return null;
            if (questions.Questions.Length == 0) return null;
            if (questions.Questions[0].DomainName == null) return null;
            
                DNS_TYPE type = questions.Questions[0].Type;

                // The apex is the matched suffix plus one more label, and checkDomain asks the
                // zone store about that apex only, never about the full name.
                string topDomain = getTopLevelDomain(g.memoryData.TopLevel, questions.Questions[0].DomainName);
                // A name whose zone is not stored is handed to the upstream resolver as the raw
                // request bytes, but only when forwarding is on; otherwise it continues
                // locally and ends as NXDOMAIN unless it matches a built-in TXT name.
                bool existedTopDomain = checkDomain(ref questions.Questions[0].DomainName, ref topDomain);
                if (!existedTopDomain) {
                    if (EnableForward) return g.recursion.RecursionQuery(rawData);
                }

                // AXFR goes to the transfer path only when queryAuthority is false; with it set,
                // an AXFR question is answered like any other type. Both paths can still see a
                // missing zone here when forwarding is off.
                if (type == DNS_TYPE.TYPE_AXFR && !queryAuthority) return axfrQuery(ref packetMaker, ref questions, ref rawData, ref truncation, ref queryAuthority, ref isUDP, ref clientIP, ref existedTopDomain);
                else return generalQuery(ref packetMaker, ref questions, ref rawData, ref truncation, ref queryAuthority, ref isUDP, ref clientIP, ref topDomain, ref existedTopDomain);
        }
        #endregion
        #region query

        private byte[] generalQuery(ref PacketMaker packetMaker, ref DNSPacket questions, ref byte[] rawData, ref bool truncation, ref bool queryAuthority, ref bool isUDP, ref IPAddress clientIP, ref string topDomain, ref bool existedTopDomain) {
            // Name and type are read before QueryStartEvent runs. A handler that replaces the
            // question packet therefore changes only the ID given to StartMake, not the name or
            // type used below.
            string domain = questions.Questions[0].DomainName;
            DNS_TYPE type = questions.Questions[0].Type;
            // The client's netmark is passed to every zone lookup below, including the SOA lookup
            // in fillAuthority.
            string netMark = g.netMarkQuery.GetNetmark(clientIP);
            RawDataUnit[] answer = null;
            #region onQueryStartEvent
            // Handlers may fill answer by ref, but standQuery overwrites it whenever it runs and
            // txtCmd overwrites it on a match. A handler's records therefore reach the packet only
            // when the zone exists and queryAuthority is set.
            onQueryStartEvent(ref rawData, ref questions, ref answer, truncation, queryAuthority, isUDP, clientIP, ref topDomain);
            #endregion
            #region debug text
            if (g.configure.server_setting_debug) {
                if (isUDP) g.onOutputText("query(udp:" + clientIP + ")...type:" + type + ", domain:" + domain);
                else g.onOutputText("query(tcp:" + clientIP + ")...type:" + type + ", domain:" + domain);
            }
            #endregion
            #region query answer
            // With queryAuthority set no records are looked up, so the reply carries the SOA
            // authority plus anything a start handler supplied.
            if (!queryAuthority && existedTopDomain) standQuery(ref rawData,ref answer, ref questions, ref packetMaker, ref truncation, ref queryAuthority, ref domain, ref netMark, ref type, ref isUDP, ref clientIP, ref topDomain, ref existedTopDomain);
            #endregion

            #region customCmd query domain *.cmd.topdomain
            bool hasCmd = false;
            // Only names outside every stored zone reach the built-in TXT check.
            if (!existedTopDomain) hasCmd = txtCmd(ref rawData, ref answer, ref questions, ref packetMaker, ref truncation, ref queryAuthority, ref domain, ref netMark, ref type, ref isUDP, ref clientIP, ref topDomain, ref existedTopDomain);
            #endregion

            // All header fields are set before StartMake, as is the ResponseCode 3 that standQuery
            // may already have put on this same maker.
            packetMaker.AuthoritativeAnswers = true;
            packetMaker.RecursionAvailable = g.configure.server_setting_forwarding;
            packetMaker.Truncation = truncation;
            // Example: an unknown zone with forwarding off and no built-in match gives code 3,
            // with the question only and no answer or authority section.
            if (!existedTopDomain && !hasCmd) packetMaker.ResponseCode = 3;
            packetMaker.StartMake(questions.ID);
            #region DNS protocol core

            // The question is echoed with class IN whatever class the request carried.
            packetMaker.AddQuestion(domain, type, DNS_CLASS.CLASS_IN);

            if (existedTopDomain || hasCmd) {
                // SOA authority is added when there are no answers, so an empty result still names
                // its zone, or when the caller asked for authority; the bool that fillAuthority
                // returns is not used.
                if ((answer == null || answer.Length == 0) || queryAuthority) {
                    #region fillAuthority
                    fillAuthority(ref domain, ref netMark, ref packetMaker, ref topDomain);
                    #endregion
                }

                fillAnswers(ref answer, ref domain, ref packetMaker);
            }
            #endregion

            byte[] responseData = packetMaker.GetDNSPacketBytes;
            if (!isUDP) {// 当为TCP回应时
                // Example: a 45-byte message becomes a 47-byte buffer whose first two bytes hold
                // the length 45, the framing DNS uses over TCP.
                byte[] _responseData = new byte[responseData.Length + 2];
                byte[] lengthPrefix = PacketMaker.makeInt16Data((ushort)responseData.Length);
                Array.Copy(lengthPrefix, _responseData, 2);
                Array.Copy(responseData, 0, _responseData, 2, responseData.Length);
                responseData = _responseData;
            }
            #region onQueryCompletedEvent(ref responseData, ref answer, truncation, queryAuthority, isUDP, clientIP);
            // The event sees the final bytes, including any TCP prefix, and may replace them by
            // ref; the replaced array is what gets returned.
            onQueryCompletedEvent(ref rawData, ref responseData, ref answer, truncation, queryAuthority, isUDP, clientIP, ref topDomain);
            #endregion
            packetMaker.Clear();
            return responseData;
        }

        /// <summary>
        /// Answers a zone transfer as one DNS message per record, all joined into a single byte
        /// array. The apex is derived again here the same way DoQuery derives it, while
        /// existedTopDomain still comes from the caller.
        /// </summary>
        private byte[] axfrQuery(ref PacketMaker packetMaker, ref DNSPacket questions, ref byte[] rawData, ref bool truncation, ref bool queryAuthority, ref bool isUDP, ref IPAddress clientIP, ref bool existedTopDomain) {
            string domain = questions.Questions[0].DomainName;
            string topDomain = getTopLevelDomain(g.memoryData.TopLevel, domain);
            packetMaker.Clear();
            packetMaker.AuthoritativeAnswers = true;
            packetMaker.RecursionAvailable = g.configure.server_setting_forwarding;
            packetMaker.Truncation = truncation;

            // Axfr在tcp下等待多个域记录规范，所以马上回应整合的数据同时错误信息皆直接返回给客户端
            ArrayList responseList = new ArrayList();
            RawDataUnit[] answer = null;

            DNS_TYPE type = questions.Questions[0].Type;

            byte[] responseData = null;

            #region debug text
            if (g.configure.server_setting_debug) g.onOutputText("query(" + isUDP + ")...type:" + type + ", domain:" + domain);
            #endregion

            #region query answer

            // An unknown zone gets a single NXDOMAIN message. This branch returns without raising
            // QueryCompletedEvent, which only the known-zone branch raises.
            if (!existedTopDomain) {// 无域
                packetMaker.ResponseCode = 3;
                packetMaker.StartMake(questions.ID);
                packetMaker.AddQuestion(domain, DNS_TYPE.TYPE_AXFR, DNS_CLASS.CLASS_IN);
                responseData = packetMaker.GetDNSPacketBytes;
                // Over TCP each message gets its own two-byte length in front; over UDP the
                // messages are joined with no separator.
                if (!isUDP) appendData(responseList, PacketMaker.makeInt16Data((ushort)responseData.Length));
                appendData(responseList, responseData);
                responseData = (byte[])responseList.ToArray(typeof(byte));
            }
            else {
                // A failed check answers with code 5, refused, in one message.
                if (!validateAxfrAccept(topDomain, clientIP)) {// 验证失败
                    packetMaker.ResponseCode = 5;
                    packetMaker.StartMake(questions.ID);
                    packetMaker.AddQuestion(domain, DNS_TYPE.TYPE_AXFR, DNS_CLASS.CLASS_IN);
                    responseData = packetMaker.GetDNSPacketBytes;
                    if (!isUDP) appendData(responseList, PacketMaker.makeInt16Data((ushort)responseData.Length));
                    appendData(responseList, responseData);
                }
                else {// 正常查询
                    // Example: three records whose messages are 40, 52 and 38 bytes give, over
                    // TCP, 2+40+2+52+2+38 = 136 bytes.
                    answer = g.zoneData.QueryAXFRRawData(domain);
                    if (answer != null && answer.Length != 0) {
                        for (int i = 0; i < answer.Length; i++) {

                            #region DNS protocol core
                            // Every message repeats the request ID and the AXFR question and
                            // carries one answer record. A null record yields a message with the
                            // question alone, since fillAnswer skips it.
                            packetMaker.Clear();
                            packetMaker.AuthoritativeAnswers = true;
                            packetMaker.RecursionAvailable = g.configure.server_setting_forwarding;
                            packetMaker.Truncation = truncation;

                            packetMaker.StartMake(questions.ID);
                            packetMaker.AddQuestion(domain, DNS_TYPE.TYPE_AXFR, DNS_CLASS.CLASS_IN);

                            fillAnswer(ref answer[i], ref packetMaker);
                            #endregion

                            responseData = packetMaker.GetDNSPacketBytes;
                            if (!isUDP) appendData(responseList, PacketMaker.makeInt16Data((ushort)responseData.Length));
                            appendData(responseList, responseData);
                        }
                    }
                    else {
                        // A known zone with no transferable records also answers NXDOMAIN.
                        packetMaker.ResponseCode = 3;
                        packetMaker.StartMake(questions.ID);
                        packetMaker.AddQuestion(domain, DNS_TYPE.TYPE_AXFR, DNS_CLASS.CLASS_IN);
                        responseData = packetMaker.GetDNSPacketBytes;
                        if (!isUDP) appendData(responseList, PacketMaker.makeInt16Data((ushort)responseData.Length));
                        appendData(responseList, responseData);
                    }
                }
                
                responseData = (byte[])responseList.ToArray(typeof(byte));
                #region onQueryCompletedEvent(ref rawData, ref packetData, ref answer, truncation, queryAuthority, isUDP, clientIP);
                onQueryCompletedEvent(ref rawData, ref responseData, ref answer, truncation, queryAuthority, isUDP, clientIP, ref topDomain);
                #endregion
                packetMaker.Clear();
            }

            #endregion
            
            return responseData;
        }

        private bool validateAxfrAccept(string domain, IPAddress ip) {
            string[] ips = g.zoneData.GetAXFRIPs(domain);
            if (ips == null || ips.Length == 0) return false;
            if (SmString.FindFormStringArray(ips, "0.0.0.0")) return true;
            return SmString.FindFormStringArray(ips, ip.ToString());
        }

        /// <summary>
        /// Tries, in order, until one step gives records: the exact name and type, a CNAME at the
        /// name, the wildcard "*." plus parent with the requested type, then the zone's "$hijack."
        /// entry. Wildcard and hijack records get their fqdn set to the asked name so the answer
        /// matches the question.
        /// </summary>
        private void standQuery(ref byte[] rawData, ref RawDataUnit[] answers, ref DNSPacket questions, ref PacketMaker packetMaker, ref bool truncation, ref bool queryAuthority, ref string fqdn, ref string netmark, ref DNS_TYPE type, ref bool isUDP, ref IPAddress clientIP, ref string topDomain, ref bool existTopDomain) {
            answers = g.zoneData.QueryRawData(fqdn, netmark, type);
            if (answers == null || answers.Length == 0) {// 搜索cname
                // This fallback runs for any requested type, including a CNAME query that has
                // already found nothing.
                answers = g.zoneData.QueryRawData(fqdn, netmark, DNS_TYPE.TYPE_CNAME);
            }
            if (answers == null || answers.Length == 0) {// 如果按域名没有找到记录，那么进行泛域名搜索
                string wildcardDomain = "*." + getParentDomain(fqdn);
                answers = g.zoneData.QueryRawData(wildcardDomain, netmark, type);
                if (answers != null && answers.Length != 0) {
                    for (int i = 0; i < answers.Length; i++) {
                        if (answers[i] == null) {
                            continue;
                        }
                        answers[i].fqdn = fqdn;
                    }
                }
            }

            #region hijack
            if (answers == null || answers.Length == 0) {// 如果没有查询到任何记录，则查询hijack（劫持）
                // Example: with apex "example.com." the lookup name is "$hijack.example.com.", so
                // that entry answers any name in the zone that found nothing else.
                string hijackDomain = "$hijack." + topDomain;
                answers = g.zoneData.QueryRawData(hijackDomain, netmark, type);
                // This CNAME fallback runs only when the result is null, not when it is an empty
                // array, and only for A and AAAA questions.
                if (answers == null && (type==DNS_TYPE.TYPE_A||type==DNS_TYPE.TYPE_AAAA)) answers = g.zoneData.QueryRawData(hijackDomain, netmark, DNS_TYPE.TYPE_CNAME);// 搜索cname
                if (answers != null && answers.Length != 0) {
                    for (int i = 0; i < answers.Length; i++) {
                        if (answers[i] == null) {
                            continue;
                        }
                        answers[i].fqdn = fqdn;
                    }
                }
            }
            #endregion


            if (answers == null || answers.Length == 0) {
                // Only a null result sets NXDOMAIN, while an empty array leaves the code
                // unchanged. Either way OnQueryRecordNonExist may still fill answers by ref, and
                // those records are written even if code 3 stays set.
                if (answers == null) packetMaker.ResponseCode = 3;
                onQueryRecordNonExist(ref rawData, ref answers, ref questions, ref packetMaker, ref truncation, ref queryAuthority, ref fqdn, ref netmark, ref type, ref isUDP, ref clientIP, ref topDomain);
            }
        }
        /// <summary>
        /// Answers one built-in TXT name that needs no zone data. The name must match exactly, with
        /// its trailing dot and in the same case, and the type must be TXT. The single record has
        /// TTL 1 and carries the product string and release version. Returning true keeps
        /// generalQuery from setting code 3, and since answers is then non-empty, authority is
        /// added only when queryAuthority is set.
        /// </summary>
        private bool txtCmd(ref byte[] rawData, ref RawDataUnit[] answers, ref DNSPacket questions, ref PacketMaker packetMaker, ref bool truncation, ref bool queryAuthority, ref string fqdn, ref string netmark, ref DNS_TYPE type, ref bool isUDP, ref IPAddress clientIP, ref string topDomain, ref bool existTopDomain) {
            if (fqdn == "cookydnsinfo." && type == DNS_TYPE.TYPE_TXT) {
                answers = new RawDataUnit[] { new RawDataUnit() };
                answers[0].fqdn = fqdn;
                answers[0].ttl = 1;
                answers[0].type = DNS_TYPE.TYPE_TXT;
                answers[0].value = "core:" + g.ProductString + ", version:" + g.ReleaseVersion;
                return true;
            }
            return false;
        }
        #endregion

        #region fillAuthority
        /// <summary>
        /// Adds the first SOA record of the apex to the authority section; nothing is added when
        /// the apex is empty or has no SOA. The numeric SOA values must parse as int, or int.Parse
        /// throws a FormatException.
        /// </summary>
        private bool fillAuthority(ref string fqdn, ref string netmark, ref PacketMaker packetMaker, ref string topDomain) {
            bool existedData=false;
            if (!string.IsNullOrEmpty(topDomain)) {
                RawDataUnit[] soaAns = g.zoneData.QueryRawData(topDomain, netmark, DNS_TYPE.TYPE_SOA);
                if (soaAns != null && soaAns.Length != 0) {
                    RawDataUnit soaData = soaAns[0];
                    packetMaker.AddAuthority_SOAData(topDomain, soaData.type, DNS_CLASS.CLASS_IN, soaData.ttl, soaData.parameters["primary"], soaData.parameters["authority"], int.Parse(soaData.parameters["sn"]), int.Parse(soaData.parameters["refresh"]), int.Parse(soaData.parameters["retry"]), int.Parse(soaData.parameters["expire"]), int.Parse(soaData.parameters["minttl"]));
                    existedData = true;
                }
            }
            return existedData;
        }
        #endregion

        #region fillAnswers
        /// <summary>
        /// Writes each record with the adder that matches its type. A and AAAA take an address
        /// value, NS and CNAME take a name, and SOA and MX also read parameters. MD, MF and any
        /// other type are skipped and produce no answer record.
        /// </summary>
        private void fillAnswers(ref RawDataUnit[] answers, ref string fqdn, ref PacketMaker packetMaker) {
            if (answers != null && answers.Length != 0) {
                foreach (RawDataUnit answer in answers) {
                    switch (answer.type) {
                        case DNS_TYPE.TYPE_A:
                            packetMaker.AddAnswer_IPData(answer.fqdn, answer.type, DNS_CLASS.CLASS_IN, answer.ttl, answer.value);
                            break;
                        case DNS_TYPE.TYPE_NS:
                            packetMaker.AddAnswer_FQDNData(answer.fqdn, answer.type, DNS_CLASS.CLASS_IN, answer.ttl, answer.value);
                            break;
                        case DNS_TYPE.TYPE_CNAME:
                            packetMaker.AddAnswer_FQDNData(answer.fqdn, answer.type, DNS_CLASS.CLASS_IN, answer.ttl, answer.value);
                            break;
                        case DNS_TYPE.TYPE_SOA:
                            packetMaker.AddAnswer_SOAData(answer.fqdn, answer.type, DNS_CLASS.CLASS_IN, answer.ttl, answer.parameters["primary"], answer.parameters["authority"], int.Parse(answer.parameters["sn"]), int.Parse(answer.parameters["refresh"]), int.Parse(answer.parameters["retry"]), int.Parse(answer.parameters["expire"]), int.Parse(answer.parameters["minttl"]));
                            break;
                        case DNS_TYPE.TYPE_MX:
                            // The MX preference comes from the "mxlevel" parameter and must parse
                            // as int.
                            packetMaker.AddAnswer_MXData(answer.fqdn, answer.type, DNS_CLASS.CLASS_IN, answer.ttl, int.Parse(answer.parameters["mxlevel"]), answer.value);
                            break;
                        case DNS_TYPE.TYPE_TXT:
                            packetMaker.AddAnswer_TXTData(answer.fqdn, answer.type, DNS_CLASS.CLASS_IN, answer.ttl, answer.value);
                            break;
                        case DNS_TYPE.TYPE_AAAA:
                            packetMaker.AddAnswer_IPData(answer.fqdn, answer.type, DNS_CLASS.CLASS_IN, answer.ttl, answer.value);
                            break;
                        case DNS_TYPE.TYPE_MD:
                            break;
                        case DNS_TYPE.TYPE_MF:
                            break;
                    }
                }
            }
        }
        #endregion

        #region fillAnswer
        /// <summary>
        /// Single-record form used for each AXFR message; a null record adds nothing. Its type
        /// mapping matches fillAnswers and should be kept in step with it.
        /// </summary>
        private void fillAnswer(ref RawDataUnit answer, ref PacketMaker packetMaker) {
                if (answer == null) return;
                switch (answer.type) {
                    case DNS_TYPE.TYPE_A:
                        packetMaker.AddAnswer_IPData(answer.fqdn, answer.type, DNS_CLASS.CLASS_IN, answer.ttl, answer.value);
                        break;
                    case DNS_TYPE.TYPE_NS:
                        packetMaker.AddAnswer_FQDNData(answer.fqdn, answer.type, DNS_CLASS.CLASS_IN, answer.ttl, answer.value);
                        break;
                    case DNS_TYPE.TYPE_CNAME:
                        packetMaker.AddAnswer_FQDNData(answer.fqdn, answer.type, DNS_CLASS.CLASS_IN, answer.ttl, answer.value);
                        break;
                    case DNS_TYPE.TYPE_SOA:
                        packetMaker.AddAnswer_SOAData(answer.fqdn, answer.type, DNS_CLASS.CLASS_IN, answer.ttl, answer.parameters["primary"], answer.parameters["authority"], int.Parse(answer.parameters["sn"]), int.Parse(answer.parameters["refresh"]), int.Parse(answer.parameters["retry"]), int.Parse(answer.parameters["expire"]), int.Parse(answer.parameters["minttl"]));
                        break;
                    case DNS_TYPE.TYPE_MX:
                        packetMaker.AddAnswer_MXData(answer.fqdn, answer.type, DNS_CLASS.CLASS_IN, answer.ttl, int.Parse(answer.parameters["mxlevel"]), answer.value);
                        break;
                    case DNS_TYPE.TYPE_TXT:
                        packetMaker.AddAnswer_TXTData(answer.fqdn, answer.type, DNS_CLASS.CLASS_IN, answer.ttl, answer.value);
                        break;
                    case DNS_TYPE.TYPE_AAAA:
                        packetMaker.AddAnswer_IPData(answer.fqdn, answer.type, DNS_CLASS.CLASS_IN, answer.ttl, answer.value);
                        break;
                    case DNS_TYPE.TYPE_MD:
                        break;
                    case DNS_TYPE.TYPE_MF:
                        break;
                }
        }
        #endregion

        #region checkDomain
        /// <summary>
        /// Only the apex is checked; the fqdn argument is not used.
        /// </summary>
        private bool checkDomain(ref string fqdn, ref string topDomain) {
            return g.zoneData.topDomainExist(topDomain, 1);
        }
        #endregion

        #region string getTopLevel(string[] tlds, string fqdn)
        /// <summary>
        /// 提取顶级域目录。
        /// </summary>
        /// <param name="tlds"></param>
        /// <param name="fqdn"></param>
        /// <returns></returns>
        public string getTopLevel(string[] tlds, string fqdn) {
            if (string.IsNullOrEmpty(fqdn)) return "";
            string rtn = "";
            string[] qSpFqdn = fqdn.Split(new char[] { '.' },StringSplitOptions.RemoveEmptyEntries);
            int length = 0;
            foreach (string tld in tlds) {
                if (tld == fqdn) return tld;
                bool matched = true;
                string[] qSpTld = tld.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < qSpTld.Length; i++) {
                    // A suffix with more labels than the name cannot match it.
                    if (qSpFqdn.Length < qSpTld.Length) { matched = false; }
                    else {
                        // Indexes count back from the last label. A mismatch does not stop the
                        // loop; it only leaves matched false.
                        if (qSpFqdn[qSpFqdn.Length - i - 1] != qSpTld[qSpTld.Length - i - 1]) { matched = false; }
                        else { }
                    }
                }
                // An entry with no labels never wins, because length starts at 0 and must be
                // exceeded.
                if (matched && length < qSpTld.Length) {
                    length = qSpTld.Length;
                    rtn = tld;
                }
            }
            return rtn;
        }
        /// <summary>
        /// 提取顶级域域名。
        /// </summary>
        /// <param name="tld"></param>
        /// <param name="fqdn"></param>
        /// <returns></returns>
        public string getTopLevelDomain(string tld, string fqdn) {
            try {
                if (tld == null) g.onOutputText("getTopLevelDomain(): income tld is NULL.", 1);
                if (fqdn == null) g.onOutputText("getTopLevelDomain(): income fqdn is NULL.", 1);
                if (fqdn == null) return "";
                if (tld == null) return "";
                // A name no longer than the suffix, including the suffix itself, gives "".
                if (fqdn.Length <= tld.Length) return "";
                string[] qSpDomain = fqdn.Substring(0, fqdn.Length - tld.Length).Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                // A remainder with no labels, such as the "." left from ".com." with "com.", makes
                // the index -1 and throws; the catch turns that into "".
                return qSpDomain[qSpDomain.Length - 1] + "." + tld;
            }
            catch (Exception err) {
                // Reporting is guarded too, so a failure while logging still ends in "".
                try {
                    g.onThreadException(this, new System.Threading.ThreadExceptionEventArgs(err));
                    if (tld == null) tld = "tld is null";
                    if (fqdn == null) fqdn = "fqdn is null";
                    g.onOutputText(tld + ";" + fqdn, 1);
                }
                catch (Exception err1) {
                    g.onThreadException(this, new System.Threading.ThreadExceptionEventArgs(err1));
                }
                return "";
            }
        }
        /// <summary>
        /// 提取顶级域域名。首先会查询顶级域目录，如果有的话才会提取域名，如果没有查到，返回空集。
        /// </summary>
        /// <param name="tlds"></param>
        /// <param name="fqdn"></param>
        /// <returns></returns>
        public string getTopLevelDomain(string[] tlds, string fqdn) {
            // An empty suffix from getTopLevel is passed on as is, so a name that matches no
            // suffix still yields its last label.
            string tld = getTopLevel(tlds, fqdn);
            return getTopLevelDomain(tld, fqdn);
        }
        #endregion

        #region string getParentDomain(string fqdn)
        /// <summary>
        /// 提取上级域名（去掉第一段，例如ns3.host.example返回host.example.）。
        /// </summary>
        /// <param name="fqdn"></param>
        /// <returns></returns>
        public string getParentDomain(string fqdn) {
            // Drops the first label and rebuilds the rest with a dot after every label, so the
            // result ends in a dot whether or not the input did. A single label or an empty name
            // gives "", and empty labels from doubled dots are dropped.
            string[] qSpFqdn = fqdn.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            string rtn = "";
            for (int i = 0; i < qSpFqdn.Length - 1; i++) {
                rtn += qSpFqdn[i + 1] + ".";
            }
            return rtn;
        }
        #endregion

        #region public event DNSQueryEventHandler onQueryRecordNonExist;
        /// <summary>
        /// 当请求的域名没有相关记录时，发生该事件。备注：可以使用该事件作为主机劫持。
        /// </summary>
        public event DNSQueryEventHandler OnQueryRecordNonExist;
        #endregion
        #region onQueryRecordNonExist(rawData, ref _respone, GotAnswer, truncation, isUDP, remote.Address);
        /// <summary>
        /// 当请求的域名没有相关记录时，发生该事件。备注：可以使用该事件作为主机劫持。
        /// </summary>
        private void onQueryRecordNonExist(ref byte[] rawData, ref RawDataUnit[] answers, ref DNSPacket questions, ref PacketMaker packetMaker, ref bool truncation, ref bool queryAuthority, ref string fqdn, ref string netmark, ref DNS_TYPE type, ref bool isUDP, ref IPAddress clientIP, ref string topDomain) {
            // Handlers get the live maker and answers by ref, so they can set records or the
            // response code before generalQuery writes the header.
            if (OnQueryRecordNonExist!=null)
                OnQueryRecordNonExist(ref rawData, ref answers, ref questions, ref packetMaker, ref truncation, ref queryAuthority, ref fqdn, ref netmark, ref type, ref isUDP, ref clientIP, ref topDomain);
        }
        #endregion

        #region public event QueryStartEventHandler QueryStartEvent;
        /// <summary>
        /// Raised at the start of every ordinary query, before any lookup or logging; it is not
        /// raised for transfers, forwarded names or unparsable packets.
        /// </summary>
        public event QueryStartEventHandler QueryStartEvent;
        #endregion
        #region private void onQueryStartEvent(rawData, questionPacket, answer, truncation, queryAuthority, isUDP, clientIP);
        private void onQueryStartEvent(ref byte[] rawData, ref DNSPacket questionPacket, ref RawDataUnit[] answer, bool truncation, bool queryAuthority, bool isUDP, IPAddress clientIP, ref string topDomain) {
            if (QueryStartEvent != null) QueryStartEvent(ref rawData, ref questionPacket, ref answer, truncation, queryAuthority, isUDP, clientIP, ref topDomain);
        }
        #endregion

        #region onQueryCompletedEvent(ref responseData, ref answer, truncation, queryAuthority, isUDP, clientIP);

        #region public event QueryCompletedEventHandler QueryCompletedEvent;
        /// <summary>
        /// Raised with the finished bytes for ordinary queries and for transfers of a known zone;
        /// forwarded names and transfers of an unknown zone skip it.
        /// </summary>
        public event QueryCompletedEventHandler QueryCompletedEvent;
        #endregion
        private void onQueryCompletedEvent(ref byte[] rawData, ref byte[] answerData, ref RawDataUnit[] answer, bool truncation, bool queryAuthority, bool isUDP, IPAddress clientIP, ref string topDomain) {
            if (QueryCompletedEvent != null) QueryCompletedEvent(ref rawData, ref answerData, ref answer, truncation, queryAuthority, isUDP, clientIP, ref topDomain);
        }
        
        #endregion

        /// <summary>
        /// Boxes each byte into the list one at a time; the callers turn the list back into a byte
        /// array with ToArray(typeof(byte)).
        /// </summary>
        private void appendData(ArrayList array, byte[] data) {
            for (int i = 0; i < data.Length; i++) {
                array.Add(data[i]);
            }
        }
    }
}
