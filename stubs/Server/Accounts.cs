/*
 * Part of the server stand-in: accounts, sessions, invites, social, the launcher update route and
 * the web sign-in site. SKELETON: the "server" helper writes it.
 */
using System.Collections.Generic;

namespace StubServer
{
    internal sealed class Account
    {
        public string Id, Credential, Name, Token, DownloadToken;
        public bool Admin;
        public long Expires;
    }

    internal static partial class Server
    {
        static void StartAccounts(string firstInvite) { }

        /// <summary>The account whose session token is given and not expired, or null.</summary>
        public static Account ByToken(string token) { return null; }
    }
}
