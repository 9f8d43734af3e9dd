// Stand-in for the Telegram sign-in with the universe owner's approval: a sign-in service that these
// machines can't reach. It answers "not signed in"; only a test's own call to Approve signs a user in.
using System;

namespace Telegram.Login
{
    public static class TelegramLogin
    {
        public static string User { get; private set; }
        // Asks for a sign-in; the answer is the approved user, or null.
        public static void Request(Action<string> answer) => answer(User);
        public static void Approve(string user) => User = user;
        public static void SignOut() => User = null;
    }
}
