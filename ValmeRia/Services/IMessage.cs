/*
 * Contract for showing a message to the user as either a long or a short alert.
 */
namespace ValmeRia.Services
{
    public interface IMessage
    {
        void LongAlert(string message);
        void ShortAlert(string message);
    }
}
