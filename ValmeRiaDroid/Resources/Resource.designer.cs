// Resource ids of Resources/ as aapt numbers them (what the Android build generates here). Made
// with a lowercased copy of Resources/ (aapt takes only lowercase file names):
//   aapt package -f -m -J OUT -S COPY -M MANIFEST_WITH_PACKAGE_ONLY
namespace ValmeRia.Droid
{
    public partial class Resource
    {
        public partial class Drawable
        {
            // aapt resource value: 0x7F020000
            public const int notificationicon = 2130837504;

            // aapt resource value: 0x7F020001
            public const int notify = 2130837505;
        }

        public partial class Layout
        {
            // aapt resource value: 0x7F040000
            public const int Tabbar = 2130968576;

            // aapt resource value: 0x7F040001
            public const int Toolbar = 2130968577;
        }

        public partial class Mipmap
        {
            // aapt resource value: 0x7F030000
            public const int icon = 2130903040;
        }
    }
}
