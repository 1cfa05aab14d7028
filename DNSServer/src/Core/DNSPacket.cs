/*
 * Holds one decoded DNS message: the identifier, the header flags split into separate fields, the
 * four section counts, and the parsed questions and answers. CNAMEAnswer adds a record's data
 * length and the target name it points to.
 */
namespace Alnedex.DNS.Server.Core
{
    public class DNSPacket
    {
        public uint ID;
        public Question[] Questions;
        public object[] Answers;
        public object[] Authoritatives;

        public bool IsResponse=true;
        public int OperatorCode=0;

        public bool AuthoritativeAnswers=false;
        public bool Truncation=false;
        public bool RecursionDesired = true;
        public bool RecursionAvailable = true;

        public bool AuthenticatedData = false;
        public bool Checking = false;
        public int ResponseCode = 0;

        public int QuestionsTotal=0;
        public int AnswersTotal=0;
        public int AuthorityTotal=0;
        public int AdditionalTotal=0;

    }

    public class CNAMEAnswer : Answer
    {
        public int DataLength;
        public string FQDN;
    }
}
