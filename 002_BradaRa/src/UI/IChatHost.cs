using System;
using System.Threading.Tasks;
using System.Windows;
using BradaRa.Agent;
using BradaRa.Agent.FreeTools;
using BradaRa.Agent.Normativo;
using BradaRa.Infrastructure;
using BradaRa.Tools;

namespace BradaRa.UI
{
    /// <summary>O que as secções do painel precisam do anfitrião do chat.</summary>
    public interface IChatHost
    {
        PluginSettings Settings { get; }
        ChangeTracker Tracker { get; }
        UndoService Undo { get; }
        void OpenSettings(Window owner, SettingsPage page = SettingsPage.Assistant);
        void UpdateSettings(Action<PluginSettings> change);
        void ShowOwned(Window window);
        IConversationTools CreateTools(ProjectRef project);
        string SystemPrompt(PluginSettings settings);

        /// <summary>A selecção de elementos no projecto, iniciada pelo utilizador
        /// (sem esperar pelo modelo).</summary>
        Task<string> SelectAsync(string projectKey, string projectTitle, System.Collections.Generic.IReadOnlyCollection<long> ids);
        INormativeHost NormativeHost { get; }
        IFreeToolsHost FreeTools { get; }

        /// <summary>A revisão de escrita de um projecto — o que faz um estado de trabalho ser invalidado.</summary>
        long DocumentRevision(string projectKey);
    }
}
