/*
 * Reads the credit statement from a newly started local server. A new account shows a balance of 0
 * and no lots. A client with an empty token is refused with an AccountException flagged
 * NeedsLogin. The server is stopped in finally, so a failed assertion does not leave it running.
 */
using BradaRa.Agent.Account;
using BradaRa.StubServer;
using Xunit;
using Stub = BradaRa.StubServer.StubServer;

namespace BradaRa.Tests.Agent;

public sealed class CreditsStatementTests
{
    [Fact]
    public async Task The_credits_statement_is_read_from_the_account_server()
    {
        var server = Stub.Start();
        try
        {
            var api = new CreditsApi(new AccountClient(server.BaseUrl()), () => "t");
            var statement = await api.GetCreditsAsync(default);
            Assert.Equal(0, statement.BalanceCents);
            Assert.Empty(statement.Lots);

            var refused = await Assert.ThrowsAsync<AccountException>(
                () => new CreditsApi(new AccountClient(server.BaseUrl()), () => "").GetCreditsAsync(default));
            Assert.True(refused.NeedsLogin);
        }
        finally { await server.StopAsync(); }
    }
}
