/*
 * Holds fixed permission thresholds as static fields and, in SoftLimit, lookup tables that map an
 * authorization grade to the maximum number of users, domains and DNS records. Grades run from -1
 * to 4, and each table rises with the grade. The methods only return numbers and enforce nothing
 * themselves.
 */
using Alnedex.DNS.ControlCore;

namespace Alnedex.DNS.Web
{
    /// <summary>
    /// 权限列表
    /// </summary>
    public class PermissionList
    {
        /// <summary>
        /// 构造权限列表
        /// </summary>
        public PermissionList()
        {
        }

        /// <summary>
        /// 记录级URL重定向记录的用户等级最小值
        /// </summary>
        public static int PermissionOfUrlRecord = 3;
        /// <summary>
        /// 域名服务器监视启用最小等级
        /// </summary>
        public static int PermissionOfMonitoring = 5;

        /// <summary>
        /// 软限制类
        /// </summary>
        public class SoftLimit
        {
            /// <summary>
            /// 获取给定授权等级的用户数量限制
            /// </summary>
            /// <param name="level">授权等级</param>
            /// <returns>用户数量限制</returns>
            public static int GetLimitUserQuantity(int level)
            {
                // For example, grade 2 allows 1000 users and grade 4 allows 100000000; every value
                // fits in an int.
                switch (level)
                {
                    case -1:
                        return 1;
                    case 0:
                        return 5;
                    case 1:
                        return 10;
                    case 2:
                        return 1000;
                    case 3:
                        return 1000000;
                    case 4:
                        return 100000000;
                    default:
                        // Any grade outside -1 to 4, including 5 or higher, gets 1, which is at or
                        // below the -1 tier in every table.
                        return 1;
                }
            }
            /// <summary>
            /// 获取给定授权等级的域名数量限制
            /// </summary>
            /// <param name="level">授权等级</param>
            /// <returns>域名数量限制</returns>
            public static int GetLimitDomainQuantity(int level)
            {
                // Uses the same grade scale as the user table: for example, grade 0 allows 20
                // domains and grade 1 allows 50.
                switch (level)
                {
                    case -1:
                        return 5;
                    case 0:
                        return 20;
                    case 1:
                        return 50;
                    case 2:
                        return 50000;
                    case 3:
                        return 5000000;
                    case 4:
                        return 100000000;
                    default:
                        return 1;
                }
            }
            /// <summary>
            /// 获取给定授权等级的DNS解析记录数量限制
            /// </summary>
            /// <param name="level">授权等级</param>
            /// <returns>DNS解析记录数量限制</returns>
            public static int GetLimitRecordQuantity(int level)
            {
                // Record limits climb fastest at the low end: grade 0 allows 100 records, and
                // grade 1 allows 10000.
                switch (level)
                {
                    case -1:
                        return 50;
                    case 0:
                        return 100;
                    case 1:
                        return 10000;
                    case 2:
                        return 1000000;
                    case 3:
                        return 10000000;
                    case 4:
                        return 100000000;
                    default:
                        return 1;
                }
            }
        }
    }
}
