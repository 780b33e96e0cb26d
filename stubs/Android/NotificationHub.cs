// Stand-in for Azure Notification Hubs (WindowsAzure.Messaging): keeps the phone's registrations
// and templates; Phone.Push sends through them.
using System.Collections.Generic;
using System.Linq;
using Android.Content;

namespace WindowsAzure.Messaging
{
    public class Registration
    {
        public string PNSHandle { get; internal set; }
        internal string[] Tags;
    }

    public class TemplateRegistration : Registration
    {
        internal string Name, Body;
    }

    public class NotificationHub
    {
        static readonly List<Registration> registrations = new();

        /// <summary>
        /// The hub path, connection string and context are all ignored. Every instance shares one
        /// static registration list, whereas Azure's client registers with the named hub over the
        /// network.
        /// </summary>
        public NotificationHub(string notificationHubPath, string connectionString, Context context)
        {
        }

        public Registration Register(string pnsHandle, params string[] tags) =>
            Add(new Registration { PNSHandle = pnsHandle, Tags = tags });

        public TemplateRegistration RegisterTemplate(string pnsHandle, string templateName, string template, params string[] tags) =>
            Add(new TemplateRegistration { PNSHandle = pnsHandle, Name = templateName, Body = template, Tags = tags });

        // A registration replaces the one of the same handle and template name.
        static T Add<T>(T registration) where T : Registration
        {
            lock (registrations)
            {
                registrations.RemoveAll(r => r.PNSHandle == registration.PNSHandle && (r as TemplateRegistration)?.Name == (registration as TemplateRegistration)?.Name);
                registrations.Add(registration);
            }
            Android.App.Phone.Print("hub: registered " + registration.PNSHandle + (registration is TemplateRegistration t ? " template " + t.Name : "") + " tags " + string.Join(",", registration.Tags));
            return registration;
        }

        internal static List<TemplateRegistration> Templates(string tag)
        {
            lock (registrations)
                return registrations.OfType<TemplateRegistration>().Where(r => r.Tags.Contains(tag)).ToList();
        }
    }
}
