using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android;
using AndroidX.Core.Content;
using AndroidX.Core.App;

namespace Alumni
{
    /// <summary>
    /// These configuration changes do not recreate the activity, so rotation or theme switches keep
    /// the current page and its timer.
    /// </summary>
    [Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, Label = "Alumni", Icon = "@mipmap/usjrlogo", ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
    public class MainActivity : MauiAppCompatActivity
    {
        protected override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Check notification permission (Android 13+)
            if ((int)Build.VERSION.SdkInt >= 33)
            {
                if (ContextCompat.CheckSelfPermission(this, Manifest.Permission.PostNotifications) != Permission.Granted)
                {
                    // Asks only while not yet granted; request code 0 tags this request for any
                    // result callback.
                    ActivityCompat.RequestPermissions(this, new[] { Manifest.Permission.PostNotifications }, 0);
                }
            }
        }
    }
}
