// Stands in for BoneLib's Notifications: a popup (Notification: title, message, how long it shows,
// whether the title shows) sent with Notifier.Send. Instead of a popup in the headset, every
// notification sent is handed to the Notifier.Sent event, for the host to show as a line.
using System;

namespace BoneLib.Notifications
{
    public class NotificationText
    {
        public NotificationText(string text)
        {
            Text = text;
        }

        public string Text { get; set; }

        public static implicit operator NotificationText(string text) => new NotificationText(text);

        public override string ToString() => Text;
    }

    public class Notification
    {
        public NotificationText Title { get; set; } = "";
        public NotificationText Message { get; set; } = "";
        public float PopupLength { get; set; } = 2f;
        public bool ShowTitleOnPopup { get; set; }
    }

    public static class Notifier
    {
        public static event Action<Notification>? Sent;

        public static void Send(Notification notification) => Sent?.Invoke(notification);
    }
}
