// Launch and the headlines feed, driven as on the device program.
using System.Linq;
using Android.App;
using DeviceProgram;
using Xunit;
using XF = Xamarin.Forms;

namespace ValmeRia.Tests
{
    public class LaunchTests
    {
        [Fact]
        public void Launch_opens_Headlines_makes_the_channel_starts_the_boot_service_and_registers_the_token()
        {
            var s = new AppSession();
            // Waits for the registration that carries a template before checking the other launch
            // lines.
            Assert.True(s.WaitFor(() => Phone.Lines.Any(l => l.EndsWith("template defaultTemplate tags generalLaw"))));
            Assert.IsType<Headlines>(s.Page);
            Assert.IsType<XF.NavigationPage>(s.Get(() => XF.Application.Current.MainPage));
            Assert.StartsWith("== JalvaNo Headlines (Headlines, stack 1) ==", s.Screen);
            Assert.Contains("channel: ValmeRiaNotifyChannel created", Phone.Lines);
            Assert.Contains("service: FirebaseBootService started", Phone.Lines);
            // Besides the template registration there is one with an fcm- token and the generalLaw
            // tag but no template.
            Assert.Contains(Phone.Lines, l => l.StartsWith("hub: registered fcm-") && l.EndsWith(" tags generalLaw") && !l.Contains("template"));
        }

        [Fact]
        public void Feed_loads_page_1_after_3_seconds_and_pages_2_and_3_on_scrolling()
        {
            var s = new AppSession();
            s.Do("wait 3");
            Assert.True(s.WaitFor(() => Screen.Rows().Count == 20));
            s.Do("scroll");
            Assert.True(s.WaitFor(() => Screen.Rows().Count == 40));
            s.Do("scroll");
            // Page 3 holds only 5 headlines: 20 + 20 + 5 = 45.
            Assert.True(s.WaitFor(() => Screen.Rows().Count == 45));
            s.Do("scroll");
            // A further scroll past the last page adds nothing; this is checked at once, without
            // waiting.
            Assert.Equal(45, Screen.Rows().Count);
        }

        [Fact]
        public void Feed_without_the_server_says_No_Internet()
        {
            var s = new AppSession(AppSession.NoServer);
            s.Do("wait 3");
            Assert.True(s.WaitFor(() => Phone.Alert != null));
            // Single throws unless the alert has exactly one button, and that button must be OK.
            Assert.Equal("Headlines | No Internet | [OK]", Phone.Alert.Title + " | " + Phone.Alert.Message + " | [" + Phone.Alert.Buttons.Single() + "]");
            s.Do("tap OK");
            Assert.Null(Phone.Alert);
            // After OK, nothing has been listed.
            Assert.Empty(Screen.Rows());
        }
    }
}
