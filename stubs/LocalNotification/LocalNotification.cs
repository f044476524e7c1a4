// Stand-in for Plugin.LocalNotification: the phone's notification tray, which keeps, prints, and lets the user tap or dismiss notifications.
using System.Collections.Concurrent;
using Microsoft.Maui.Hosting;
using Plugin.LocalNotification.AndroidOption;
using Plugin.LocalNotification.EventArgs;

namespace Plugin.LocalNotification
{
    public class LocalNotificationCenter
    {
        public static LocalNotificationCenter Current { get; } = new();

        public readonly ConcurrentDictionary<int, NotificationRequest> Shown = new();

        public event Action<NotificationActionEventArgs>? NotificationActionTapped;

        public void Show(NotificationRequest request)
        {
            Shown[request.NotificationId] = request;
            Console.WriteLine($"Notification {request.NotificationId}: {request.Title} | {request.Description} | {request.Subtitle}");
        }

        public void Cancel(params int[] ids)
        {
            foreach (var id in ids)
                if (Shown.TryRemove(id, out _))
                    Console.WriteLine($"Notification {id} cancelled");
        }

        public void Tap(int id) => Raise(id, NotificationActionEventArgs.TapActionId);

        public void Dismiss(int id) => Raise(id, NotificationActionEventArgs.DismissedActionId);

        /// <summary>
        /// Taps and dismissals here come only from Tap and Dismiss calls, not from a user, and an
        /// id missing from Shown raises nothing.
        /// </summary>
        private void Raise(int id, int actionId)
        {
            if (Shown.TryGetValue(id, out var request))
                NotificationActionTapped?.Invoke(new NotificationActionEventArgs { ActionId = actionId, Request = request });
        }
    }

    public class NotificationRequest
    {
        public int NotificationId { get; set; }
        public string? Title { get; set; }
        public string? Description { get; set; }
        public string? Subtitle { get; set; }
        public int BadgeNumber { get; set; }
        public AndroidOptions Android { get; } = new();
    }

    public static class LocalNotificationExtensions
    {
        /// <summary>
        /// Returns the builder unchanged; the real plugin's method sets the plugin up in the app
        /// builder.
        /// </summary>
        public static MauiAppBuilder UseLocalNotification(this MauiAppBuilder builder) => builder;
    }
}

namespace Plugin.LocalNotification.AndroidOption
{
    public enum AndroidVisibilityType { Public }

    public class AndroidOptions
    {
        public string? ChannelId { get; set; }
        public bool LaunchAppWhenTapped { get; set; }
        public long[]? VibrationPattern { get; set; }
        public AndroidVisibilityType VisibilityType { get; set; }
    }
}

namespace Plugin.LocalNotification.EventArgs
{
    public class NotificationActionEventArgs
    {
        public const int DismissedActionId = 1000000;
        public const int TapActionId = 2000000;

        public int ActionId { get; set; }
        public NotificationRequest Request { get; set; } = new();
    }
}
