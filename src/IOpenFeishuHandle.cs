using System.Threading.Tasks;

namespace Zalrevia.Feishu
{
    /// <summary>
    /// Entry point for the Feishu open API. Every tenant-token call fetches a fresh token, because
    /// nothing is cached.
    /// </summary>
    public interface IOpenFeishuHandle
    {
        /// <summary>
        /// Called once by ZalreviaFeishuApiModule when the application starts.
        /// </summary>
        void Initialize();

        /// <summary>
        /// 生成飞书登录url
        /// </summary>
        /// <returns></returns>
        string QrCodeUrl();

        /// <summary>
        /// 获取应用访问令牌
        /// </summary>
        /// <returns></returns>
        Task<string> GetSingleFeishuTenantAccessToken();

        /// <summary>
        /// 获取用户访问令牌,通过Code
        /// </summary>
        /// <returns></returns>
        Task<OauthFeishuToken> GetSingleFeishuUserAccessToken(string code);

        /// <summary>
        /// 刷新用户访问令牌
        /// </summary>
        /// <param name="refresh_token"></param>
        /// <returns></returns>
        Task<OauthFeishuToken> RefreshSingleFeishuUserAccessToken(string refresh_token);

        /// <summary>
        /// 获取用户信息
        /// </summary>
        /// <returns></returns>
        Task<OauthFeishuUserInfo> GetSingleFeishuUserInfo(OauthFeishuToken token);

        /// <summary>
        /// 搜索部门
        /// </summary>
        /// <returns></returns>
        Task<OauthFeishuDepartments> SearchFeishuDepartments(string query, string refresh_token);

        /// <summary>
        /// 获取部门组织
        /// </summary>
        /// <returns></returns>
        Task<OauthFeishuDepartments> GetFeishuDepartments();

        /// <summary>
        /// 获取用户通过部门
        /// </summary>
        /// <param name="department_id"></param>
        /// <returns></returns>
        Task<OauthFeishuDepartmentUsers> GetFeishuUserByDepartment(string department_id);

        /// <summary>
        /// 发送飞书消息,单个控制（在应用能见度外面是无法发送的）
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        Task<FeishuMessage> SendMessage(MessageTemplate input);

        /// <summary>
        /// 飞书加急消息
        /// </summary>
        /// <returns></returns>
        Task<FeishuMessage> UrgentMessage(string messageId, string[] openId, UrgentMethod mode);
    }
    /// <summary>
    /// Member names are written into the request path as is, so renaming one changes the endpoint
    /// called.
    /// </summary>
    public enum UrgentMethod
    {
        urgent_app,
        urgent_sms,
        urgent_phone
    }
}
