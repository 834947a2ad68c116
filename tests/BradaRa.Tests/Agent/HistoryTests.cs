/*
 * Tests the encrypted local stores and the history report. AesProtector is an AES-GCM
 * IDataProtector with a random 32-byte key for each test instance. It is given to every store, so
 * each file in the temporary folder is encrypted, and the folder is deleted on Dispose. The tests
 * cover round trips through new store instances, unreadable files reading as empty, and the
 * grouping of events into sessions and requests. They also cover saved paid answers matched by
 * normalised question and project state, and a render index that ignores entries whose files are
 * gone.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BradaRa.Agent;
using BradaRa.Agent.History;
using Xunit;

namespace BradaRa.Tests.Agent;

/// <summary>AES-GCM protector: nonce, tag, cipher. A wrong key or a changed byte fails to open.</summary>
internal sealed class AesProtector(byte[] key) : IDataProtector
{
    public static AesProtector Random() => new(RandomNumberGenerator.GetBytes(32));

    public byte[] Protect(byte[] plain)
    {
        // The layout is a 12-byte nonce, a 16-byte tag, then ciphertext as long as the plain text.
        // That adds 28 bytes, so a 10-byte input becomes 38 bytes.
        var output = new byte[28 + plain.Length];
        // A new random nonce on every call, since GCM must never reuse a nonce with the same key.
        RandomNumberGenerator.Fill(output.AsSpan(0, 12));
        using var aes = new AesGcm(key, 16);
        aes.Encrypt(output.AsSpan(0, 12), plain, output.AsSpan(28), output.AsSpan(12, 16));
        return output;
    }

    public byte[] Unprotect(byte[] cipher)
    {
        // Input shorter than 28 bytes gives a negative array length and throws. Decrypt throws
        // when the tag does not match, which covers both a wrong key and a changed byte.
        var plain = new byte[cipher.Length - 28];
        using var aes = new AesGcm(key, 16);
        aes.Decrypt(cipher.AsSpan(0, 12), cipher.AsSpan(28), cipher.AsSpan(12, 16), plain);
        return plain;
    }
}

public sealed class HistoryTests : IDisposable
{
    /// <summary>
    /// Each test gets its own folder and key, because xUnit builds a new instance per test.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly AesProtector _key = AesProtector.Random();
    private static readonly DateTimeOffset T0 = new(2024, 3, 1, 12, 0, 0, TimeSpan.Zero);

    public void Dispose() => Directory.Delete(_dir, true);

    private static HistoryEvent Ev(int minute, string session, string type, string? request = null, string? text = null)
        => new() { Time = T0.AddMinutes(minute), Session = session, Type = type, RequestId = request, Text = text };

    [Fact]
    public void History_round_trips_through_protected_file_without_plain_text_on_disk()
    {
        // Each Append uses a new store, so the first event has to reach the second write through
        // the file.
        new HistoryStore(_dir, _key).Append(Ev(1, "s1", "user", "r1", "segredo do projeto"));
        new HistoryStore(_dir, _key).Append(Ev(2, "s1", "assistant", "r1", "ok"));

        var loaded = new HistoryStore(_dir, _key).Load();

        Assert.Equal(["segredo do projeto", "ok"], loaded.Select(e => e.Text));
        var store = new HistoryStore(_dir, _key);
        // The secret word must not appear in the raw bytes, and no .tmp file may remain after the
        // writes.
        Assert.DoesNotContain("segredo", Encoding.UTF8.GetString(File.ReadAllBytes(store.FilePath)));
        Assert.False(File.Exists(store.FilePath + ".tmp"));
    }

    [Fact]
    public void History_with_wrong_key_or_tampered_bytes_reads_as_empty()
    {
        var store = new HistoryStore(_dir, _key);
        store.Append(Ev(1, "s1", "user", "r1", "x"));

        // A store opened with a different key reads nothing instead of throwing.
        Assert.Empty(new HistoryStore(_dir, AesProtector.Random()).Load());
        var bytes = File.ReadAllBytes(store.FilePath);
        // Flipping one bit of the last ciphertext byte makes the tag check fail, so Load again
        // returns empty.
        bytes[^1] ^= 1;
        File.WriteAllBytes(store.FilePath, bytes);
        Assert.Empty(store.Load());
    }

    [Fact]
    public void History_report_groups_requests_and_renders_summary_and_page()
    {
        // Session s1 holds one request, r1, with two tool events, two costs, an undo and a notice.
        // There is also an assistant text under the unknown request "perdido", and a second
        // session, s2.
        var events = new List<HistoryEvent>
        {
            new() { Time = T0, Session = "s1", Type = "session", DocumentTitle = "Casa" },
            new() { Time = T0.AddMinutes(1), Session = "s1", Type = "user", RequestId = "r1", Text = "Crie <paredes>", Attachments = ["planta.pdf"] },
            new() { Time = T0.AddMinutes(2), Session = "s1", Type = "tool", RequestId = "r1", Title = "Criar paredes", Ok = true },
            new() { Time = T0.AddMinutes(2), Session = "s1", Type = "tool", RequestId = "r1", Tool = "apagar" },
            Ev(3, "s1", "assistant", "r1", "Pronto"),
            new() { Time = T0.AddMinutes(3), Session = "s1", Type = "changes", RequestId = "r1", Added = new() { ["parede"] = 2 }, Deleted = 1 },
            new() { Time = T0.AddMinutes(4), Session = "s1", Type = "cost", RequestId = "r1", CostCents = 12 },
            new() { Time = T0.AddMinutes(4), Session = "s1", Type = "cost", RequestId = "r1", CostCents = 30 },
            Ev(5, "s1", "undo", "r1"),
            Ev(6, "s1", "notice", "r1", "Saldo baixo"),
            Ev(6, "s1", "assistant", "perdido", "sem pedido"),
            Ev(10, "s2", "user", "r2", "Outra coisa"),
        };
        // The events are reversed, so the report has to order them by time itself.
        events.Reverse();

        var sessions = HistoryReport.Sessions(events);

        Assert.Equal(["s1", "s2"], sessions.Select(s => s.Id));
        Assert.Equal((T0, "Casa"), (sessions[0].Start, sessions[0].DocumentTitle));
        // The assistant text under "perdido" has no user event, so s1 still has exactly one
        // request.
        var r1 = Assert.Single(sessions[0].Requests);
        Assert.Equal(["Pronto", "⚠ Saldo baixo"], r1.AssistantTexts);
        // Two tool events give two actions, and the costs add up to 12 + 30 = 42 cents. The undo
        // event marks the request as undone. The notice is kept among the texts with a warning
        // prefix.
        Assert.Equal((2, 42L, true), (r1.Actions.Count, r1.CostCents, r1.Undone));
        // Added items print as a count and a kind, and deletions as a bare count.
        Assert.Equal("criados: 2 parede; excluídos: 1", HistoryReport.ChangesSummary(r1.Changes));

        var summary = HistoryReport.SummaryForAgent(events)!;
        // The request count covers both sessions. The reply quoted for r1 is its last text, the
        // notice.
        Assert.Contains("(2 pedido(s) no total;", summary);
        Assert.Contains("(anexos: planta.pdf) | criados: 2 parede; excluídos: 1 | DESFEITO pelo usuário | resposta: \"⚠ Saldo baixo\"", summary);
        // With maxRequests 1, r1's question no longer appears. An empty event list gives null.
        Assert.DoesNotContain("Crie", HistoryReport.SummaryForAgent(events, maxRequests: 1));
        Assert.Null(HistoryReport.SummaryForAgent([]));

        var html = HistoryReport.ToHtml("Casa", events, "Produto Teste");
        // User text is HTML-escaped, and 42 cents prints as R$ 0,42. A tool with Ok true shows its
        // Title with a check, and one without Ok shows its Tool name with a cross.
        Assert.Contains("Crie &lt;paredes&gt;", html);
        Assert.Contains("R$ 0,42", html);
        Assert.Contains("<li class=\"ok\">✓ Criar paredes</li>", html);
        Assert.Contains("<li class=\"err\">✗ apagar</li>", html);
        Assert.Contains("<span class=\"undone\">desfeito</span>", html);
        // The newer session comes before the older one on the page.
        Assert.True(html.IndexOf("Outra coisa") < html.IndexOf("Crie"));
    }

    [Fact]
    public void Paid_answer_found_for_same_question_and_project_state_only()
    {
        var store = new PaidAnswerStore(_dir, _key);
        var image = new byte[] { 1, 2, 3 };
        var fp = ProjectFingerprint.Of("Casa.RVT", new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc), 3);
        store.Add(new SavedAnswer { Key = RequestKey.For("Verificar os cômodos do térreo?", "alto", fp, [image]), Answers = ["Resposta"] });

        // The question differs in case, spacing and the trailing question mark, and the file name
        // differs in case, yet the key still matches.
        var same = RequestKey.For("  verificar   os Cômodos do térreo ", "alto", ProjectFingerprint.Of("casa.rvt", new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc), 3), [image]);
        Assert.Equal(["Resposta"], new PaidAnswerStore(_dir, _key).Find(same)?.Answers);

        // Only the last fingerprint value changes, from 3 to 4, and the lookup misses.
        var synced = ProjectFingerprint.Of("Casa.RVT", new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc), 4);
        Assert.Null(store.Find(RequestKey.For("Verificar os cômodos do térreo?", "alto", synced, [image])));
    }

    [Fact]
    public void Paused_conversation_survives_reopen_until_deleted()
    {
        var store = new PausedConversationStore(_dir, _key);
        Assert.Null(store.Load());

        // Save reports success as a bool.
        Assert.True(store.Save(new PausedConversation
        {
            Question = "q", CapCents = 500,
            Snapshot = new AgentSnapshot { History = JsonSerializer.SerializeToElement(new[] { "m1" }), Pending = JsonSerializer.SerializeToElement(Array.Empty<string>()) },
        }));

        // A new store instance reads the saved conversation back from the encrypted file.
        var back = new PausedConversationStore(_dir, _key).Load()!;
        Assert.Equal(("q", 500L, "m1"), (back.Question, back.CapCents, back.Snapshot.History[0].GetString()));
        store.Delete();
        Assert.Null(store.Load());
    }

    [Fact]
    public void Render_index_hits_only_while_its_files_exist()
    {
        var image = Path.Combine(_dir, "render.png");
        File.WriteAllBytes(image, [1]);
        // Changing only the last argument, from 1 to 2, gives a different key and a miss.
        var key = RenderKey.For([[9]], "fachada", "16:9", "2K", 1);
        new RenderIndex(_dir).Add(key, [image]);

        Assert.Equal([image], new RenderIndex(_dir).Find(key)?.Files);
        Assert.Null(new RenderIndex(_dir).Find(RenderKey.For([[9]], "fachada", "16:9", "2K", 2)));
        // Once the indexed file is deleted, the entry no longer hits.
        File.Delete(image);
        Assert.Null(new RenderIndex(_dir).Find(key));
    }
}
