// Stand-in for Android, AndroidX and MAUI's Android host: the device and the lifecycle calls that Android makes on the app.
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string PostNotifications = "android.permission.POST_NOTIFICATIONS";
        }
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string? Theme { get; set; }
        public bool MainLauncher { get; set; }
        public string? Label { get; set; }
        public string? Icon { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationAttribute : Attribute
    {
    }

    public class Activity : Context
    {
        public void PerformCreate(Bundle? savedInstanceState) => OnCreate(savedInstanceState);

        protected virtual void OnCreate(Bundle? savedInstanceState)
        {
        }
    }
}

namespace Android.Content
{
    public class Context
    {
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80, ScreenLayout = 0x100, UiMode = 0x200, ScreenSize = 0x400, SmallestScreenSize = 0x800, Density = 0x1000
    }

    public enum Permission { Denied = -1, Granted = 0 }
}

namespace Android.OS
{
    public class Bundle
    {
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// This stub has a settable int that stays 0 until code sets it; on Android, SdkInt is
            /// read-only and reports the device's API level.
            /// </summary>
            public static int SdkInt { get; set; }
        }
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0 }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        /// <summary>
        /// Always reports Denied in this stub, whatever the context or permission; Android reports
        /// whether the app actually holds the permission.
        /// </summary>
        public static Permission CheckSelfPermission(Context context, string permission) => Permission.Denied;
    }
}

namespace AndroidX.Core.App
{
    public static class ActivityCompat
    {
        public static readonly List<string> Requested = new();

        /// <summary>
        /// Only prints and records the names in Requested; Android shows the permission dialog and
        /// later delivers the result to the activity.
        /// </summary>
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            Console.WriteLine("Permission request: " + string.Join(", ", permissions));
            Requested.AddRange(permissions);
        }
    }
}

namespace Microsoft.Maui
{
    public abstract class MauiApplication : Context
    {
        public static MauiApplication? Current { get; private set; }

        public IServiceProvider? Services { get; private set; }

        protected MauiApplication(IntPtr handle, JniHandleOwnership ownership)
        {
        }

        protected abstract MauiApp CreateMauiApp();

        public virtual void OnCreate()
        {
            Services = CreateMauiApp().Services;
            Current = this;
        }
    }

    public class MauiAppCompatActivity : Activity
    {
        protected override void OnCreate(Bundle? savedInstanceState)
        {
            var services = MauiApplication.Current!.Services!;
            var context = new MauiContext(services);
            var window = (Window)services.GetRequiredService<IApplication>().CreateWindow(new ActivationState(context));
            var handler = new WindowHandler();
            handler.SetMauiContext(context);
            window.Handler = handler;
            var shell = (Shell)window.Page!;
            var page = ((IShellContentController)shell.CurrentItem.CurrentItem.CurrentItem).GetOrCreateContent();
            page.SendAppearing();
        }

        private class WindowHandler() : ElementHandler<IElement, object>(new PropertyMapper<IElement>())
        {
            protected override object CreatePlatformElement() => new();
        }
    }
}
