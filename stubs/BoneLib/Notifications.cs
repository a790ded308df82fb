// Stand-in for BoneLib (not the real library): Notifications, each one printed as "[Notify] title: message".
using System;

namespace BoneLib.Notifications
{
    public enum NotificationType { Warning }

    public class NotificationText
    {
        public string Text;
        public static implicit operator NotificationText(string text) => new NotificationText { Text = text };
    }

    public class Notification
    {
        public NotificationText Title, Message;
        public NotificationType Type;
        public float PopupLength;
        public bool ShowTitleOnPopup;
    }

    public static class Notifier
    {
        public static void Send(Notification notification) => Console.WriteLine("[Notify] " + notification.Title?.Text + ": " + notification.Message?.Text);
    }
}
