namespace ALNEVIO.RSProduction.Framework.Infrastructure
{
    /// <summary>
    /// The program's message bus (MvvmLight's messenger).
    /// </summary>
    public interface IMessenger : GalaSoft.MvvmLight.Messaging.IMessenger
    {
    }

    public class Messenger : GalaSoft.MvvmLight.Messaging.Messenger, IMessenger
    {
    }
}
