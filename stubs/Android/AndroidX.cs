// Stand-in for AndroidX (Core's NotificationCompat, AppCompat's activity), as the app calls them.
using Android.App;
using Android.Content;
using Android.Graphics;

namespace AndroidX.Core.App
{
    public static class NotificationCompat
    {
        public class Style
        {
            internal string Text;
        }

        public class BigTextStyle : Style
        {
            public BigTextStyle BigText(string cs)
            {
                Text = cs;
                return this;
            }
        }

        public class Builder
        {
            readonly Notification notification = new();

            public Builder(Context context, string channelId) => notification.ChannelId = channelId;

            /// <summary>
            /// SetSmallIcon, SetLargeIcon, SetAutoCancel and SetShowWhen ignore their argument
            /// here. In AndroidX they set the icons, auto-cancel and the timestamp display.
            /// </summary>
            public Builder SetSmallIcon(int icon) => this;

            public Builder SetLargeIcon(Bitmap icon) => this;

            public Builder SetAutoCancel(bool autoCancel) => this;

            public Builder SetShowWhen(bool show) => this;

            public Builder SetContentTitle(string title)
            {
                notification.Title = title;
                return this;
            }

            public Builder SetStyle(Style style)
            {
                notification.Text = style.Text;
                return this;
            }

            public Builder SetContentIntent(PendingIntent intent)
            {
                notification.ContentIntent = intent;
                return this;
            }

            public Builder SetChannelId(string channelId)
            {
                notification.ChannelId = channelId;
                return this;
            }

            public Notification Build() => notification;
        }
    }
}

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : Activity
    {
    }
}
