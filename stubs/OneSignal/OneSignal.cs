// Stand-in for OneSignalSDK.DotNet: the push subscription holds the id and token the phone (the
// host) sets, and the user raises Changed when they change.
namespace OneSignalSDK.DotNet.Core.User
{
    public class UserStateChangedEventArgs : EventArgs { }

    public class PushSubscription
    {
        public string Id { get; internal set; }
        public string Token { get; internal set; }
    }

    public class User
    {
        public event EventHandler<UserStateChangedEventArgs> Changed;

        public PushSubscription PushSubscription { get; } = new PushSubscription();

        /// <summary>The push service has registered this phone: a new id and token.</summary>
        public void SetSubscription(string id, string token)
        {
            PushSubscription.Id = id;
            PushSubscription.Token = token;
            Changed?.Invoke(this, new UserStateChangedEventArgs());
        }
    }
}

namespace OneSignalSDK.DotNet
{
    public static class OneSignal
    {
        public static Core.User.User User { get; } = new Core.User.User();
    }
}
