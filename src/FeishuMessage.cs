/*
 * Binds the response envelope that SendMessage and UrgentMessage return: code and msg report the
 * outcome, and data describes the message.
 */
namespace Zalrevia.Feishu
{
    public class FeishuMessage
    {
        /// <summary>
        /// HttpRestSharp returns non-OK responses that carry a body, so code and msg are where a
        /// failed send shows up.
        /// </summary>
        public int code { get; set; }
        public Data data { get; set; }
        public string msg { get; set; }
        public class Body
        {
            public string content { get; set; }
        }
        public class Sender
        {
            public string id { get; set; }
            public string id_type { get; set; }
            public string sender_type { get; set; }
            public string tenant_key { get; set; }
        }
        public class Data
        {
            public Body body { get; set; }
            public string chat_id { get; set; }
            public string create_time { get; set; }
            public string deleted { get; set; }
            public string message_id { get; set; }
            public string msg_type { get; set; }
            public Sender sender { get; set; }
            public string update_time { get; set; }
            public string updated { get; set; }
            /// <summary>
            /// Lists the user ids that the service reports as invalid for the request.
            /// </summary>
            public string[] invalid_user_id_list { get; set; }
        }
    }
}
