/// <summary>
/// Names DNS record type codes, and in DNS_CLASS the record class codes, so packet fields can be
/// read and set as enum values; DNS_TYPE is declared outside any namespace, unlike DNS_CLASS.
/// </summary>
public enum DNS_TYPE
{
    /// <summary>
    /// Lies outside the unsigned 16-bit range of wire type codes.
    /// </summary>
    TYPE_URL = -2,
    /// <summary>
    /// Zero is the default of an unset DNS_TYPE field.
    /// </summary>
    TYPE_UNDEFINED = 0,
    TYPE_A = 1,
    TYPE_NS = 2,
    TYPE_MD = 3,
    TYPE_MF = 4,
    TYPE_CNAME = 5,
    TYPE_SOA = 6,
    TYPE_MB = 7,
    TYPE_MG = 8,
    TYPE_MR = 9,
    TYPE_NULL = 10,
    TYPE_WKS = 11,
    TYPE_PTR = 12,
    TYPE_HINFO = 13,
    TYPE_MINFO = 14,
    TYPE_MX = 15,
    TYPE_TXT = 16,
    TYPE_RP = 17,
    TYPE_AFSDB = 18,
    TYPE_X25 = 19,
    TYPE_ISDN = 20,
    TYPE_RT = 21,
    TYPE_NSAP = 22,
    TYPE_SIG = 24,
    TYPE_KEY = 25,
    TYPE_PX = 26,
    TYPE_AAAA = 28,
    TYPE_LOC = 29,
    TYPE_NXT = 30,
    TYPE_SRV = 33,
    TYPE_NAPTR = 35,
    TYPE_KX = 36,
    TYPE_CERT = 37,
    TYPE_A6 = 38,
    TYPE_DNAME = 39,
    TYPE_OPT = 41,
    TYPE_APL = 42,
    TYPE_DS = 43,
    TYPE_SSHFP = 44,
    TYPE_IPSECKEY = 45,
    TYPE_RRSIG = 46,
    TYPE_NSEC = 47,
    TYPE_DNSKEY = 48,
    TYPE_DHCID = 49,
    TYPE_NSEC3 = 50,
    TYPE_NSEC3PARAM = 51,
    TYPE_SPF = 99,
    TYPE_TSIG = 250,
    TYPE_IXFR = 251,
    TYPE_AXFR = 252,
    TYPE_MAILB = 253,
    TYPE_MAILA = 254,
    TYPE_ANY = 255,
    TYPE_DLV = 32769
}

namespace Alnedex.DNS.Server.Core
{
    public enum DNS_CLASS
    {
        CLASS_IN = 0x0001,
        /// <summary>
        /// Numbered implicitly from CLASS_IN: CS is 2, CH is 3, HS is 4.
        /// </summary>
        CLASS_CS,
        CLASS_CH,
        CLASS_HS,
        CLASS_NONE = 0x00FE,
        CLASS_ANY = 0x00FF
    }
}
