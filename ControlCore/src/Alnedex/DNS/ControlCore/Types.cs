namespace Alnedex.DNS.ControlCore
{
    /// <summary>
    /// 执行结果状态码
    /// </summary>
    public enum STATECODE
    {
        UNKNOWN,
        SUCCESS,
        MULTI_SUCCESS,
        ERROR,
        PARAM_ERROR,
        CONFLICT,
        SOFT_LIMIT,
        USER_LIMIT,
        PERMISSION_REJECT,
        NOT_LOGIN
    }

    /// <summary>
    /// 域名状态，数值与 domains 集合的 state 字段一致
    /// </summary>
    public enum DOMAIN_STATE
    {
        ENABLED = 1,
        DISABLED = 0,
        ADMIN_DISABLE = -1
    }

    /// <summary>
    /// 记录状态；记录以小写名称保存，DNS 服务器只回答 "ok" 的记录
    /// </summary>
    public enum RECORD_STATE_TYPE
    {
        UNDEFINED,
        OK,
        DISABLED
    }

    public enum RECORD_ACTION
    {
    }

    public enum MONITOR_TYPE
    {
        UNDEFINE
    }
}
