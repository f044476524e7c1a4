using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Android;
using Android.OS;
using Android.Runtime;
using AndroidX.Core.App;
using Microsoft.Data.Sqlite;
using Microsoft.Maui.Controls;
using Plugin.LocalNotification;
using Xunit;

namespace Alumni.Tests;

public class AppTests
{
    private static readonly LocalNotificationCenter Tray = LocalNotificationCenter.Current;
    private readonly string db = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");

    public AppTests() => Tray.Cancel(Tray.Shown.Keys.ToArray());

    private static string Start()
    {
        new MainApplication(IntPtr.Zero, JniHandleOwnership.DoNotTransfer).OnCreate();
        new MainActivity().PerformCreate(null);
        return ((UrlWebViewSource)((WebView)((ContentPage)Shell.Current.CurrentPage).Content).Source).Url;
    }

    private static int Database()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Environment.SetEnvironmentVariable("ALUMNI_CONNECTION_STRING", $"Server=127.0.0.1,{port};Database=alumni;User Id=sa;Password=x;Encrypt=false");
        return port;
    }

    private void Serve(int port)
    {
        // The entry point loops forever accepting clients, so it runs on a background task with
        // args [port, db], and the assert waits up to 10 s for a connection to succeed.
        Task.Run(() => Assembly.Load("SqlServer").EntryPoint!.Invoke(null, [new[] { port.ToString(), db }]));
        Assert.True(Until(() =>
        {
            try { new TcpClient("127.0.0.1", port).Dispose(); return true; } catch (SocketException) { return false; }
        }, 10));
    }

    private void Login(string memberId, bool administrator)
    {
        var port = Database();
        Serve(port);
        // The token follows "token=" in the login URL, and a user_logged row for it stands in for
        // signing in as that member.
        var token = Start().Split("token=")[1];
        Sql("INSERT INTO user_logged VALUES ($0, $1, $2)", token, memberId, administrator);
    }

    private void Sql(string sql, params object[] values)
    {
        using var connection = new SqliteConnection("Data Source=" + db);
        connection.Open();
        using var command = new SqliteCommand(sql, connection);
        for (var i = 0; i < values.Length; i++)
            command.Parameters.AddWithValue("$" + i, values[i]);
        command.ExecuteNonQuery();
    }

    private static bool Until(Func<bool> condition, int seconds) => SpinWait.SpinUntil(condition, seconds * 1000);

    [Fact]
    public void StartShowsLoginPageWithNewTokenAndAsksForNotificationsFromSdk33()
    {
        // At SDK 32 nothing is requested. At SDK 33 POST_NOTIFICATIONS is asked for, and each
        // start issues a different 16-digit token.
        Build.VERSION.SdkInt = 32;
        var first = Start();
        Assert.Empty(ActivityCompat.Requested);
        Build.VERSION.SdkInt = 33;
        var second = Start();
        Assert.Matches(@"^https://events\.example/Login\.aspx\?token=\d{16}$", second);
        Assert.NotEqual(first, second);
        Assert.Equal([Manifest.Permission.PostNotifications], ActivityCompat.Requested);
    }

    [Fact]
    public void AdministratorGetsOneNoticeForAllUnreadMessagesCancelledAtNone()
    {
        Login("A1", true);
        for (var i = 0; i < 3; i++)
            Sql("INSERT INTO messages (memberid, membername, message) VALUES ('M9', 'Bea', 'Hi')");
        Sql("INSERT INTO messages (memberid, membername, message, readstatus) VALUES ('M9', 'Bea', 'Old', 1)");
        // Only the three rows inserted without readstatus count, and they share one notice. The
        // row with readstatus 1 is left out.
        Assert.True(Until(() => Tray.Shown.Values.Any(r => r.Description == "You have 3 new messages" && r.Subtitle == "3 Messages"), 10));
        Assert.Single(Tray.Shown);
        Sql("UPDATE messages SET readstatus = 1");
        Assert.True(Until(() => Tray.Shown.IsEmpty, 20));
    }

    [Fact]
    public void MemberGetsOneNoticePerUnviewedMessageOnceEvenWhenCountRepeats()
    {
        Login("M2", false);
        Sql("INSERT INTO messages (memberid, membername, message, msg_view) VALUES ('M3', 'Cy', 'Not yours', 0), ('M2', 'Dee', 'Seen', 1), ('M2', 'Ann', 'Hello', 0), ('M2', 'Ben', NULL, 0)");
        // Only M2's rows with msg_view 0 count, giving notices for Ann and Ben, and Ben's NULL
        // message shows as "New message".
        Assert.True(Until(() => Tray.Shown.Count == 2, 10));
        Assert.Equal(["Hello | From Ann", "New message | From Ben"], Tray.Shown.Values.Select(r => r.Description + " | " + r.Subtitle).Order());
        Sql("INSERT INTO messages (memberid, membername, message) VALUES ('M2', 'Cy', 'More')");
        Assert.True(Until(() => Tray.Shown.Values.Any(r => r.Description == "More"), 20));
        Assert.Equal(3, Tray.Shown.Count);
        Sql("UPDATE messages SET msg_view = 1");
        Thread.Sleep(17000);
        // After 17 s with nothing unviewed, three new messages bring the count back to 3. Six
        // notices means they join the three still in the tray.
        Sql("INSERT INTO messages (memberid, membername, message) VALUES ('M2', 'Di', 'A'), ('M2', 'Di', 'B'), ('M2', 'Di', 'C')");
        Assert.True(Until(() => Tray.Shown.Count == 6, 20));
    }

    [Fact]
    public void TappedOrDismissedNoticeIsCancelledAndShownAgainAtNextPoll()
    {
        Login("A1", true);
        Sql("INSERT INTO messages (memberid, membername, message) VALUES ('M9', 'Bea', 'Hi')");
        Assert.True(Until(() => Tray.Shown.Count == 1, 10));
        var id = Tray.Shown.Keys.Single();
        // Tap raises the event on this thread, so the notice is cancelled before Assert.Empty. The
        // message stays unread, so a later poll shows the same id again.
        Tray.Tap(id);
        Assert.Empty(Tray.Shown);
        Assert.True(Until(() => Tray.Shown.ContainsKey(id), 20));
        Tray.Dismiss(id);
        Assert.Empty(Tray.Shown);
    }

    [Fact]
    public void UnreachableDatabaseShowsNothingAndPollingGoesOn()
    {
        var port = Database();
        var token = Start().Split("token=")[1];
        // Nothing listens on the port yet, so 7 s of polls show nothing. A notice after the server
        // starts shows that polling went on.
        Thread.Sleep(7000);
        Assert.Empty(Tray.Shown);
        Serve(port);
        Sql("INSERT INTO user_logged VALUES ($0, 'A1', 1)", token);
        Sql("INSERT INTO messages (memberid, membername, message) VALUES ('M9', 'Bea', 'Hi')");
        Assert.True(Until(() => Tray.Shown.Count == 1, 20));
    }
}
