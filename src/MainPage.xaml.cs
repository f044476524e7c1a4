using Plugin.LocalNotification;
using Plugin.LocalNotification.EventArgs;
using System.Data;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.SqlClient;   // <-- Only Microsoft version

namespace Alumni
{
    public partial class MainPage : ContentPage
    {
        private System.Threading.Timer? timerNotification;

        private string token = "";
        /// <summary>
        /// The consolidated admin notification uses an id in 101–199, since the upper bound is
        /// exclusive. Member notifications use 200 plus the message id, so the two ranges stay
        /// apart for non-negative ids.
        /// </summary>
        private readonly int notificationId = new Random().Next(101, 200);
        /// <summary>
        /// Last unread count notified to an admin. Only a change in the count triggers a new
        /// notification.
        /// </summary>
        private int msgCnt = 0;
        /// <summary>
        /// Last unviewed-row count notified to a member.
        /// </summary>
        private int msgCntr = 0;
        public MainPage()
        {
            InitializeComponent();
            // The same token goes to the login page and to the user_logged lookup. Both must use
            // this value, so it is created once per page.
            token = Create16DigitString();
            string url = "https://events.example/Login.aspx?token=" + token;
            var webView = new WebView
            {
                Source = url
            };
            content.Content = webView; // “content” defined in XAML
            webView.Reload();
            LocalNotificationCenter.Current.NotificationActionTapped += Current_NotificationActionTapped;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // OnAppearing runs each time the page is shown, and the null check keeps it to one
            // timer.
            if (timerNotification == null)
            {
                await StartNotificationTimer();
            }
        }

        private void Current_NotificationActionTapped(NotificationActionEventArgs e)
        {
            int id = e.ActionId;
            // Tap and dismiss both reset the counters, so the next tick notifies again even if
            // nothing changed.
            if (id == NotificationActionEventArgs.DismissedActionId || id == NotificationActionEventArgs.TapActionId)
            {
                // Cancel the notification
                LocalNotificationCenter.Current.Cancel(e.Request.NotificationId);
                msgCnt = 0;
                msgCntr = 0;
            }
        }

        /// <summary>
        /// Timer that queries unviewed messages and sends notifications:
        /// administrators get one consolidated notification for all unread messages,
        /// members get one notification per unviewed message.
        /// </summary>
        private Task StartNotificationTimer()
        {
            // Timer does not await this async lambda. A tick lasting over 15 s runs alongside the
            // next one, and both share the counters.
            timerNotification = new System.Threading.Timer(async _ =>
            {
                try
                {
                    // 1) Look up the logged-in user for this token
                    DataTable ds_users = await GetDataTableAsync("SELECT * FROM user_logged WHERE token = @token", new SqlParameter("@token", token));
                    // Null means the query failed, and no rows means the token has no login yet.
                    // Either way this tick does nothing.
                    if (ds_users != null && ds_users.Rows.Count > 0)
                    {
                        // If it's an administrator, we want to show just one notification
                        bool isAdmin = ds_users.Rows[0].Field<bool>("administrator");
                        string MemberID = ds_users.Rows[0].Field<string>("memberid");
                        if (isAdmin)
                        {
                            // 2) Query unread messages and if found, show ONE notification
                            DataTable ds_msgs = await GetDataTableAsync("SELECT COALESCE(count(*),0) as cntr FROM messages WHERE readstatus = 0");
                            if (ds_msgs != null)
                            {
                                int count = ds_msgs.Rows[0].Field<int>("cntr");
                                // With counts 3, 3, 5 the notification is shown at 3, skipped at 3
                                // again, then replaced at 5 under the same id.
                                if (count > 0 && msgCnt != count)
                                {
                                    msgCnt = count;
                                    // For admins, a single notification consolidates all new messages.
                                    string title = "You have " + count.ToString("##0") + " new messages";
                                    ShowNotification(title, count.ToString("##0") + " Messages", notificationId);
                                }
                                else if (count == 0)
                                {
                                    // Cancel any existing notification if count is 0
                                    LocalNotificationCenter.Current.Cancel(notificationId);
                                    msgCnt = 0;
                                }
                            }
                        }
                        else if (!string.IsNullOrEmpty(MemberID))
                        {
                            // 3) Query the member's unviewed messages and notify about each one.
                            var dsMessages = await GetDataTableAsync("SELECT * FROM vwmessages WHERE memberid = @memberid AND msg_view = 0", new SqlParameter("@memberid", MemberID));
                            if (dsMessages != null && dsMessages.Rows.Count > 0)
                            {
                                // All rows are reposted when the count changes; reused ids replace
                                // earlier notifications.
                                if (msgCntr != dsMessages.Rows.Count)
                                {
                                    msgCntr = dsMessages.Rows.Count;
                                    foreach (DataRow row in dsMessages.Rows)
                                    {
                                        // Show notification for each message
                                        int notificationId = 200 + row.Field<int>("id");
                                        ShowNotification(row.Field<string>("message") ?? "New message", "From " + row.Field<string>("membername"), notificationId);
                                    }
                                }
                                return;
                            }
                            else if (dsMessages != null)
                            {
                                // Resetting lets the next unviewed message notify even if the
                                // count matches an earlier one.
                                msgCntr = 0;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // ignore
                }
            },
            state: null,
            dueTime: TimeSpan.FromSeconds(5),
            period: TimeSpan.FromSeconds(15));

            return Task.CompletedTask;
        }

        private void ShowNotification(string description, string subtitle, int id)
        {
            var request = new NotificationRequest
            {
                NotificationId = id,
                Title = "Alumni",
                Description = description,
                Subtitle = subtitle,
                BadgeNumber = 1,
                Android =
                {
                    ChannelId = "Alumni",
                    LaunchAppWhenTapped = true,
                    VibrationPattern = new long[] { 1000, 1000 },
                    VisibilityType = Plugin.LocalNotification.AndroidOption.AndroidVisibilityType.Public,
                }
            };
            LocalNotificationCenter.Current.Show(request);
        }

        // ============ Common DB Methods =============

        private static async Task<DataTable> GetDataTableAsync(string sql, params SqlParameter[] parameters)
        {
            var dt = new DataTable();
            // The environment variable, when set, replaces the placeholder connection string.
            string connectionString = Environment.GetEnvironmentVariable("ALUMNI_CONNECTION_STRING") ??
                "Server=YOUR_SERVER;" +
                "Database=YOUR_DATABASE;" +
                "User Id=YOUR_USER;" +
                "Password=YOUR_PASSWORD;" +
                "Encrypt=true;" +
                "TrustServerCertificate=false;";
            try
            {
                using var connection = new SqlConnection(connectionString);
                await connection.OpenAsync();
                using var command = new SqlCommand(sql, connection);
                command.Parameters.AddRange(parameters);
                using var adapter = new SqlDataAdapter(command);
                adapter.Fill(dt);
                return dt;
            }
            catch (Exception)
            {
                // Any failure yields null despite the return type, so callers test for null.
                return null!;
            }
        }
        public string Create16DigitString()
        {
            var builder = new StringBuilder();
            while (builder.Length < 16)
            {
                // GetInt32(10) returns 0–9, one digit per pass, so the result is exactly 16 digits
                // and may start with 0.
                builder.Append(RandomNumberGenerator.GetInt32(10).ToString());
            }
            return builder.ToString();
        }
    }
}
