/*
 * Request body for SendMessage; receive_id must be an open id.
 */
namespace Zalrevia.Feishu
{
    public class MessageTemplate
    {
        public string receive_id { get; set; }
        public string content { get; set; }
        public string msg_type { get; set; }
    }
}
