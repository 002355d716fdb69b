/*
 * Profile returned by the OAuth userinfo endpoint. Unlike the other user models, mobile has no
 * setter logic, so a "+86" prefix is kept.
 */
namespace Zalrevia.Feishu 
{
    public class OauthFeishuUserInfo
    {
            public string sub { get; set; }
            public string picture { get; set; }
            public string name { get; set; }
            public string en_name { get; set; }
            public string tenant_key { get; set; }
            public string avatar_url { get; set; }
            public string avatar_thumb { get; set; }
            public string avatar_middle { get; set; }
            public string avatar_big { get; set; }
            public string open_id { get; set; }
            public string union_id { get; set; }
            public string mobile { get; set; }
    }
}
