/*
 * Implements IOpenFeishuHandle as an ABP singleton that calls the Feishu OAuth and open API
 * endpoints through one HttpRestSharp instance, with base URLs and app credentials read from
 * ZalreviaFeishuOptions. User calls follow the OAuth flow: QrCodeUrl sends the user to authorize,
 * GetSingleFeishuUserAccessToken trades the returned code for a token pair, and that pair is used
 * for user info or refreshed for a department search. Contact and messaging calls go through
 * TenantToken instead, which asks for a new tenant access token on every call. The class keeps
 * only readonly fields, so one instance serves every caller.
 */
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Zalrevia.Feishu
{
    public class OpenFeishuHandle : IOpenFeishuHandle,ISingletonDependency
    {
        private readonly HttpRestSharp httpRestSharp;
        /// <summary>
        /// Bound from the "Feishu" configuration section by ZalreviaFeishuApiModule. Value is
        /// shared by every call, so methods must not write to it.
        /// </summary>
        protected IOptions<ZalreviaFeishuOptions> Options { get; }
        public OpenFeishuHandle(IOptions<ZalreviaFeishuOptions> options)
        {
            Options = options;
            httpRestSharp = new HttpRestSharp();
        }
        /// <summary>
        /// Does nothing. ZalreviaFeishuApiModule calls it at startup, which also creates the
        /// singleton at that point.
        /// </summary>
        public void Initialize()
        {

        }

        /// <summary>
        /// Builds the authorize URL from passport_url plus client_id, the escaped redirect_uri,
        /// response_type=code and a state value. Only redirect_uri is escaped; the other values are
        /// inserted as they are. state is a new 32-hex-digit Guid on each call and is not kept by
        /// this class.
        /// </summary>
        public string QrCodeUrl()
        {
            var tokenModel = Options.Value;
            StringBuilder builder = new StringBuilder(tokenModel.passport_url + "/suite/passport/oauth/authorize");
            Dictionary<string, string> dictionary = new Dictionary<string, string>()
            {
                { "client_id", tokenModel.client_id},
                {"redirect_uri", System.Uri.EscapeDataString(tokenModel.redirect_uri)},
                {"response_type","code" },
                {"state", Guid.NewGuid().ToString("N") },
            };
            builder.Append("?" + string.Join("&", dictionary.Select(x => x.Key + "=" + x.Value)));
            return builder.ToString();
        }

        /// <summary>
        /// 获取应用访问令牌
        /// </summary>
        /// <returns></returns>
        public async Task<string> GetSingleFeishuTenantAccessToken()
        {
            var tokenModel = Options.Value;
            // The app credentials go in the JSON body. The response is read as dynamic, and only
            // its tenant_access_token member is returned.
            object body = new
            {
                app_id = tokenModel.client_id,
                app_secret = tokenModel.client_secret
            };
            string url = Options.Value.open_url + "/open-apis/auth/v3/tenant_access_token/internal";
            dynamic res = await httpRestSharp.PostAsync<dynamic>(url, body);
            return (string)res.tenant_access_token;
        }

        /// <summary>
        /// 获取用户访问令牌,通过Code
        /// </summary>
        /// <returns></returns>
        public async Task<OauthFeishuToken> GetSingleFeishuUserAccessToken(string code)
        {
            //请使用 Content-Type: application/x-www-form-urlencoded
            var oauth = new ZalreviaFeishuOptions
            {
                grant_type = Options.Value.grant_type,
                client_id = Options.Value.client_id,
                client_secret = Options.Value.client_secret,
                redirect_uri = Options.Value.redirect_uri
            };
            // The code is set on a new copy of the options rather than on the shared
            // Options.Value, which concurrent calls also read. The whole copy is serialized as the
            // JSON body, so open_url and passport_url are sent along with the OAuth fields.
            oauth.code = code;
            Dictionary<string, string> dictionary = new Dictionary<string, string>()
            {
                {"ContentType","application/x-www-form-urlencoded" },
            };
            string url = Options.Value.passport_url + "/suite/passport/oauth/token";
            var res = await httpRestSharp.PostAsync<OauthFeishuToken>(url, oauth, dictionary);
            return res;
        }

        /// <summary>
        /// 刷新用户访问令牌
        /// </summary>
        /// <param name="refresh_token"></param>
        /// <returns></returns>
        public async Task<OauthFeishuToken> RefreshSingleFeishuUserAccessToken(string refresh_token)
        {
            //请使用 Content-Type: application/x-www-form-urlencoded
            Dictionary<string, string> dictionary = new Dictionary<string, string>()
            {
                {"ContentType","application/x-www-form-urlencoded" },
            };
            object body = new
            {
                grant_type = "refresh_token",
                refresh_token = refresh_token
            };
            string url = Options.Value.passport_url + "/suite/passport/oauth/token";
            var res = await httpRestSharp.PostAsync<OauthFeishuToken>(url, body, dictionary);
            return res;
        }

        /// <summary>
        /// 获取用户信息
        /// </summary>
        /// <returns></returns>
        public async Task<OauthFeishuUserInfo> GetSingleFeishuUserInfo(OauthFeishuToken token)
        {
            // token must not be null. The header value is token_type, a space and access_token,
            // for example "Bearer abc".
            Dictionary<string, string> dictionary = new Dictionary<string, string>()
            {
                {"ContentType","application/x-www-form-urlencoded" },
                {"Authorization",$"{token.token_type} {token.access_token}" }
            };
            string url = Options.Value.passport_url + "/suite/passport/oauth/userinfo";
            var res = await httpRestSharp.GetAsync<OauthFeishuUserInfo>(url, dictionary);
            return res;
        }

        /// <summary>
        /// 搜索部门
        /// </summary>
        /// <returns></returns>
        public async Task<OauthFeishuDepartments> SearchFeishuDepartments(string query, string refresh_token)
        {

            // Each search first refreshes the user token from the caller's refresh_token. The new
            // pair is used only for this request's header and is not returned.
            var token = await RefreshSingleFeishuUserAccessToken(refresh_token);

            Dictionary<string, string> dictionary = new Dictionary<string, string>()
            {
                {"Authorization", $"{token.token_type} {token.access_token}" }
            };
            object body = new
            {
                query = query
            };
            string url = Options.Value.open_url + "/open-apis/contact/v3/departments/search";
            var department = await httpRestSharp.PostAsync<OauthFeishuDepartments>(url, body, dictionary);
            return department;
        }

        /// <summary>
        /// 获取部门组织通过 全局搜索
        /// </summary>
        /// <returns></returns>
        public async Task<OauthFeishuDepartments> GetFeishuDepartments()
        {
            // A null value marks the first page: that page's response object is kept, and each
            // later page's items are appended to its list.
            OauthFeishuDepartments department = default;
            string page_token = null;
            do
            {
                // A fresh tenant token is requested on every page, so a listing of n pages makes n
                // token requests plus n list requests.
                var headers = await TenantToken();
                StringBuilder builder = new StringBuilder();
                // Starts from department 0 with fetch_child=true, 50 per page. For example, 120
                // departments come back as pages of 50, 50 and 20, all merged into the first
                // page's items.
                builder.Append(Options.Value.open_url + "/open-apis/contact/v3/departments/0/children?fetch_child=true&page_size=50");
                if (!string.IsNullOrEmpty(page_token))
                {
                    builder.Append($"&page_token={page_token}");
                }
                string url = builder.ToString();
                var res = await httpRestSharp.GetAsync<OauthFeishuDepartments>(url, headers);
                if (department == null)
                {
                    department = res;
                }
                else
                {
                    department.data.items.AddRange(res.data.items);
                }
                // The loop ends when a page returns a null or empty page_token. Otherwise the
                // token is appended, unescaped, to the next URL.
                page_token = res.data.page_token;
            } while (!string.IsNullOrEmpty(page_token));

            return department;
        }

        /// <summary>
        /// 获取用户通过部门
        /// </summary>
        /// <param name="department_id"></param>
        /// <returns></returns>
        public async Task<OauthFeishuDepartmentUsers> GetFeishuUserByDepartment(string department_id)
        {
            // Uses the same paging as GetFeishuDepartments: the first response is kept, later
            // pages' items are appended to it, and a new tenant token is fetched for each page.
            OauthFeishuDepartmentUsers departmentUser = default;
            string page_token = null;
            do
            {
                var headers = await TenantToken();
                StringBuilder builder = new StringBuilder();
                builder.Append($"{Options.Value.open_url}/open-apis/contact/v3/users/find_by_department?page_size=50&department_id={department_id}");
                if (!string.IsNullOrEmpty(page_token))
                {
                    builder.Append($"&page_token={page_token}");
                }
                string url = builder.ToString();
                var res = await httpRestSharp.GetAsync<OauthFeishuDepartmentUsers>(url, headers);
                if (departmentUser == null)
                {
                    departmentUser = res;
                }
                else
                {
                    departmentUser.data.items.AddRange(res.data.items);
                }
                page_token = res.data.page_token;
            } while (!string.IsNullOrEmpty(page_token));
            return departmentUser;
        }

        /// <summary>
        /// 发送飞书消息,单个控制（在应用能见度外面是无法发送的）
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<FeishuMessage> SendMessage(MessageTemplate input)
        {
            // Messages are sent with the tenant token, not a user token.
            Dictionary<string, string> dictionary = await TenantToken();
            // receive_id_type is fixed to open_id, so input.receive_id must be an open id. input
            // is posted as the JSON body unchanged.
            string url = Options.Value.open_url + "/open-apis/im/v1/messages?receive_id_type=open_id";
            var message = await httpRestSharp.PostAsync<FeishuMessage>(url, input, dictionary);
            return message;
        }

        /// <summary>
        /// 飞书消息加急
        /// </summary>
        /// <returns></returns>
        public async Task<FeishuMessage> UrgentMessage(string messageId, string[] openId, UrgentMethod mode)
        {
            Dictionary<string, string> dictionary = await TenantToken();
            // mode is interpolated by its enum name, so UrgentMethod.urgent_sms produces
            // ".../messages/{messageId}/urgent_sms". The user_id_type=open_id query means openId
            // must hold open ids.
            string url = $"{Options.Value.open_url}/open-apis/im/v1/messages/{messageId}/{mode}?user_id_type=open_id";
            var body = new
            {
                user_id_list = openId
            };
            var message = await httpRestSharp.PatchAsync<FeishuMessage>(url, body, dictionary);
            return message;
        }

        //统一返回飞书token
        private async Task<Dictionary<string, string>> TenantToken()
        {
            // Nothing is cached: each call posts the app credentials for a new tenant token and
            // wraps it in a "Bearer" Authorization header.
            var tenantAccessToken = await GetSingleFeishuTenantAccessToken();
            return new Dictionary<string, string>()
            {
                {"Authorization", "Bearer " + tenantAccessToken }
            };
        }
    }
}
