/*
 * Hands out one shared normative API client built from the saved account's token and server URL.
 * The client is reused while both values stay the same and replaced when either changes. It
 * returns null when no token is stored, and the cache is read and replaced only under a lock.
 */
using BradaRa.Agent.Normativo;
using BradaRa.Infrastructure;
using System.Net.Http;

namespace BradaRa.UI.Normativo
{
    public static class NormativeConnection
    {
        private static readonly object Gate = new object();
        private static (string baseUrl, string token, NormativeApiClient client)? _cached;

        public static INormativeApi Api()
        {
            var account = AccountStore.Load();
            string token = account.GetToken();
            if (token == null) return null;

            string url = account.GetServerUrl();
            lock (Gate)
            {
                if (_cached != null && _cached.Value.baseUrl == url && _cached.Value.token == token)
                    return _cached.Value.client;

                _cached?.client.Dispose();
                var client = new NormativeApiClient(url, token, (HttpMessageHandler)null);
                _cached = (url, token, client);
                return client;
            }
        }
    }
}
