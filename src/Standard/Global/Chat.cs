/*
 * A chat member's online state, and the sender and text of a direct chat message.
 */
namespace valmetra.Standard.Global.Chat
{
    public enum ChatOnlineState
    {
        OFFLINE,
        ONLINE
    }

    public interface IChatMessage
    {
        int FromBenutzerCode { get; }
        string Text { get; }
    }

    public class ChatMessage : IChatMessage
    {
        public int FromBenutzerCode { get; set; }
        public string Text { get; set; }
    }
}
