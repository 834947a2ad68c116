using System;
using System.Windows;

namespace BradaRa.UI
{
    /// <summary>O que o <see cref="CreditCardAnchor"/> precisa da superfície que o
    /// aloja.</summary>
    internal interface ICreditCardSurface
    {
        Palette Palette { get; }
        void Ui(Action action);
        void AppendCard(UIElement card, bool needsAnswer);
        void ShowWaiting(string label);
        void SetActivePrompt(Action stop);
        void OpenPurchasePage();
        bool IsOwner { get; }
    }
}
