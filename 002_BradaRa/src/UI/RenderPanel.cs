/*
 * Builds, entirely in code, a scrollable WPF panel that turns chip, combo-box, checkbox and text
 * choices into a written render request and passes it to the injected send callback. The panel
 * never renders anything itself. The host drives it through SetProject, SetActiveView,
 * RefreshSettings and SetBusy. Each of these ends in UpdateEnabled, which enables the render
 * button and the per-image request buttons only when a project is open, the assistant is idle and
 * the settings resolve. The project's render folder is reread into a gallery of cards whose
 * thumbnails are decoded off the UI thread and cached.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BradaRa.Agent;
using BradaRa.Infrastructure;
using BradaRa.Tools;
using Microsoft.Win32;

namespace BradaRa.UI
{
    /// <summary>
    /// A aba "Render": dirige o render da CENA preservando fielmente a
    /// arquitetura do Revit. O Arqevik captura a vista ativa do Revit e gera
    /// uma imagem que continua sendo a "mesma casa".
    ///
    /// Esta aba não envia um formulário. Ela escolhe parâmetros, mostra o que
    /// falta configurar e entrega um roteiro para o guia do Arqevik: o render
    /// usa uma imagem da vista ativa, então renderizar outro projeto sempre
    /// passa por abri-lo no Revit.
    /// </summary>
    internal sealed class RenderPanel : UserControl
    {
        /// <summary>
        /// (rótulo, fidelity, dica). Mapeia direto para a enum `fidelity` da
        /// ferramenta render_view do motor de render.
        /// </summary>
        static readonly (string Label, string Value, string Tooltip)[] Fidelities =
        {
            ("Fiel ao modelo", "strict",
                "Pede ao Arqevik que mantenha a arquitetura exatamente como modelada (recomendado)."),
            ("Equilibrado", "balanced",
                "Mantém volumetria e aberturas, mas pode refinar detalhes e materiais."),
            ("Criativo", "creative",
                "Estudo conceitual: mantém a câmera e o volume, reinterpreta o resto."),
        };

        /// <summary>Quantas imagens mostrar na galeria; o resto fica na pasta.</summary>
        const int MaxGalleryItems = 30;

        /// <summary>
        /// Colors shared by every element built here. The factory helpers at the bottom read it, so
        /// it is assigned before the constructor calls any of them.
        /// </summary>
        readonly Palette _p;
        /// <summary>
        /// Invoked again each time settings are needed, so RenderProblem, RefreshSettings and
        /// Folder see the currently saved values rather than a copy taken at construction.
        /// </summary>
        readonly Func<PluginSettings> _settings;
        readonly Action _openSettings;
        /// <summary>
        /// Takes the full instruction for the assistant and a short summary line. Render, the
        /// adjust box and the sheet button all call it, and nothing in this panel waits for a
        /// reply.
        /// </summary>
        readonly Action<string, string> _send;

        /// <summary>
        /// SetActiveView writes this either as plain text or as two runs, so it clears Inlines
        /// before each rewrite.
        /// </summary>
        readonly TextBlock _viewLine;
        /// <summary>
        /// Visible only while RenderProblem returns a message; _keyText holds that message.
        /// </summary>
        readonly Border _keyBanner;
        readonly TextBlock _keyText;

        /// <summary>
        /// Kept in the same order as RenderStyle.All and Fidelities, so a chip's list index is the
        /// option's index. SelectStyle and SelectFidelity use this to mark exactly one chip in each
        /// list.
        /// </summary>
        readonly List<Border> _styleChips = new List<Border>();
        readonly List<Border> _fidelityChips = new List<Border>();
        /// <summary>
        /// Filled from GeminiModels.ImageSizes in the constructor. Its first selection comes from
        /// RefreshSettings, not from here.
        /// </summary>
        readonly ComboBox _resolution = new ComboBox { Padding = new Thickness(4, 2, 4, 2) };
        /// <summary>
        /// Holds boxed ints from 1 to 4, which is why Render reads the selection with an `is int`
        /// pattern.
        /// </summary>
        readonly ComboBox _variations = new ComboBox { Padding = new Thickness(4, 2, 4, 2) };
        /// <summary>
        /// Item 0 is the "same as the view" entry, which Render sends as "auto".
        /// </summary>
        readonly ComboBox _aspect = new ComboBox { Padding = new Thickness(4, 2, 4, 2) };
        /// <summary>
        /// Checked by default, so the prompt asks for display_style realistic unless the user
        /// unticks it.
        /// </summary>
        readonly CheckBox _realistic = new CheckBox
        {
            Content = "Usar o estilo visual Realista na captura",
            ToolTip = "Muda a vista para Realista antes de capturar: o Arqevik recebe mais informação "
                + "de materiais. Pode ser desfeito como qualquer pedido.",
            IsChecked = true,
        };
        readonly TextBox _notes;
        readonly TextBlock _referenceName;
        readonly Button _clearReference;
        readonly Button _renderButton;
        readonly TextBlock _progress;
        readonly Border _commentCard;
        readonly StackPanel _comment;
        readonly UniformGrid _gallery;
        readonly TextBlock _galleryEmpty;
        /// <summary>
        /// Request buttons of the cards currently on screen. RefreshGallery clears and refills this
        /// list, so UpdateEnabled only changes buttons that are still displayed.
        /// </summary>
        readonly List<Button> _requestButtons = new List<Button>();
        /// <summary>
        /// Decoded thumbnails keyed by full path plus last-write ticks. A file that is rewritten
        /// gets a new key and is decoded again.
        /// </summary>
        readonly Dictionary<string, BitmapSource> _thumbs = new Dictionary<string, BitmapSource>();

        /// <summary>
        /// Null until SetProject receives a project. While null, Folder is null, the gallery shows
        /// a hint and rendering stays disabled.
        /// </summary>
        ProjectRef _project;
        /// <summary>
        /// False only when SetActiveView received both a view name and a problem.
        /// </summary>
        bool _viewOk;
        bool _busy;
        /// <summary>
        /// _style and _fidelity are indices into RenderStyle.All and Fidelities, read by Render.
        /// </summary>
        int _style;
        int _fidelity;
        /// <summary>
        /// Full path of the chosen style reference image, or null when there is none.
        /// </summary>
        string _reference;
        /// <summary>
        /// Path of the render just saved. GalleryCard marks the matching card with an accent border
        /// and a "Novo" prefix until SetProject clears this field.
        /// </summary>
        string _highlight;

        public RenderPanel(Palette palette, Func<PluginSettings> settings,
            Action openSettings, Action<string, string> send)
        {
            _p = palette;
            _settings = settings;
            _openSettings = openSettings;
            _send = send;

            // Three cards stack in root: configuration, assistant comment and gallery. The whole
            // column is then wrapped in a vertical ScrollViewer.
            var root = new StackPanel { Margin = new Thickness(12, 10, 12, 12) };

            var config = new StackPanel();
            config.Children.Add(Title("Nova imagem"));

            _viewLine = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
            config.Children.Add(_viewLine);

            var keyText = new TextBlock
            {
                Text = "Para renderizar, entre na sua conta Arqevik.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                Foreground = _p.Text,
            };
            // Kept in a field so RefreshSettings can replace this default sign-in text with the
            // message from RenderProblem.
            _keyText = keyText;

            var settingsButton = SmallButton("Configurações", delegate { _openSettings(); });
            settingsButton.HorizontalAlignment = HorizontalAlignment.Left;
            settingsButton.Margin = new Thickness(0, 6, 0, 0);

            var account = new StackPanel();
            account.Children.Add(keyText);
            account.Children.Add(settingsButton);

            _keyBanner = new Border
            {
                BorderBrush = _p.Accent,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 8, 0, 0),
                Background = _p.UserBubble,
                Child = account,
            };
            config.Children.Add(_keyBanner);

            config.Children.Add(Label("Estilo"));
            var styles = new UniformGrid { Columns = 2 };
            // Creates one chip per RenderStyle entry, so the chip's position in _styleChips equals
            // the style's index.
            for (int i = 0; i < RenderStyle.All.Length; i++)
            {
                // Copies the loop variable so each delegate keeps its own index. The shared i
                // would be past the end once the loop finishes.
                int index = i;
                var chip = Chip(RenderStyle.All[i].Label, null, delegate { SelectStyle(index); });
                _styleChips.Add(chip);
                styles.Children.Add(chip);
            }
            config.Children.Add(styles);

            config.Children.Add(Label("Fidelidade ao modelo"));
            var fidelity = new UniformGrid { Columns = 3 };
            for (int i = 0; i < Fidelities.Length; i++)
            {
                // Same index copy as for styles, so each fidelity chip selects its own entry.
                int index = i;
                var chip = Chip(Fidelities[i].Label, Fidelities[i].Tooltip,
                    delegate { SelectFidelity(index); });
                _fidelityChips.Add(chip);
                fidelity.Children.Add(chip);
            }
            config.Children.Add(fidelity);

            foreach (string size in GeminiModels.ImageSizes)
                _resolution.Items.Add(size);
            // Offers from 1 to 4 variations and starts at 1, so a render is charged once unless
            // more are chosen.
            for (int v = 1; v <= 4; v++) _variations.Items.Add(v);
            _variations.SelectedItem = 1;
            _aspect.Items.Add("Igual à vista");
            foreach (string ratio in GeminiModels.AspectRatios)
                _aspect.Items.Add(ratio);
            // Starts on "Igual à vista", which Render turns into aspect_ratio auto.
            _aspect.SelectedIndex = 0;

            var options = new Grid { Margin = new Thickness(0, 2, 0, 0) };
            // Three equal star columns, one per option field. AddField places the fields in
            // columns 0, 1 and 2.
            for (int i = 0; i < 3; i++)
                options.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            AddField(options, 0, "Resolução", _resolution,
                "1K é mais rápido e barato; 4K serve para impressão.");
            AddField(options, 1, "Variações", _variations,
                "Quantas versões gerar de uma vez. Cada uma é cobrada.");
            AddField(options, 2, "Proporção", _aspect,
                HostInfo.RenderAspectHint);
            config.Children.Add(options);

            _realistic.Foreground = _p.Text;
            _realistic.Margin = new Thickness(0, 10, 0, 0);
            config.Children.Add(_realistic);

            config.Children.Add(Label("O que mais você quer na imagem? (opcional)"));
            _notes = new TextBox
            {
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 52,
                MaxHeight = 120,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(5),
                Background = _p.Surface,
                Foreground = _p.Text,
                CaretBrush = _p.Text,
                BorderBrush = _p.Border,
            };
            config.Children.Add(_notes);
            config.Children.Add(Hint("Ex.: vegetação tropical, pessoas na calçada, piso de pedra no acesso."));

            config.Children.Add(Label("Imagem de referência de estilo (opcional)"));
            var reference = new DockPanel();
            var pick = SmallButton("Escolher...", delegate { PickReference(); });
            pick.Margin = new Thickness(0, 0, 6, 0);
            // Calls SetReference(null), which also hides this button again.
            _clearReference = SmallButton("Remover", delegate { SetReference(null); });
            // Pick is docked left and Remove right. The file-name text is added last, so it fills
            // the space between them, because DockPanel's last child fills by default.
            DockPanel.SetDock(pick, Dock.Left);
            DockPanel.SetDock(_clearReference, Dock.Right);
            reference.Children.Add(pick);
            reference.Children.Add(_clearReference);
            _referenceName = new TextBlock
            {
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            reference.Children.Add(_referenceName);
            config.Children.Add(reference);
            config.Children.Add(Hint("Uma foto ou render cujo clima, cores e luz você quer seguir. "
                + "A arquitetura dela não é copiada."));

            _renderButton = new Button
            {
                Content = "Renderizar vista ativa",
                Padding = new Thickness(12, 7, 12, 7),
                Margin = new Thickness(0, 14, 0, 0),
                Background = _p.Accent,
                Foreground = _p.AccentText,
                BorderBrush = _p.Accent,
                FontWeight = FontWeights.SemiBold,
                FontSize = 13,
                Cursor = Cursors.Hand,
            };
            // Render only builds and sends the request. What blocks it without a project, working
            // settings or a usable view is the enabled state that UpdateEnabled keeps.
            _renderButton.Click += delegate { Render(); };
            config.Children.Add(_renderButton);
            config.Children.Add(Hint("Cada imagem é cobrada em créditos (R$) e conta no teto do pedido."));

            // Hidden until SetBusy reports a job started from this panel.
            _progress = new TextBlock
            {
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0),
                Foreground = _p.Accent,
                Visibility = Visibility.Collapsed,
            };
            config.Children.Add(_progress);

            root.Children.Add(Card(config));

            // Comentário da IA sobre a última imagem. Fora do cartão de
            // configuração para não misturar o que ainda dá para ajustar com
            // o que já aconteceu.
            _comment = new StackPanel();
            // A header plus _comment. AddComment appends into _comment, so several comments add up
            // until ClearComment runs.
            var commentBody = new StackPanel();
            commentBody.Children.Add(new TextBlock
                { Text = "Comentário do assistente", FontWeight = FontWeights.SemiBold,
                  Foreground = _p.Text, FontSize = 12 });
            commentBody.Children.Add(_comment);
            _commentCard = Card(commentBody);
            // Starts hidden. AddComment shows the card; ClearComment and a project change hide it.
            _commentCard.Visibility = Visibility.Collapsed;
            root.Children.Add(_commentCard);

            var gallery = new StackPanel();
            var galleryHeader = new DockPanel();
            var refresh = SmallButton("Atualizar", delegate { RefreshGallery(); });
            var folder = SmallButton("Abrir pasta", delegate { OpenFolder(); });
            // Both buttons dock right, and the first one added sits at the far edge. So
            // "Atualizar" ends up right of "Abrir pasta", and the title fills what is left.
            DockPanel.SetDock(refresh, Dock.Right);
            DockPanel.SetDock(folder, Dock.Right);
            galleryHeader.Children.Add(refresh);
            galleryHeader.Children.Add(folder);
            galleryHeader.Children.Add(Title("Renders deste projeto"));
            gallery.Children.Add(galleryHeader);

            _galleryEmpty = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                Foreground = _p.Muted,
                Margin = new Thickness(0, 4, 0, 4),
            };
            gallery.Children.Add(_galleryEmpty);

            // Starts with two columns. The SizeChanged handler below drops to one when the panel
            // is narrower than 400.
            _gallery = new UniformGrid { Columns = 2 };
            gallery.Children.Add(_gallery);
            root.Children.Add(Card(gallery));

            var scroll = new ScrollViewer
            {
                Content = root,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            };
            Content = scroll;

            SizeChanged += delegate(object sender, SizeChangedEventArgs e)
            {
                // For example, at a width of 380 each row holds one card; at 400 or more it holds
                // two.
                _gallery.Columns = e.NewSize.Width >= 400 ? 2 : 1;
            };

            // SelectStyle(0) also picks that style's fidelity, and SetReference(null) shows
            // "Nenhuma". RefreshSettings sets the banner, the default resolution and an
            // empty-project gallery. SetActiveView(null, null) shows the no-view text.
            SelectStyle(0);
            SetReference(null);
            RefreshSettings();
            SetActiveView(null, null);
            UpdateEnabled();
        }

        /// <summary>Abertura/troca de projeto: mostra os renders dele.</summary>
        public void SetProject(ProjectRef project)
        {
            // Equals on the key and title copes with null on either side. An identical project
            // leaves the highlight, comment and gallery alone. A title change alone still counts
            // as a change, because Folder is derived from the title.
            if (Equals(project?.Key, _project?.Key) && Equals(project?.Title, _project?.Title))
                return;
            _project = project;
            // The highlight and the comment belong to the previous project, so both are dropped
            // before the gallery is rebuilt.
            _highlight = null;
            _commentCard.Visibility = Visibility.Collapsed;
            RefreshGallery();
            UpdateEnabled();
        }

        /// <summary>Vista ativa do Revit e se serve para render.</summary>
        public void SetActiveView(string viewName, string problem)
        {
            // Only a named view with a problem blocks the render button. With no view name,
            // _viewOk is true and the button depends only on the other checks in UpdateEnabled.
            _viewOk = viewName == null || problem == null;
            // The last branch only appends runs, so runs from the previous call are removed first
            // to keep an old view name from staying on screen.
            _viewLine.Inlines.Clear();
            if (viewName == null)
            {
                _viewLine.Text = HostInfo.RenderNoView;
                _viewLine.Foreground = _p.Muted;
            }
            else if (problem != null)
            {
                // HostInfo.RenderBadView is appended directly after the problem text, so any
                // spacing between them must come from those two strings.
                _viewLine.Text = problem + HostInfo.RenderBadView;
                _viewLine.Foreground = _p.Error;
            }
            else
            {
                _viewLine.Foreground = _p.Muted;
                _viewLine.Inlines.Add(new Run("Vista ativa: "));
                _viewLine.Inlines.Add(new Run(viewName)
                    { FontWeight = FontWeights.SemiBold, Foreground = _p.Text });
            }
            UpdateEnabled();
        }

        /// <summary>Chave/assinatura gravada: atualiza o aviso.</summary>
        public void RefreshSettings()
        {
            // Read once here to pick the default resolution. RenderProblem reads the settings
            // again through its own call.
            var settings = _settings();
            var problem = RenderProblem();
            _keyText.Text = problem ?? string.Empty;
            _keyBanner.Visibility = problem != null ? Visibility.Visible : Visibility.Collapsed;

            // Fills the resolution only when nothing is selected yet, so a user's choice survives
            // later calls. The saved RenderResolution is used if it appears in
            // GeminiModels.ImageSizes; otherwise "2K" is used. A saved value missing from the list
            // falls back to "2K".
            if (_resolution.SelectedItem == null)
            {
                _resolution.SelectedItem = Array.IndexOf(GeminiModels.ImageSizes,
                    settings.RenderResolution) >= 0 ? settings.RenderResolution : "2K";
            }

            UpdateEnabled();
            // New settings can change the render folder, so the gallery is reread as well.
            // RefreshGallery ends with another UpdateEnabled.
            RefreshGallery();
        }

        /// <summary>
        /// fromHere only decides whether the progress text appears. A busy state started elsewhere
        /// disables the buttons but leaves _progress as it was, and going idle always hides it.
        /// </summary>
        public void SetBusy(bool busy, bool fromHere)
        {
            _busy = busy;
            if (busy && fromHere)
            {
                _progress.Text = "Gerando a imagem... Isso costuma levar de 20 a 60 segundos. "
                    + "As etapas aparecem na aba Assistente.";
                _progress.Visibility = Visibility.Visible;
            }
            else if (!busy)
            {
                _progress.Visibility = Visibility.Collapsed;
            }
            UpdateEnabled();
        }

        /// <summary>O assistente terminou um render: recarrega destacando o novo.</summary>
        public void OnImageSaved(string path)
        {
            // Set before the refresh so GalleryCard can compare each file against it, ignoring
            // case, on the full path.
            _highlight = path;
            RefreshGallery();
        }

        /// <summary>
        /// Each call appends a read-only rich text block built from the Markdown and shows the
        /// card. Earlier text is never replaced, so Render and the card buttons clear the comment
        /// before sending a new request.
        /// </summary>
        public void AddComment(string text)
        {
            _comment.Children.Add(new RichTextBox
            {
                Document = Markdown.ToDocument(text, _p, 12),
                IsReadOnly = true,
                IsDocumentEnabled = true,
                BorderThickness = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = _p.Text,
                Padding = new Thickness(0),
                Margin = new Thickness(0, 4, 0, 0),
            });
            _commentCard.Visibility = Visibility.Visible;
        }

        public void ClearComment()
        {
            _comment.Children.Clear();
            _commentCard.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Selecting a style also moves the fidelity to the value that style names.
        /// </summary>
        void SelectStyle(int index)
        {
            _style = index;
            for (int i = 0; i < _styleChips.Count; i++)
                Highlight(_styleChips[i], i == index);

            // FindIndex returns -1 when the style's Fidelity matches none of the three values, and
            // Math.Max turns that into 0, the "strict" option. A style whose Fidelity is
            // "balanced" selects index 1.
            var fidelity = Array.FindIndex(Fidelities, f => f.Value == RenderStyle.All[index].Fidelity);
            SelectFidelity(Math.Max(0, fidelity));
        }

        /// <summary>
        /// A fidelity clicked afterwards overrides the style's default until another style is
        /// picked.
        /// </summary>
        void SelectFidelity(int index)
        {
            _fidelity = index;
            for (int i = 0; i < _fidelityChips.Count; i++)
                Highlight(_fidelityChips[i], i == index);
        }

        void PickReference()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Imagem de referência de estilo",
                Filter = "Imagens (*.png;*.jpg;*.jpeg;*.webp)|*.png;*.jpg;*.jpeg;*.webp",
            };
            // ShowDialog returns a nullable bool, so comparing with true treats a cancel and a
            // null result alike and keeps the current reference.
            if (dialog.ShowDialog(Window.GetWindow(this)) == true)
                SetReference(dialog.FileName);
        }

        /// <summary>
        /// Keeps _reference, its file-name label, tooltip, color and the Remove button in step. A
        /// null path means no reference and shows "Nenhuma".
        /// </summary>
        void SetReference(string path)
        {
            _reference = path;
            _referenceName.Text = path != null ? Path.GetFileName(path) : "Nenhuma";
            _referenceName.ToolTip = path;
            _referenceName.Foreground = path != null ? _p.Text : _p.Muted;
            _clearReference.Visibility = path != null ? Visibility.Visible : Visibility.Collapsed;
        }

        void Render()
        {
            // The file was picked earlier and may have been moved or deleted since. The request is
            // abandoned with a warning instead of sending a path that no longer exists.
            if (_reference != null && !File.Exists(_reference))
            {
                MessageBox.Show("A imagem de referência não foi encontrada:\n" + _reference,
                    "Arqevik", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var style = RenderStyle.All[_style];
            var fidelity = Fidelities[_fidelity].Value;
            // The fallbacks match the constructor defaults: "2K" when no resolution is selected,
            // and 1 when the variations selection is not an int.
            var resolution = _resolution.SelectedItem as string ?? "2K";
            int variations = _variations.SelectedItem is int v ? v : 1;
            // Index 0 is "Igual à vista" and -1 means nothing is selected; both become "auto". Any
            // other entry is sent as its ratio text.
            string aspect = _aspect.SelectedIndex <= 0 ? "auto" : (string)_aspect.SelectedItem;
            bool realistic = _realistic.IsChecked == true;
            // Trimmed so notes made only of whitespace count as empty and add neither a prompt
            // line nor a summary line.
            var notes = _notes.Text.Trim();

            // O pedido do usuário vai em texto porque o motor de render gera
            // a descrição final em inglês a partir disso e da vista.
            var prompt = new StringBuilder();
            // Each choice becomes one "- key: value" line using the parameter names of
            // render_view. The reference and notes lines are added only when present.
            prompt.AppendLine("Renderize a vista ativa com a ferramenta render_view, com estas escolhas:");
            prompt.AppendLine($"- Estilo: {style.Label} ({style.Description})");
            prompt.AppendLine($"- fidelity: {fidelity}");
            prompt.AppendLine($"- resolution: {resolution}; variations: {variations}; aspect_ratio: {aspect}");
            prompt.AppendLine($"- display_style: {(realistic ? "realistic" : "keep")}");
            if (_reference != null)
                prompt.AppendLine($"- style_reference: {_reference}");
            if (notes.Length > 0)
                prompt.AppendLine($"- Pedidos do usuário para a cena: {notes}");
            prompt.AppendLine();
            // The fragments are joined with no separator, so words split across the Append calls
            // come back together. Edits must keep each split inside its word.
            prompt.Append("Antes, use capture_view para conferir a vista e ver os materiais. Se a vista ativa nã")
                .Append("o servir para render " + HostInfo.RenderUnsuitable + ", diga qual vista usar em vez de rende")
                .Append("rizar. Escreva a descrição da cena em inglês, com os materiais reais do modelo e o estilo ")
                .Append("escolhido. No fim, comente o resultado em poucas linhas (se manteve a arquitetura) e sugir")
                .Append("a dois ou três ajustes que posso pedir.");

            // For a style labelled X, strict fidelity, 2K and one image, the summary reads
            // "Renderizar a vista ativa: X · fiel ao modelo · 2K · 1 imagem". With three
            // variations the last part becomes "3 variações", and a chosen ratio is appended after
            // it.
            var label = new List<string> { style.Label, Fidelities[_fidelity].Label.ToLowerInvariant(), resolution,
                variations == 1 ? "1 imagem" : $"{variations} variações" };
            if (aspect != "auto") label.Add(aspect);

            // Clears the previous comment before sending, so the comment card only holds the
            // answer to this request.
            ClearComment();
            _send(prompt.ToString(), "Renderizar a vista ativa: " + string.Join(" · ", label)
                + (notes.Length > 0 ? "\n" + notes : string.Empty));
        }

        /// <summary>
        /// Returns null when the settings resolve to an AI configuration; otherwise it returns the
        /// error from ResolveAi. That error is both the banner text and the render button's
        /// tooltip.
        /// </summary>
        string RenderProblem()
        {
            string error;
            return _settings().ResolveAi(out error) != null ? null : error;
        }

        /// <summary>
        /// Recomputes every enabled flag from the current fields. Each public state setter and
        /// RefreshGallery call it after changing state.
        /// </summary>
        void UpdateEnabled()
        {
            var problem = RenderProblem();
            // ready covers the project, idle state and settings. The render button also needs
            // _viewOk, but the gallery request buttons use only ready, so adjust and sheet
            // requests work even when the view is unsuitable.
            bool ready = _project != null && !_busy && problem == null;
            _renderButton.IsEnabled = ready && _viewOk;
            // The tooltip gives the first reason that applies, in this order: no project, busy,
            // settings problem, unsuitable view. Only when none applies does it describe what the
            // button does.
            _renderButton.ToolTip = _project == null ? "Abra um " + HostInfo.Doc + " no " + HostInfo.App + "."
                : _busy ? "Aguarde o assistente terminar o pedido atual."
                : problem ?? (!_viewOk ? "A vista ativa não serve para render."
                    : "O Arqevik captura a vista ativa e gera a imagem.");
            foreach (var button in _requestButtons)
                button.IsEnabled = ready;
        }

        /// <summary>Pasta de renders do projeto aberto.</summary>
        string Folder => _project == null
            ? null
            : RenderSupport.FolderFor(_settings(), _project.Title);

        /// <summary>
        /// Rebuilds every card from disk on each call. Anything held in a card, such as an open
        /// adjust box or typed text, is lost.
        /// </summary>
        void RefreshGallery()
        {
            _gallery.Children.Clear();
            // The old cards' buttons are discarded with the cards, so UpdateEnabled stops touching
            // buttons that are no longer shown.
            _requestButtons.Clear();

            var folder = Folder;
            if (folder == null)
            {
                _galleryEmpty.Text = "Abra um " + HostInfo.Doc + " no " + HostInfo.App + " para ver os renders dele.";
                _galleryEmpty.Visibility = Visibility.Visible;
                return;
            }

            List<FileInfo> images;
            try
            {
                // Keeps files with an image extension, leaves out names ending in " - captura.jpg"
                // (ignoring case), and takes the newest MaxGalleryItems by write time. A folder
                // that does not exist yet simply yields no images.
                images = Directory.Exists(folder)
                    ? new DirectoryInfo(folder).EnumerateFiles()
                        .Where(f => IsImage(f.Name) && !f.Name.EndsWith(" - captura.jpg", StringComparison.OrdinalIgnoreCase))
                        .OrderByDescending(f => f.LastWriteTimeUtc)
                        .Take(MaxGalleryItems)
                        .ToList()
                    : new List<FileInfo>();
            }
            catch (Exception e)
            {
                // Any error while listing the folder is logged and shown as an empty gallery
                // instead of reaching the UI.
                AgentLog.Error("Falha ao ler a pasta de renders " + folder, e);
                images = new List<FileInfo>();
            }

            // This line stays visible in both cases. It shows either the empty-state hint or the
            // count shown, which never exceeds MaxGalleryItems even when the folder holds more
            // files.
            _galleryEmpty.Text = images.Count == 0
                ? "Nenhum render ainda. Os renders deste projeto aparecem aqui, com atalhos para ajustar e "
                    + "pôr numa prancha."
                : $"Os {images.Count} mais recentes. Clique numa imagem para abrir em tamanho real.";
            _galleryEmpty.Visibility = Visibility.Visible;

            foreach (var file in images)
                _gallery.Children.Add(GalleryCard(file));
            // New cards are created with their buttons enabled, so the current state is reapplied
            // to them.
            UpdateEnabled();
        }

        /// <summary>
        /// Builds one card. path and file are captured in the closures below, so each card's
        /// buttons act on that card's own image.
        /// </summary>
        UIElement GalleryCard(FileInfo file)
        {
            var path = file.FullName;
            bool highlighted = string.Equals(path, _highlight, StringComparison.OrdinalIgnoreCase);

            var preview = new Image
            {
                Height = 130,
                Stretch = Stretch.UniformToFill,
                Cursor = Cursors.Hand,
                ToolTip = "Abrir em tamanho real",
            };
            RenderOptions.SetBitmapScalingMode(preview, BitmapScalingMode.HighQuality);
            preview.MouseLeftButtonUp += delegate { Open(path); };
            // The thumbnail arrives asynchronously, so the Image stays blank until LoadThumbnail's
            // continuation sets its Source.
            LoadThumbnail(preview, file);

            var frame = new Border
            {
                Child = preview,
                Background = _p.CodeBackground,
                CornerRadius = new CornerRadius(4),
                ClipToBounds = true,
            };

            var caption = new TextBlock
            {
                Text = (highlighted ? "Novo · " : string.Empty) + Describe(file),
                ToolTip = file.Name,
                FontSize = 11,
                Foreground = highlighted ? _p.Accent : _p.Muted,
                FontWeight = highlighted ? FontWeights.SemiBold : FontWeights.Normal,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 4, 0, 2),
            };

            // Ajuste sem ir ao Revit: pede o mesmo render modificado abaixo
            // de onde a imagem aparece, não numa aba longe dela.
            var adjustBox = new TextBox
            {
                AcceptsReturn = false,
                TextWrapping = TextWrapping.Wrap,
                Padding = new Thickness(4),
                Background = _p.Surface,
                Foreground = _p.Text,
                CaretBrush = _p.Text,
                BorderBrush = _p.Border,
                ToolTip = "Ex.: céu mais dramático; versão à noite; mais árvores na calçada",
            };

            // Created with an empty handler because SubmitAdjust, defined below, reads
            // sendAdjust.IsEnabled. The real Click handler is attached once that local function
            // exists.
            var sendAdjust = SmallButton("Enviar ajuste", delegate { });

            var adjustPanel = new StackPanel
            {
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(0, 4, 0, 0),
            };
            adjustPanel.Children.Add(new TextBlock
                { Text = "O que mudar nesta imagem?", FontSize = 11, Foreground = _p.Muted });
            adjustPanel.Children.Add(adjustBox);
            adjustPanel.Children.Add(sendAdjust);

            void SubmitAdjust()
            {
                var request = adjustBox.Text.Trim();
                // The IsEnabled check makes Enter obey the same rules UpdateEnabled sets on the
                // button, because the text box itself is never disabled. An empty request is
                // ignored.
                if (request.Length == 0 || !sendAdjust.IsEnabled) return;
                ClearComment();
                _send($"Ajuste a imagem \"{path}\" com a ferramenta edit_render. O que mudar: {request}. "
                        + "Escreva a instrução para a IA em inglês, mudando só o que foi pedido, e no fim "
                        + "comente o resultado em poucas linhas.",
                    "Ajustar " + file.Name + ": " + request);
            }

            sendAdjust.Click += delegate { SubmitAdjust(); };
            adjustBox.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                // Enter submits and is marked handled. Modifier keys are not checked, so
                // Shift+Enter submits too.
                if (e.Key == Key.Enter)
                {
                    e.Handled = true;
                    SubmitAdjust();
                }
            };

            var adjust = SmallButton("Ajustar", delegate
            {
                // Toggles the adjust panel and moves focus to the box only when opening it.
                bool visible = adjustPanel.Visibility != Visibility.Visible;
                adjustPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                if (visible) adjustBox.Focus();
            });
            adjust.ToolTip = "Mudar só um detalhe desta imagem (céu, luz, vegetação, pessoas...).";
            var sheet = SmallButton("Na prancha", delegate
            {
                // Same effect as ClearComment, written inline.
                _comment.Children.Clear();
                _commentCard.Visibility = Visibility.Collapsed;
                // The rest of the sentence comes from HostInfo.PlaceOnSheetRequest, appended right
                // after the quoted path.
                _send("Coloque a imagem \"" + path + "\" " + HostInfo.PlaceOnSheetRequest,
                    "Colocar " + file.Name + " numa prancha");
            });
            sheet.ToolTip = "Insere esta imagem numa prancha do projeto (com a sua aprovação).";
            // This button is not added to _requestButtons, so showing the file in Explorer stays
            // available while busy or without working settings.
            var openFolder = SmallButton("Pasta", delegate { ShowInFolder(path); });
            openFolder.ToolTip = "Mostrar o arquivo no Explorador do Windows.";

            // These three buttons send requests, so UpdateEnabled switches them on and off
            // together with the render button's ready condition.
            _requestButtons.Add(adjust);
            _requestButtons.Add(sheet);
            _requestButtons.Add(sendAdjust);

            var actions = new WrapPanel();
            actions.Children.Add(adjust);
            actions.Children.Add(sheet);
            actions.Children.Add(openFolder);

            var body = new StackPanel();
            body.Children.Add(frame);
            body.Children.Add(caption);
            body.Children.Add(actions);
            body.Children.Add(adjustPanel);

            // A highlighted card gets an accent border two pixels thick instead of the usual
            // one-pixel plain border.
            return new Border
            {
                Child = body,
                BorderBrush = highlighted ? _p.Accent : _p.Border,
                BorderThickness = new Thickness(highlighted ? 2 : 1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(6),
                Margin = new Thickness(0, 6, 6, 0),
                Background = _p.Surface,
            };
        }

        /// <summary>Miniatura reduzida: a galeria do projeto pode ter muitos renders.</summary>
        void LoadThumbnail(Image target, FileInfo file)
        {
            // Including the write ticks means a file overwritten with the same name gets a fresh
            // key instead of a stale thumbnail.
            var key = file.FullName + "|" + file.LastWriteTimeUtc.Ticks;
            BitmapSource bitmap;
            if (_thumbs.TryGetValue(key, out bitmap))
            {
                target.Source = bitmap;
                return;
            }

            var path = file.FullName;
            // Decodes on a thread-pool task. The whole file is read into a MemoryStream and loaded
            // with OnLoad, so the file handle is released at once and the render can still be
            // moved or overwritten.
            System.Threading.Tasks.Task.Run(delegate
            {
                var local = new BitmapImage();
                local.BeginInit();
                local.StreamSource = new MemoryStream(File.ReadAllBytes(path));
                local.CacheOption = BitmapCacheOption.OnLoad; // solta o arquivo em seguida
                // Only the width is fixed, so the height keeps the image's proportions: a
                // 4000×3000 render decodes to 360×270.
                local.DecodePixelWidth = 360; // só a largura da miniatura na memória
                local.EndInit();
                // Freezing lets the UI thread use a bitmap created on the worker thread.
                local.Freeze();
                return local;
            }).ContinueWith(task => Dispatcher.BeginInvoke((Action)delegate
            {
                // A faulted or cancelled load is dropped without a message, leaving the card
                // without a preview and caching nothing, so the next refresh tries again. The
                // cache is written only here, on the UI thread.
                if (task.Status != System.Threading.Tasks.TaskStatus.RanToCompletion) return;
                _thumbs[key] = task.Result;
                // target may belong to a card that a later refresh already replaced. The cached
                // entry still serves the rebuilt card for the same file.
                target.Source = task.Result;
            }));
        }

        /// <summary>
        /// The caption is the local write time followed by the part of the stem after the first " -
        /// ". "Casa - fachada norte.png" gives "fachada norte"; a name without " - " keeps the
        /// whole stem.
        /// </summary>
        static string Describe(FileInfo file)
        {
            var stem = Path.GetFileNameWithoutExtension(file.Name);
            // An ordinal search finds the first occurrence, so "A - B - C" gives "B - C".
            int cached = stem.IndexOf(" - ", StringComparison.Ordinal);
            var rest = cached >= 0 ? stem.Substring(cached + 3) : stem;
            return $"{file.LastWriteTime:dd/MM HH:mm} · {rest}";
        }

        static bool IsImage(string name)
        {
            // Lower-casing first makes the check ignore case, so ".PNG" and ".Jpeg" are accepted
            // as well.
            var extension = Path.GetExtension(name).ToLowerInvariant();
            return extension == ".png" || extension == ".jpg" || extension == ".jpeg" || extension == ".webp";
        }

        void OpenFolder()
        {
            var folder = Folder;
            if (folder == null) return;
            try
            {
                // Creates the folder first so Explorer has something to open even before the first
                // render. It does nothing when the folder already exists.
                Directory.CreateDirectory(folder);
                // UseShellExecute lets the shell open a folder path in Explorer rather than trying
                // to run it as a program.
                Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                MessageBox.Show("Não foi possível abrir a pasta: " + e.Message, "Arqevik",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        static void Open(string path)
        {
            try
            {
                // Opens the image with its associated program. A failure is only logged; the user
                // sees no message.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                AgentLog.Error("Falha ao abrir " + path, e);
            }
        }

        static void ShowInFolder(string path)
        {
            try
            {
                // The /select switch opens Explorer with the file selected, and the quotes keep
                // paths containing spaces intact.
                Process.Start("explorer.exe", "/select,\"" + path + "\"");
            }
            catch (Exception e)
            {
                AgentLog.Error("Falha ao abrir a pasta de " + path, e);
            }
        }

        /// <summary>
        /// A Border used as a clickable option. Its selected or unselected look is applied
        /// afterwards by Highlight.
        /// </summary>
        Border Chip(string text, string tooltip, Action onClick)
        {
            var chip = new Border
            {
                Child = new TextBlock
                {
                    Text = text,
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                },
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(6, 6, 6, 6),
                Margin = new Thickness(0, 0, 6, 6),
                Cursor = Cursors.Hand,
                ToolTip = tooltip,
            };
            // Fires on release of the left button, the same moment a normal button click happens.
            chip.MouseLeftButtonUp += delegate { onClick(); };
            return chip;
        }

        void Highlight(Border chip, bool selected)
        {
            // The selected chip gets the accent border at width 2 and a bold label. The others
            // return to the surface background and a plain one-pixel border.
            chip.Background = selected ? _p.UserBubble : _p.Surface;
            chip.BorderBrush = selected ? _p.Accent : _p.Border;
            chip.BorderThickness = new Thickness(selected ? 2 : 1);
            if (chip.Child is TextBlock text)
            {
                text.Foreground = _p.Text;
                text.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
            }
        }

        /// <summary>
        /// Shared frame for the three main sections, all with the same border, padding and bottom
        /// spacing.
        /// </summary>
        Border Card(UIElement child)
        {
            return new Border
            {
                Child = child,
                BorderBrush = _p.Border,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 10, 12, 12),
                Margin = new Thickness(0, 0, 0, 10),
                Background = _p.Background,
            };
        }

        /// <summary>
        /// The tooltip is set on the whole panel, so hovering over the label or the control shows
        /// it. Only columns 0 and 1 get the 8-unit right gap, so the third field ends flush.
        /// </summary>
        void AddField(Grid grid, int column, string label, Control control, string tooltip)
        {
            var panel = new StackPanel
            {
                Margin = new Thickness(0, 0, column < 2 ? 8 : 0, 0),
                ToolTip = tooltip,
            };
            panel.Children.Add(Label(label));
            panel.Children.Add(control);
            Grid.SetColumn(panel, column);
            grid.Children.Add(panel);
        }

        /// <summary>
        /// Section heading, larger than Label and with no top margin.
        /// </summary>
        TextBlock Title(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontWeight = FontWeights.SemiBold,
                FontSize = 14,
                Foreground = _p.Text,
                Margin = new Thickness(0, 0, 0, 4),
            };
        }

        /// <summary>
        /// Field label. Its 12-unit top margin is what separates the configuration groups.
        /// </summary>
        TextBlock Label(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                Foreground = _p.Text,
                Margin = new Thickness(0, 12, 0, 5),
            };
        }

        /// <summary>
        /// Small muted note placed under a control.
        /// </summary>
        TextBlock Hint(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 11,
                Foreground = _p.Muted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0),
            };
        }

        /// <summary>
        /// Compact button used in the account banner, the reference row, the gallery header and
        /// every card. It receives the handler directly as its Click event.
        /// </summary>
        Button SmallButton(string text, RoutedEventHandler onClick)
        {
            var button = new Button
            {
                Content = text,
                Padding = new Thickness(8, 3, 8, 3),
                Margin = new Thickness(0, 4, 6, 0),
                Background = _p.Surface,
                Foreground = _p.Text,
                BorderBrush = _p.Border,
                FontSize = 12,
                Cursor = Cursors.Hand,
            };
            button.Click += onClick;
            return button;
        }
    }
}
