/*
 * Push notifications for inbox changes, raised between Start and Stop.
 */
namespace ZaltaTro.Core.Inbox;

public interface IInboxStreamClient
{
    event Action<int>? UnreadCountChanged;
    event Action? NewMessageReceived;
    void Start();
    void Stop();
}
