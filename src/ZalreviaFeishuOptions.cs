/*
 * Settings bound from the "Feishu" configuration section. open_url and passport_url have defaults,
 * while code is set only on the per-request copy made in GetSingleFeishuUserAccessToken.
 */
namespace Zalrevia.Feishu
{
    public class ZalreviaFeishuOptions
    {
        public string grant_type { get; set; }
        public string client_id { get; set; }
        public string client_secret { get; set; }
        public string code { get; set; }
        public string redirect_uri { get; set; }
        public string open_url { get; set; } = "https://open.feishu.cn";
        public string passport_url { get; set; } = "https://passport.feishu.cn";
    }
}
