/*
 * Contract for sending a device's fcmToken and its tag expressions to a registration server.
 */
namespace ValmeRia.Services
{
    public interface IAzureMessaging
    {
        void SendRegistrationToServer(string fcmToken, string[] tagExp);
    }
}
