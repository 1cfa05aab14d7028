/*
 * Manages a product license that is kept as one document in the MongoDB license collection and
 * exposed through static properties. inputLicense decrypts a locally supplied serial, asks a
 * remote licensing endpoint for a license, checks it and stores it with write. ReadLicense later
 * loads the stored document and re-checks it through validateLicense. It then either copies the
 * product name, version and limit level into the static properties, or falls back to unlicensed
 * defaults and deletes the stored document. Both checks split Key into two base64 parts, which
 * must decrypt with the stored public key to the document's GUID and limit level.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using Alnedex.DNS.ControlCore.Data;
using Alnedex.Security;
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Xml;

namespace Alnedex.DNS.ControlCore
{
    public class License
    {
        /// <summary>
        /// Static backing fields, so there is one license state shared by every caller.
        /// </summary>
        static string _SoftName;
        static string _VersionName;
        static int _LimitLevel;
        static bool _LicenseValidation;
        static BsonDocument _LicenseDocument;
        public static string SoftName { get => _SoftName; private set => _SoftName = value; }
        public static string VersionName { get => _VersionName; private set => _VersionName = value; }
        public static int LimitLevel { get => _LimitLevel; private set => _LimitLevel = value; }
        public static bool LicenseValidation { get => _LicenseValidation; private set => _LicenseValidation = value; }
        public static BsonDocument LicenseDocument { get => _LicenseDocument; private set => _LicenseDocument = value; }


        /// <summary>
        /// Creating an instance resets the shared static LimitLevel and LicenseValidation, but not
        /// the names or the document.
        /// </summary>
        public License()
        {
            LimitLevel = -1;
            LicenseValidation = false;
        }

        /// <summary>
        /// 读取授权。
        /// </summary>
        /// <returns></returns>
        public static bool ReadLicense()
        {
            try
            {
                // Reset first, so a thrown exception leaves the state reporting no license with
                // limit level -1; SoftName and VersionName keep their earlier values in that case.
                LimitLevel = -1;
                LicenseValidation = false;

                using (Mongo mongo = new Mongo())
                {
                    MongoCollection collection = mongo.GetDatabase().GetCollection("license");
                    //document 可以存储正确的授权或者无效的授权，如果授权都无效，全部标识项就是未授权，不允许删除已授权的授权信息。
                    LicenseDocument = collection.FindOneAs<BsonDocument>();
                    if (LicenseDocument != null)
                    {
                        // validateLicense opens a second connection and reads the collection
                        // again, rather than using the document just loaded.
                        LicenseValidation = validateLicense();
                        if (LicenseValidation)
                        {
                            SoftName = LicenseDocument["ProductName"].ToString();
                            VersionName = LicenseDocument["VersionName"].ToString();
                            // LimitLevel is stored as a string; a value that is not numeric makes
                            // int.Parse throw, and the catch block returns false.
                            LimitLevel = int.Parse(LicenseDocument["LimitLevel"].ToString());

                            return true;
                        }
                        else
                        {
                            SoftName = "曲奇智能DNS解析系统";
                            VersionName = "未授权注册";
                            LimitLevel = -1;
                            LicenseValidation = false;
                            // A stored license that fails validation is deleted, so the next
                            // ReadLicense takes the branch for no document.
                            removeLicense();

                            return false;
                        }
                    }
                    //正常情况下
                    else
                    {
                        SoftName = "曲奇智能DNS解析系统";
                        VersionName = "未授权注册";
                        LimitLevel = -1;
                        LicenseValidation = false;

                        return false;
                    }
                }
            }
            catch
            {
                // Any exception, including connection failures and parse errors, is reported as
                // false.
                return false;
            }
        }

        /// <summary>
        /// 输入授权。
        /// </summary>
        /// <param name="sn"></param>
        /// <returns></returns>
        public static bool inputLicense(string sn)
        {
            try
            {
                //解密本地授权到XML。
                using (CSEncrypt se = new CSEncrypt())
                {
                    // The serial is replaced by its decrypted text, which must be XML containing
                    // Info/Guid and Info/PublicKey.
                    sn = se.Decrypt(sn);
                }
                XmlDocument xmldoc = new XmlDocument();
                // A null resolver stops the XML parser from fetching external resources.
                xmldoc.XmlResolver = null;
                xmldoc.LoadXml(sn);
                //提取本地授权的nodes
                string Guid = xmldoc["Info"]["Guid"].InnerText;
                string PublicKey = xmldoc["Info"]["PublicKey"].InnerText;
                string requestVerCodeStr = "getkey";
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PublicKey);
                    byte[] verCodeBytes = Encoding.UTF8.GetBytes(requestVerCodeStr);
                    // Encrypts a fixed request word with the supplied public key; false selects
                    // PKCS#1 v1.5 padding instead of OAEP.
                    verCodeBytes = rsa.Encrypt(verCodeBytes, false);
                    requestVerCodeStr = Convert.ToBase64String(verCodeBytes);
                }
                // Base64 output can contain +, / and =, which must be escaped before going into
                // the query string.
                requestVerCodeStr = HttpUtility.UrlEncode(requestVerCodeStr);
                string responseStr = null;
                using (WebClient wc = new WebClient())
                {
                    wc.Encoding = Encoding.UTF8;
                    // Sends the GUID from the serial and the encrypted request word to the remote
                    // endpoint; network errors are caught below and give false.
                    responseStr = wc.DownloadString("https://licensing.example/system/API.ashx?action=activationsoftlicense&guid=" + Guid + "&data=" + requestVerCodeStr);
                }
                //返回#开头为出错。
                if (responseStr[0] == char.Parse("#"))
                {
                    // An empty response makes the index check above throw, which also ends in
                    // false.
                    return false;
                }
                //加载返回的授权xml文件。
                xmldoc.LoadXml(responseStr);
                //提取返回结果的nodes
                XmlNode node = xmldoc["Info"];
                // The response is loaded into the same XmlDocument; any missing element makes its
                // indexer return null and InnerText throw, which ends in false.
                string responseGuid = node["Guid"].InnerText;
                string responseUsername = node["Username"].InnerText;
                string responseProductName = node["ProductName"].InnerText;
                string responseVersionName = node["VersionName"].InnerText;
                string responseLimitLevel = node["LimitLevel"].InnerText;
                string responsePublicKey = node["PublicKey"].InnerText;
                string responseKey = node["Key"].InnerText;
                string responseUseEndDate = node["UseEndDate"].InnerText;
                string responseSupportEndDate = node["SupportEndDate"].InnerText;
                //检查获得客户端的实际GUID和授权码。
                bool validation = check(responsePublicKey, responseKey, responseGuid, responseLimitLevel);
                //添加授权文件到数据库。
                BsonDocument doc = new BsonDocument();
                // The document is stored even when check fails; the returned flag carries the
                // result, and a later ReadLicense deletes a stored license that does not validate.
                doc.Add("Guid", responseGuid);
                doc.Add("Username", responseUsername);
                doc.Add("ProductName", responseProductName);
                doc.Add("VersionName", responseVersionName);
                doc.Add("LimitLevel", responseLimitLevel);
                doc.Add("PublicKey", responsePublicKey);
                doc.Add("Key", responseKey);
                doc.Add("UseEndDate", responseUseEndDate);
                doc.Add("SupportEndDate", responseSupportEndDate);
                // Upserts over the first existing license document instead of adding another one.
                write(doc);
                return validation;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 检查加密后的授权字符串合法性。
        /// </summary>
        /// <param name="publicKey"></param>
        /// <param name="key"></param>
        /// <param name="guid"></param>
        /// <param name="limitLevel"></param>
        /// <returns></returns>
        public static bool check(string publicKey, string key, string guid, string limitLevel)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                // Key must have exactly two parts around $$: for example "AAA$$BBB" gives the
                // encrypted GUID and the encrypted limit level, while "A$$B$$C" gives three parts
                // and fails.
                string[] keySPL = key.Split(new string[] { "$$" }, StringSplitOptions.None);
                if (keySPL.Length != 2) return false;
                rsa.FromXmlString(publicKey);
                // Only the public parameters are exported and passed to RSAPrivateKeyCrypto, whose
                // Decrypt recovers each part.
                RSAPrivateKeyCrypto rsaCrypto = new RSAPrivateKeyCrypto(rsa.ExportParameters(false));

                // Invalid base64 throws FormatException, which check does not catch.
                byte[] guidBytes = Convert.FromBase64String(keySPL[0]);
                byte[] guidby = rsaCrypto.Decrypt(guidBytes);
                string guidStr = Encoding.UTF8.GetString(guidby);
                // The GUIDs are compared without regard to case.
                if (guid.ToLower() != guidStr.ToLower()) return false;

                byte[] limitBytes = rsaCrypto.Decrypt(Convert.FromBase64String(keySPL[1]));
                string limitStr = Encoding.UTF8.GetString(limitBytes);
                // The limit level must match as an exact string, so "10" and "010" do not match.
                if (limitLevel != limitStr) return false;

                return true;
            }
        }

        /// <summary>
        /// 写入授权文件。
        /// </summary>
        /// <param name="document"></param>
        public static void write(BsonDocument document)
        {
            using (Mongo mongo = new Mongo())
            {
                MongoCollection collection = mongo.GetDatabase().GetCollection("license");
                QueryDocument where = new QueryDocument();
                UpdateDocument update = new UpdateDocument("$set", document);
                // The empty filter with Upsert merges the fields into the first license document,
                // or creates it; fields not present in document keep their old values.
                collection.Update(where, update, UpdateFlags.Upsert, SafeMode.True);
            }
        }

        /// <summary>
        /// 验证授权文件。
        /// </summary>
        /// <returns></returns>
        public static bool validateLicense()
        {
            using (Mongo mongo = new Mongo())
            {
                MongoCollection collection = mongo.GetDatabase().GetCollection("license");
                // Validates the first stored document, which is the same one ReadLicense loads.
                BsonDocument document = collection.FindOneAs<BsonDocument>();
                if (document != null)
                {
                    using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                    {
                        // A missing Key or PublicKey field makes the BsonDocument indexer throw;
                        // exceptions are not caught here and reach the caller.
                        string _key = document["Key"].ToString();
                        string[] keySPL = _key.Split(new string[] { "$$" }, StringSplitOptions.None);

                        if (keySPL.Length != 2) return false;
                        rsa.FromXmlString(document["PublicKey"].ToString());
                        RSAPrivateKeyCrypto rsaCrypto = new RSAPrivateKeyCrypto(rsa.ExportParameters(false));

                        byte[] guidBytes = Convert.FromBase64String(keySPL[0]);
                        byte[] guidby = rsaCrypto.Decrypt(guidBytes);
                        string guidStr = Encoding.UTF8.GetString(guidby);

                        // Applies the same rules as check to the stored fields: a case-insensitive
                        // GUID and an exact limit-level string.
                        if (document["Guid"].ToString().ToLower() != guidStr.ToLower()) return false;

                        byte[] limitBytes = rsaCrypto.Decrypt(Convert.FromBase64String(keySPL[1]));
                        string limitStr = Encoding.UTF8.GetString(limitBytes);

                        if (document["LimitLevel"].ToString() != limitStr) return false;
                        return true;
                    }
                }
                else
                    return false;
            }
        }
        /// <summary>
        /// 移除授权文件。
        /// </summary>
        public static bool removeLicense()
        {
            using (Mongo mongo = new Mongo())
            {
                MongoCollection collection = mongo.GetDatabase().GetCollection("license");
                QueryDocument query = new QueryDocument();
                // The empty query removes every license document; the result is true if at least
                // one existed.
                SafeModeResult smr = collection.Remove(query, SafeMode.True);

                return smr.DocumentsAffected != 0;
            }
        }
    }
}
