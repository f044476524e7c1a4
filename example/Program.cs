/*
 * Boots the app on the Android and MAUI stubs at SDK 34 and prints the login page's WebView URL.
 * It then reads console lines such as "tap 5" or "dismiss 5" and raises that action on that
 * notification id.
 */
using Alumni;
using Android.OS;
using Android.Runtime;
using Microsoft.Maui.Controls;
using Plugin.LocalNotification;

Build.VERSION.SdkInt = 34;
new MainApplication(IntPtr.Zero, JniHandleOwnership.DoNotTransfer).OnCreate();
new MainActivity().PerformCreate(null);
var page = (ContentPage)Shell.Current.CurrentPage;
Console.WriteLine("WebView: " + ((UrlWebViewSource)((WebView)page.Content).Source).Url);
while (Console.ReadLine() is string line)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 2 && int.TryParse(words[1], out var id))
    {
        if (words[0] == "tap") LocalNotificationCenter.Current.Tap(id);
        if (words[0] == "dismiss") LocalNotificationCenter.Current.Dismiss(id);
    }
}
