// Stands in for Plugin.LocalNotifications and Xamarin.Forms.OpenWhatsApp: what the phone would
// show or open is written to the console.
using System;
using System.Globalization;

namespace Plugin.LocalNotifications
{
    public static class CrossLocalNotifications
    {
        public static LocalNotificationsImplementation Current { get; } = new LocalNotificationsImplementation();
    }

    public class LocalNotificationsImplementation
    {
        public void Show(string title, string body, int id, DateTime notifyTime) =>
            Console.WriteLine("[Notificação] #" + id + " em " + notifyTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + ": " + title + " - " + body);
    }
}

namespace Xamarin.Forms.OpenWhatsApp
{
    public static class Chat
    {
        public static void Open(string number, string message) => Console.WriteLine("[WhatsApp] para " + number + ": " + message);
    }
}
